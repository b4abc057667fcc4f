using UnityEngine;

namespace ValheimPrecisionMove;

public interface ISelectedObject
{
    Vector3 GetPivotPosition(RuntimeGizmoController.EPivotMode mode);
    Transform GetTransform();
    /// <summary>
    /// Deselect the piece if it is the given target
    /// </summary>
    bool PerformDeselect(Transform target);
    /// <summary>
    /// Change position and sync ZDO
    /// </summary>
    void SetPosition(Vector3 pos);
    /// <summary>
    /// Change orientation and sync ZDO
    /// </summary>
    void SetRotation(Quaternion rot);
    /// <summary>
    /// Resets it's transform to pose at construction
    /// </summary>
    void ResetPose();
}
