/*
 * Contract for mapping a picked transform to the transform to be manipulated.
 */
using UnityEngine;

namespace ValheimPrecisionMove;

public interface IObjectSelector
{
    Transform Select(Transform transform);
}
