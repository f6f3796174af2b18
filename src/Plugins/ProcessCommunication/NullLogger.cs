/*
 * Logger whose methods discard every message, for use where the manager must run silently.
 */
namespace ProcessCommunication 
{
    public class NullLogger : ILogger
    {
        public void Log(string message)
        {
            
        }
        public void LogError(string message)
        {
            
        }
        public void LogWarning(string message)
        {
            
        }
    }
}
