/*
 * Marks a gizmo handle object with its handle type, axis and custom direction.
 */
using UnityEngine;


namespace ValheimPrecisionMove;
public class GizmoHandle : MonoBehaviour
{
    public GizmoType handleType;
    public GizmoAxis axis;
    public Vector3 customDirection;
}
