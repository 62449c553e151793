/*
 * Enumerations for log category and priority, PGFlavor, trial reminder state, entitlement state
 * and controller tool ids. Every member has an explicit number, so reordering members would not
 * change their integer values.
 */
namespace talnenia.Controller
{
    public enum LogCategory
    {
        Debug = 0,
        Exception = 1,
        Info = 2,
        Warn = 3
    };

    public enum LogPriority
    {
        None = 0,
        High = 1,
        Medium = 2,
        Low = 3
    }

    public enum PGFlavor
    {
        Unlicensed = 0,
        Free = 1,
        Basic = 2,
        Elite = 3
    };

    public enum TrialReminderState
    {
        Off = 0,
        Orange = 1,
        Red = 2,
        Expired = 3
    }

    public enum EntitlementState
    {
        Unlicensed = 0,
        Free = 1,
        Paid = 2
    };

    public enum ControllerToolEnum
    {
        InternetCleanerToolID = 30,
        RegCleanerToolID = 60,
    }
}
