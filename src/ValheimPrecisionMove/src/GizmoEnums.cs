/*
 * Gizmo axes and planes, and the handle shapes used for gizmo interaction.
 */
namespace ValheimPrecisionMove;

public enum GizmoAxis
{
    X,
    Y,
    Z,
    XY,
    XZ,
    YZ,
    View,
    All
}

public enum GizmoType
{
    TranslateAxis,
    TranslatePlane,
    TranslateAll,
    RotateRing
}
