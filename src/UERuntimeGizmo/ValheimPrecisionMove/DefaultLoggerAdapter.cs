/*
 * Forwards each ILoggerAdapter call unchanged to the matching Unity Debug logging method.
 */
using UnityEngine;

namespace ValheimPrecisionMove;

public class DefaultLoggerAdapter : ILoggerAdapter
{
    public void Log(object message) => Debug.Log(message);
    public void LogWarning(object message) => Debug.LogWarning(message);
    public void LogError(object message) => Debug.LogError(message);
}
