/*
 * Forwards the three adapter calls to a BepInEx ManualLogSource, with plain Log going to LogInfo.
 */
using BepInEx.Logging;

namespace ValheimPrecisionMove;

public class ValheimLoggerAdapter : ILoggerAdapter
{
    /// <summary>
    /// The public setter lets the destination source be replaced after construction.
    /// </summary>
    public ManualLogSource LogSource { get; set; }
    public ValheimLoggerAdapter(ManualLogSource logSource)
    {
        LogSource = logSource;
    }

    public void Log(object message)
    {
        LogSource.LogInfo(message);
    }

    public void LogWarning(object message)
    {
        LogSource.LogWarning(message);
    }

    public void LogError(object message)
    {
        LogSource.LogError(message);
    }
}
