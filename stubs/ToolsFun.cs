// Stand-in for the maker's ToolsFun library: the next number of a table's column.
using System.Data;
using System.Data.SqlClient;
using TM.Controller;

namespace ToolsFun
{
    public class MsDbFun
    {
        // the column's maximum plus the step (from 0), read inside the transaction given;
        // the caller's flag (false) is not used by this stand-in
        public static int GetDbTableInc(string tableName, string columnName, int step, bool flag, ref SqlConnection conn, ref SqlTransaction sqlTran)
        {
            string sql = "SELECT ISNULL(MAX(" + columnName + "), 0) + " + step + " FROM " + tableName;
            DataTable dt = CtrlDB.ExecQuery(sql, new DBParam(), ref sqlTran);
            return int.Parse(dt.Rows[0][0].ToString());
        }
    }
}
