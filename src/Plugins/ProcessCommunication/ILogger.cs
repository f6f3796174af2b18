/*
 * Logging contract implemented by the console, file and no-op loggers.
 */
namespace ProcessCommunication
{
    public interface ILogger
    {
        void Log(string message);
        void LogWarning(string message);
        void LogError(string message);
    }
}
