/*
 * Row and table shapes for the controller's stored data: name/value rows, history rows and arrays
 * of each. HistoryColumns keeps every field as a string and derives a display DateTime from
 * TimeStamp through Utils.GetDateAndTimeString.
 */
using System;

using talnenia.Common;

namespace talnenia.Controller
{
    public class NameValueColumns
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }


    public class HistoryColumns
    {
        public string ToolID { get; set; }
        public string ToolName { get; set; }
        public string ItemsCount { get; set; }
        public string Type { get; set; }
        public string TimeStamp { get; set; }
        public string ActionDescr { get; set; }

        /// <summary>
        /// Has no setter and is computed from TimeStamp again on every read, so it always follows
        /// the current TimeStamp.
        /// </summary>
        public string DateTime
        {
            get
            {
                return Utils.GetDateAndTimeString(TimeStamp);
            }
        }
    }

    public class HistoryTable
    {
        public HistoryColumns[] Data { get; set; }
    }


    public class LegacyUserData
    {
        public NameValueColumns[] StartupOptimizerKeepOnTable { get; set; }
        public NameValueColumns[] UserSettingsTable { get; set; }
        public NameValueColumns[] ActiveCareInternetTools { get; set; }
        public NameValueColumns[] ActiveCareWindowsTools { get; set; }
    }


    public class HomePageTable
    {
        public NameValueColumns[] Data { get; set; } 
    }
}
