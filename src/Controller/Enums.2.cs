/*
 * Enumerations for controller tool IDs, entitlement and product tiers, log categories and
 * priorities, and trial reminder stages.
 */
namespace talnenia.Controller
{
    using System;
    
    public enum ControllerToolEnum
    {
        InternetCleanerToolID = 30,
        RegCleanerToolID = 60,
    }
    
    public enum EntitlementState
    {
        Unlicensed = 0,
        Free = 1,
        Paid = 2,
    }
    
    public enum LogCategory
    {
        Debug = 0,
        Exception = 1,
        Info = 2,
        Warn = 3,
    }
    
    public enum LogPriority
    {
        /// <summary>
        /// None is zero, the default value; after it, a smaller number means a higher priority.
        /// </summary>
        None = 0,
        High = 1,
        Medium = 2,
        Low = 3,
    }
    
    public enum PGFlavor
    {
        Unlicensed = 0,
        Free = 1,
        Basic = 2,
        Elite = 3,
    }
    
    public enum TrialReminderState
    {
        /// <summary>
        /// Off is zero, so an unset value defaults to Off.
        /// </summary>
        Off = 0,
        Orange = 1,
        Red = 2,
        Expired = 3,
    }
}
