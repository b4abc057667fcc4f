// Stand-in for Valheim's assembly_valheim: build pieces, their wear and support, networked objects (ZNetView,
// ZDO, ZDOMan, ZNetScene), the routed RPCs between players, and the local player. Not the game or its server:
// one peer in one process, and the host can deliver an RPC as another peer would. Only members the mod or
// the host call.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_canBeRemoved = true;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
}

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public override string ToString() => $"{UserID}:{ID}";
}

public class ZDO
{
    readonly Dictionary<string, float> floats = new();
    Vector3 position;
    Quaternion rotation = Quaternion.identity;
    public ZDOID m_uid;
    public uint DataRevision { get; set; }
    public long Owner { get; private set; }

    public void SetPosition(Vector3 pos) => position = pos;
    public Vector3 GetPosition() => position;
    public void SetRotation(Quaternion rot) => rotation = rot;
    public Quaternion GetRotation() => rotation;
    public void SetOwner(long uid) => Owner = uid;
    public void Set(string name, float value) { floats[name] = value; DataRevision++; }
    public float GetFloat(string name, float defaultValue) => floats.TryGetValue(name, out var v) ? v : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> objects = new();
    readonly long sessionID;
    uint nextID;
    public readonly HashSet<ZDOID> m_clientChangeQueue = new();

    public ZDOMan(long sessionID) => this.sessionID = sessionID;
    public static long GetSessionID() => instance.sessionID;

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO { m_uid = new ZDOID(sessionID, ++nextID) };
        zdo.SetPosition(position);
        zdo.SetOwner(sessionID);
        return objects[zdo.m_uid] = zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out var zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo) => objects.Remove(zdo.m_uid);

    // A client sends the ZDOs it changed to the server.
    public void ClientChanged(ZDOID id) => m_clientChangeQueue.Add(id);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;
    public long m_sessionID = 1;

    void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan(m_sessionID);
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    public bool IsServer() => m_isServer;
    public static long GetUID() => ZDOMan.GetSessionID();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal readonly Dictionary<ZDOID, ZNetView> instances = new();

    void Awake() => instance = this;

    public GameObject FindInstance(ZDOID id) => instances.TryGetValue(id, out var view) && view ? view.gameObject : null;

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;

    // A networked object made in this world gets a ZDO of its own.
    void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance.instances[m_zdo.m_uid] = this;
    }

    void OnDestroy() { if (m_zdo != null) ZNetScene.instance.instances.Remove(m_zdo.m_uid); }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public float m_maxSupport = 100f;
    float m_support;
    bool m_clearCachedSupport;
    Collider[] m_colliders = Array.Empty<Collider>();

    ZDO Zdo => GetComponent<ZNetView>().GetZDO();
    public float GetHealth() => Zdo.GetFloat("health", m_health);
    public float GetSupport() => m_support;

    void Awake()
    {
        SetupColliders();
        UpdateSupport();
    }

    public bool Repair()
    {
        if (GetHealth() >= m_health) return false;
        Zdo.Set("health", m_health);
        return true;
    }

    /// <summary>
    /// This destroys the object at once and ignores the argument, while the game's version also
    /// plays effects and drops resources.
    /// </summary>
    public void Remove(bool repairPiece = false) => ZNetScene.instance.Destroy(gameObject);

    void ClearCachedSupport()
    {
        m_support = 0;
        m_clearCachedSupport = true;
    }

    void SetupColliders() => m_colliders = GetComponentsInChildren<Collider>(true);

    // Full support on the ground (y = 0), none in the air.
    void UpdateSupport() =>
        m_support = m_colliders.Length > 0 && m_colliders.Min(c => c.bounds.min.y) <= 0.05f ? m_maxSupport : 0f;
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Action<long, object[]>> handlers = new();

    // What this peer sent to the others, in order.
    public readonly List<(long Target, string Method, object[] Args)> m_sent = new();

    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => handlers[name] = (s, a) => f(s, (T1)a[0], (T2)a[1]);
    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => handlers[name] = (s, a) => f(s, (T1)a[0], (T2)a[1], (T3)a[2]);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        m_sent.Add((targetPeerID, methodName, parameters));
        if (targetPeerID == Everybody || targetPeerID == ZNet.GetUID()) HandleRoutedRPC(ZNet.GetUID(), methodName, parameters);
    }

    // An RPC arriving from the peer `sender`.
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (handlers.TryGetValue(methodName, out var handler)) handler(sender, parameters);
    }
}
