/*
 * Contract that wraps a Unity transform in an ISelectedObject for manipulation.
 */
using UnityEngine;

namespace ValheimPrecisionMove;

public interface ISelectedObjectFactory
{
    ISelectedObject Create(Transform transform);
}
