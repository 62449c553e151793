/*
 * Holds table and key-column names as mutable static strings, so query-building code reads them
 * from one place.
 */
using talnenia.Common.Database;

namespace talnenia.Controller
{
    /// <summary>
    /// Table names
    /// </summary>
    public static class ControllerTables
    {
        public static string TableId = "Id";
        public static string HomePageTable = "HomePage";
        public static string UserDataTable = "UserData";
        public static string HistoryTable = "History";
    }
}
