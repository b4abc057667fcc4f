/*
 * Three-level logging contract that lets callers log without a concrete logger.
 */
namespace ValheimPrecisionMove;

public interface ILoggerAdapter
{
    void Log(object message);
    void LogWarning(object message);
    void LogError(object message);
}
