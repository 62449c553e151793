/*
 * String keys naming the table id field and the home page, user data and history tables.
 */
using talnenia.Common;

namespace talnenia.Controller
{
    public static class ControllerTables
    {
        public static string TableId = "TableId";
        public static string HomePageTable = "HomePageTable";
        public static string UserDataTable = "UserDataTable";
        public static string HistoryTable = "HistoryTable";
    }
}
