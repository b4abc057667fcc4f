using UnityEngine;

namespace ValheimPrecisionMove;
/// <summary>
/// Contains several usefull extensions for managing ZDO
/// </summary>
public static class ZDOExtensions
{
    public static void IncreaseDataRevision(this ZDO zdo)
    {
        zdo.DataRevision++;
        if (!ZNet.instance.IsServer())
        {
            ZDOMan.instance.ClientChanged(zdo.m_uid);
        }
    }

    public static void ResetVelocities(this Rigidbody rb)
    {
        rb.linearVelocity = Vector3.zero;
        rb.angularVelocity = Vector3.zero;
    }

    public static void ResetSupport(this WearNTear wnt)
    {
        var ClearCachedSupport = PrecisionMove.WearNTear_ClearCachedSupport;
        var clearCacheFlag = PrecisionMove.WearNTear_m_clearCachedSupport;

        // Support system resets after a position/rotation change.
        ClearCachedSupport(wnt);
        clearCacheFlag(wnt) = false;

        var SetupColliders = PrecisionMove.WearNTear_SetupColliders;
        SetupColliders(wnt);

        var UpdateSupport = PrecisionMove.WearNTear_UpdateSupport;
        UpdateSupport(wnt);
    }
}
