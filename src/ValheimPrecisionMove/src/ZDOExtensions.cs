/*
 * Extension helpers that bump a ZDO's revision for syncing, zero a rigidbody's velocities, and
 * rerun a WearNTear piece's support setup after a move.
 */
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
        // The revision is always bumped, and on a client the changed id is also reported to
        // ZDOMan.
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
        // Support system resets after a position/rotation change.
        PrecisionMove.WearNTear_ClearCachedSupport(wnt);
        PrecisionMove.WearNTear_m_clearCachedSupport(wnt) = false;

        PrecisionMove.WearNTear_SetupColliders(wnt);

        PrecisionMove.WearNTear_UpdateSupport(wnt);
    }
}
