/*
 * Runs a BepInEx plugin that lets the player move and turn placed build pieces with an on-screen
 * gizmo, and shares those edits with other players through Valheim's routed RPCs. Awake binds
 * every config entry. The two settings the plugin reads itself are bound directly, and the rest
 * are queued as gizmo bindings. The gizmo is built on the first toggle-key press in Update, and
 * the queued bindings are then replayed on it. Update also registers the two RPC handlers on each
 * new ZRoutedRpc instance and clears the selection when the local player walks out of range. Pose
 * and selection changes are broadcast to Everybody, and the receiving handlers drop the sender's
 * own echo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CydaTor;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimPrecisionMove;

[BepInPlugin(GUID, "PrecisionMove", "1.0.0")]
public class PrecisionMove : BaseUnityPlugin
{
    public const string GUID = "cydator.valheim.precisionmove";
    /// <summary>
    /// Every peer sends and registers under these exact strings, so a peer using a different string
    /// neither receives nor handles these calls.
    /// </summary>
    public const string RPC_UpdatePiece = "PrecisionMove_UpdatePiece";
    public const string RPC_SelectionChanged = "PrecisionMove_SelectionChanged";

    public enum ZDOAction { Move, Rotate }
    /// <summary>
    /// ZDOSelectionAction crosses the network as an int (Select = 0, Deselect = 1), so reordering
    /// these members changes what peers read.
    /// </summary>
    public enum ZDOSelectionAction { Select, Deselect }

    public static ManualLogSource logger;
    public static PrecisionMove instance;

    public static readonly Action<WearNTear> WearNTear_ClearCachedSupport = new MethodHelper(typeof(WearNTear), "ClearCachedSupport").Invoke;
    public static readonly Action<WearNTear> WearNTear_SetupColliders = new MethodHelper(typeof(WearNTear), "SetupColliders").Invoke;
    public static readonly Action<WearNTear> WearNTear_UpdateSupport = new MethodHelper(typeof(WearNTear), "UpdateSupport").Invoke;
    /// <summary>
    /// Harmony's FieldRefAccess returns a by-ref accessor, so WearNTear_m_clearCachedSupport(wnt)
    /// can both read and assign that private field of a given piece.
    /// </summary>
    public static readonly AccessTools.FieldRef<WearNTear, bool> WearNTear_m_clearCachedSupport = AccessTools.FieldRefAccess<WearNTear, bool>("m_clearCachedSupport");

    /// <summary>
    /// Config entries exist from Awake, but the gizmo exists only from the first toggle press. Each
    /// Setting call queues a closure here, and CreateGizmo replays it against the new gizmo, so no
    /// binding runs against a missing controller.
    /// </summary>
    private readonly List<Action<RuntimeGizmoController>> gizmoBindings = new List<Action<RuntimeGizmoController>>();
    /// <summary>
    /// Order value handed to each Bind and decremented after every use: ToggleKey gets 0,
    /// MaxPlayerDistance -1, DebugSelectionBounds -2 and so on. Earlier settings therefore carry
    /// higher values, which ConfigTests checks for ToggleKey against ToolMode.
    /// </summary>
    private int order;
    private ConfigEntry<Key> toggleKey;
    private ConfigEntry<float> maxPlayerDistance;
    private GizmoPrefabHelper prefabHelper;
    private RuntimeGizmoController gizmo;
    /// <summary>
    /// The ZRoutedRpc the handlers were last registered on. Comparing against it lets Update
    /// register once per instance, and again if ZRoutedRpc.instance changes.
    /// </summary>
    private ZRoutedRpc registeredRpc;

    internal void Awake()
    {
        instance = this;
        logger = Logger;
        RuntimeGizmoController.logger = new ValheimLoggerAdapter(Logger);
        // After the plugin's GameObject is destroyed, config changes no longer reach the gizmo, as
        // ConfigTests checks. The DisposeOnDestroy component added here lives on that same
        // GameObject.
        ConfigExtensions.DefaultDispose = gameObject.AddComponent<DisposeOnDestroy>();

        // ToggleKey and MaxPlayerDistance are read by Update every frame through Value, so they
        // need no gizmo binding, and an edit takes effect on the next frame.
        toggleKey = Config.Bind("General", "ToggleKey", Key.F8, "Key that shows or hides the gizmo", order--);
        maxPlayerDistance = Config.Bind("General", "MaxPlayerDistance", 20f, "The selection is cleared when the player is farther than this from it (m)", order--);
        Setting("General", "DebugSelectionBounds", false, "Show the selection's bounding sphere", (e, g) => e.BindToProperty(v => g.DebugGizmoSelectionBoundsCenterEnabled = v));

        // The four mode settings and the two snap sizes go through BindMode, so they also read the
        // gizmo back when ModeSettingsChanged fires. A pivot or snap change made in the toolbar is
        // thus written into the cfg. The other settings are bound one way, from cfg to gizmo.
        Setting("Gizmo", "ToolMode", RuntimeGizmoController.EToolMode.Multi, "Move, Rotate or Multi", (e, g) => BindMode(e, g, v => g.ToolMode = v, () => g.ToolMode));
        Setting("Gizmo", "PivotMode", RuntimeGizmoController.EPivotMode.Center, "Gizmo at the selection's center or at the last piece's pivot", (e, g) => BindMode(e, g, v => g.PivotMode = v, () => g.PivotMode));
        Setting("Gizmo", "TransformSpace", RuntimeGizmoController.ETransformSpace.World, "Gizmo axes in world or local space", (e, g) => BindMode(e, g, v => g.TransformSpace = v, () => g.TransformSpace));
        Setting("Gizmo", "SnapModeEnabled", false, "Always snap moves and turns", (e, g) => BindMode(e, g, v => g.SnapModeEnabled = v, () => g.SnapModeEnabled));
        Setting("Gizmo", "MoveSnapSize", 0.5f, "Move snap step (m)", (e, g) => BindMode(e, g, v => g.MoveSnapSize = v, () => g.MoveSnapSize));
        Setting("Gizmo", "RotationSnapSize", 11.25f, "Rotation snap step (degrees)", (e, g) => BindMode(e, g, v => g.RotationSnapSize = v, () => g.RotationSnapSize));
        Setting("Gizmo", "ViewAxisRotationEnabled", false, "Show the view ring", (e, g) => e.BindToProperty(v => g.IsViewAxisRotationEnabled = v));
        Setting("Gizmo", "AllAxisRotationEnabled", false, "Dragging the view ring turns freely", (e, g) => e.BindToProperty(v => g.AllAxisRotationEnabled = v));
        Setting("Gizmo", "ObjectSelectionEnabled", true, "Select pieces with the mouse", (e, g) => e.BindToProperty(v => g.IsObjectSelectionEnabled = v));
        Setting("Gizmo", "AllowSelectingAllLayers", false, "Also select pieces on the other layers", (e, g) => e.BindToProperty(v => g.selectionManager.AllowSelectingAllLayers = v));

        Setting("Outline", "SelectionOutlineEnabled", true, "Outline the selected pieces", (e, g) => e.BindToProperty(v => g.IsSelectionOutlineEnabled = v));
        Setting("Outline", "SecondarySelectionOutlineEnabled", true, "Outline the pieces other players selected", (e, g) => e.BindToProperty(v => g.IsSecondarySelectionOutlineEnabled = v));
        Setting("Outline", "Color", new Color(1f, 0.5f, 0f, 1f), "Outline colour", (e, g) => e.BindToProperty(g.selectionOutline.SetColor));
        Setting("Outline", "SecondaryColor", new Color(0f, 0.5f, 1f, 1f), "Outline colour of other players' selections", (e, g) => e.BindToProperty(g.selectionOutline.SetSecondaryColor));
        Setting("Outline", "Width", 2f, "Outline width (pixels)", (e, g) => e.BindToProperty(g.selectionOutline.SetWidth));
        Setting("Outline", "DepthBias", 0.0001f, "Outline depth bias", (e, g) => e.BindToProperty(g.selectionOutline.SetDepthBias));

        Setting("Undo", "MaxUndoSteps", 30, "How many changes can be undone", (e, g) => e.BindToProperty(v => g.undoManager.maxUndoSteps = v));
        Setting("Undo", "UndoKey", Key.Comma, "Undo key", (e, g) => e.BindToProperty(v => g.undoManager.undoKey = v));
        Setting("Undo", "RedoKey", Key.Period, "Redo key", (e, g) => e.BindToProperty(v => g.undoManager.redoKey = v));

        prefabHelper = new GizmoPrefabHelper();
    }

    /// <summary>
    /// Binds the entry at once, taking the next order value, but wires the gizmo side only later,
    /// through the queued closure. T is inferred from defaultValue, so 30 binds an int and 0.5f
    /// binds a float.
    /// </summary>
    private void Setting<T>(string section, string key, T defaultValue, string description, Action<ConfigEntry<T>, RuntimeGizmoController> bind)
    {
        var entry = Config.Bind(section, key, defaultValue, description, order--);
        gizmoBindings.Add(g => bind(entry, g));
    }

    /// <summary>
    /// Two-way binding: setter pushes cfg values into this gizmo, and getter is read back when
    /// ModeSettingsChanged fires. The add and remove lambdas let the binding subscribe its handler
    /// to this particular gizmo and later unsubscribe it.
    /// </summary>
    private static void BindMode<T>(ConfigEntry<T> entry, RuntimeGizmoController g, Action<T> setter, Func<T> getter)
    {
        entry.BindToProperty(setter, getter, h => g.ModeSettingsChanged += h, h => g.ModeSettingsChanged -= h);
    }

    internal void Update()
    {
        // A null instance means networking has not started yet. A different instance from before
        // gets both handlers registered again.
        if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != registeredRpc)
        {
            registeredRpc = ZRoutedRpc.instance;
            registeredRpc.Register<ZDOID, Vector3, Quaternion>(RPC_UpdatePiece, RPC_OnUpdatePiece);
            registeredRpc.Register<ZDOID, int>(RPC_SelectionChanged, RPC_OnSelectionChanged);
        }

        // Keyboard.current is null when no keyboard is present. The first press builds the gizmo,
        // and later presses only hide or show that same gizmo, so its bindings are applied once.
        if (Keyboard.current != null && Keyboard.current[toggleKey.Value].wasPressedThisFrame)
        {
            if (gizmo == null)
                CreateGizmo();
            else
                gizmo.gameObject.SetActive(!gizmo.gameObject.activeSelf);
        }

        // Unity's bool conversion makes a destroyed gizmo or player count as absent. The range
        // check runs only while the gizmo is shown and something is selected.
        if (gizmo && gizmo.isActiveAndEnabled && gizmo.SelectedObjects.Count > 0 && Player.m_localPlayer
            && gizmo.selectionManager.IsPlayerOutOfRange(Player.m_localPlayer.transform.position, maxPlayerDistance.Value))
        {
            logger.LogInfo("Player out of range: selection cleared");
            gizmo.selectionManager.ClearSelection();
        }
    }

    private void CreateGizmo()
    {
        gizmo = prefabHelper.CreateFromPrefab();
        // CreateFromPrefab may yield no gizmo. Returning here leaves the field null, so the next
        // toggle press tries again and no handlers or bindings are attached.
        if (!gizmo) return;

        var selectionManager = gizmo.selectionManager;
        selectionManager.SetObjectSelector(new ValheimPieceObjectSelector(), new ValheimSelectedObjectFactory());
        selectionManager.OnSelectionAboutToBeCleared += () =>
        {
            foreach (var so in gizmo.SelectedObjects) so.PerformDeselect(so.GetTransform());
        };

        gizmo.OnRepairClicked += () =>
        {
            // Only ValheimSelectedObject entries carry a WearNTear. Other selected objects, and
            // pieces whose wnt is null, are skipped.
            foreach (var so in gizmo.SelectedObjects.OfType<ValheimSelectedObject>())
                if (so.wnt) so.wnt.Repair();
        };
        gizmo.OnDeleteClicked += () =>
        {
            // The pieces are copied to a list and the selection is cleared before any removal. The
            // loop therefore never reads gizmo.SelectedObjects while it changes, and each piece is
            // deselected before it is removed.
            var pieces = gizmo.SelectedObjects.OfType<ValheimSelectedObject>().ToList();
            selectionManager.ClearSelection();
            foreach (var so in pieces)
                if (so.wnt) so.wnt.Remove();
        };
        gizmo.OnDuplicateClicked += () =>
        {
            // Each copy is placed at its source's current pose and is not added to the selection.
            foreach (var so in gizmo.SelectedObjects)
            {
                var t = so.GetTransform();
                Instantiate(t.gameObject, t.position, t.rotation);
            }
        };
        gizmo.OnResetClicked += gizmo.ResetPiecesPose;

        // Applies every queued Setting binding to the new gizmo, pushing each entry's current
        // value into it.
        foreach (var bind in gizmoBindings) bind(gizmo);
    }

    internal void OnDestroy()
    {
        prefabHelper?.Dispose();
    }

    /// <summary>
    /// A piece can be moved only if it allows removal and has a network view whose ZDO is valid. A
    /// piece with no ZNetView gives false rather than an error.
    /// </summary>
    public static bool CheckPieceCanBeMoved(Piece piece)
    {
        var nview = piece.GetComponent<ZNetView>();
        return piece.m_canBeRemoved && nview && nview.IsValid();
    }

    /// <summary>
    /// Bumps the ZDO's data revision, then broadcasts the piece's id and current transform pose.
    /// This peer's own copy of the call is ignored by RPC_OnUpdatePiece, which checks the sender.
    /// </summary>
    public void SendRPCUpdatePiece(ZDOAction action, ValheimSelectedObject target)
    {
        target.zdo.IncreaseDataRevision();
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_UpdatePiece, target.zdo.m_uid, target.transform.position, target.transform.rotation);
    }

    public void SendRPCOnSelectionChanged(ZDOSelectionAction action, ValheimSelectedObject target)
    {
        // The action is sent as an int because the handler is registered with (ZDOID, int).
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RPC_SelectionChanged, target.zdo.m_uid, (int)action);
    }

    /// <summary>
    /// Applies a remote peer's pose to the local instance of the piece. Calls from this peer are
    /// skipped because the local piece already has that pose, and an id with no instance in this
    /// scene is ignored.
    /// </summary>
    private void RPC_OnUpdatePiece(long sender, ZDOID id, Vector3 position, Quaternion rotation)
    {
        var go = ZNetScene.instance.FindInstance(id);
        if (sender == ZNet.GetUID() || !go) return;

        go.transform.position = position;
        go.transform.rotation = rotation;
        var wnt = go.GetComponent<WearNTear>();
        // Pieces without a WearNTear only have their transform set.
        if (wnt) wnt.ResetSupport();
    }

    /// <summary>
    /// Mirrors other players' selections as secondary selections, keyed by the sending peer.
    /// Nothing happens before this peer has created its gizmo, and any action value other than 0
    /// (Select) is treated as a deselect.
    /// </summary>
    private void RPC_OnSelectionChanged(long sender, ZDOID id, int action)
    {
        var go = ZNetScene.instance.FindInstance(id);
        if (sender == ZNet.GetUID() || !go || !gizmo) return;

        if ((ZDOSelectionAction)action == ZDOSelectionAction.Select)
            gizmo.selectionManager.AddToSecondarySelection(go.transform, sender);
        else
            gizmo.selectionManager.RemoveFromSecondarySelection(go.transform, sender);
    }
}
