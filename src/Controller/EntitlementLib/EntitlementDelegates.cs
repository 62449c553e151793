/*
 * Delegate types for log messages and for parameterless socket events.
 */
namespace talnenia.Controller.EntitlementLib
{
    public delegate void LogEvent(string message);
    
    public delegate void NetSocketEvent();
}
