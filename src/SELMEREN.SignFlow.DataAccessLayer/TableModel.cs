/*
 * Reads, inserts and deletes rows of the sign-flow tables through TM.Controller's CtrlDB, with one
 * nested class per table. Each nested class holds its table name and, where it filters or deletes,
 * an ordered key list taken from ColumnModel, and hands them to shared private helpers. Run turns
 * the first values into WHERE/AND equality clauses with @-parameters named after the columns.
 * InsertRow writes every column of a DataRow, and DeleteRow reads the key values out of a row and
 * reuses Run with a DELETE. Run works inside the caller's transaction when it has one and
 * otherwise on CtrlDB's own connection; InsertRow always passes the transaction on.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using TM.Controller;

namespace SELMEREN.SignFlow.DataAccessLayer.TableModel
{
    /// <summary>
    /// 簽核流程資料表
    /// </summary>
    public class SysTable
    {
        /// <summary>
        /// [退文表] sfwRecMain
        /// </summary>
        public class sfwRecMain
        {
            private const string TableName = "sfwRecMain";
            /// <summary>
            /// The order is the pairing Run uses: the first value goes with FormID, the second with
            /// FormPK.
            /// </summary>
            private static readonly string[] Keys = { ColumnModel.sfwRecMain.FormID, ColumnModel.sfwRecMain.FormPK };

            /// <summary>
            /// 取得表單的簽核資料
            /// </summary>
            public static DataTable GetDataRow(string FormID, string FormPK, ref SqlTransaction sqlTran)
            {
                // For ("PROD001", "PR-1") this runs SELECT * FROM sfwRecMain WHERE FormID =
                // @FormID AND FormPK = @FormPK, with @FormID = PROD001 and @FormPK = PR-1.
                return Run("SELECT * FROM " + TableName, Keys, new object[] { FormID, FormPK }, ref sqlTran);
            }

            /// <summary>
            /// 新增一筆資料
            /// </summary>
            public static void Insert(ref DataRow dr, ref SqlTransaction sqlTran)
            {
                // InsertRow names every column of the row's DataTable in the INSERT, so that table
                // may hold only columns that exist in sfwRecMain.
                InsertRow(TableName, dr, ref sqlTran);
            }
        }

        /// <summary>
        /// [後端文] sfwRecTop
        /// </summary>
        public class sfwRecTop
        {
            public const string TableName = "sfwRecTop";

            /// <summary>
            /// 空白資料表
            /// </summary>
            public static DataTable EmptyTable
            {
                // Each read runs a new query that returns sfwRecTop's columns with no rows, so a
                // caller can take NewRow from it, fill the row and pass it to Insert. The query
                // runs outside any transaction.
                get { return EmptyTableOf(TableName); }
            }

            /// <summary>
            /// 新增一筆資料
            /// </summary>
            public static void Insert(ref DataRow dr, ref SqlTransaction sqlTran)
            {
                InsertRow(TableName, dr, ref sqlTran);
            }
        }

        /// <summary>
        /// [動態勾選結果] sfwLevelPassUsersDync
        /// </summary>
        public class sfwLevelPassUsersDync
        {
            private const string TableName = "sfwLevelPassUsersDync";
            /// <summary>
            /// There are four keys, but GetDataTable passes three values, so it filters on FormID,
            /// LevelID and FormPK and returns every user of that level. Delete reads all four keys
            /// from the row and so targets one user's row.
            /// </summary>
            private static readonly string[] Keys =
            {
                ColumnModel.sfwLevelPassUsersDync.FormID,
                ColumnModel.sfwLevelPassUsersDync.LevelID,
                ColumnModel.sfwLevelPassUsersDync.FormPK,
                ColumnModel.sfwLevelPassUsersDync.UserID
            };

            /// <summary>
            /// 取得表單關卡的動態簽核者
            /// </summary>
            public static DataTable GetDataTable(string FormID, string LevelID, string FormPK, ref SqlTransaction sqlTran)
            {
                // For ("PROD001", "2", "PR-1") the query ends WHERE FormID = @FormID AND LevelID =
                // @LevelID AND FormPK = @FormPK. UserID is left out because there are only three
                // values.
                return Run("SELECT * FROM " + TableName, Keys, new object[] { FormID, LevelID, FormPK }, ref sqlTran);
            }

            /// <summary>
            /// 新增一筆資料
            /// </summary>
            public static void Insert(ref DataRow dr, ref SqlTransaction sqlTran)
            {
                InsertRow(TableName, dr, ref sqlTran);
            }

            /// <summary>
            /// 刪除一筆資料
            /// </summary>
            public static void Delete(ref DataRow dr, ref SqlTransaction sqlTran)
            {
                // The row must hold all four key columns, because DeleteRow reads each of them by
                // name from the DataRow.
                DeleteRow(TableName, Keys, dr, ref sqlTran);
            }
        }

        /// <summary>
        /// [代辦文] sfwConfirmable
        /// </summary>
        public class sfwConfirmable
        {
            private const string TableName = "sfwConfirmable";
            /// <summary>
            /// These are the strings CaseID, FormID and FormPK, the same key names that sfwPayable
            /// uses.
            /// </summary>
            private static readonly string[] Keys =
            {
                ColumnModel.sfwConfirmableBak.CaseID,
                ColumnModel.sfwConfirmableBak.FormID,
                ColumnModel.sfwConfirmableBak.FormPK
            };

            /// <summary>
            /// 取得案件的代辦文
            /// </summary>
            public static DataTable GetDataRow(int CaseID, string FormID, string FormPK)
            {
                // With a null transaction, Run queries through CtrlDB's own connection instead of
                // a transaction.
                SqlTransaction sqlTran = null;
                return GetDataRow(CaseID, FormID, FormPK, ref sqlTran);
            }

            /// <summary>
            /// 取得案件的代辦文
            /// </summary>
            public static DataTable GetDataRow(int CaseID, string FormID, string FormPK, ref SqlTransaction sqlTran)
            {
                // CaseID is passed as a boxed int, so @CaseID is bound as a number, not as text.
                return Run("SELECT * FROM " + TableName, Keys, new object[] { CaseID, FormID, FormPK }, ref sqlTran);
            }

            /// <summary>
            /// 刪除一筆資料
            /// </summary>
            public static void Delete(ref DataRow dr, ref SqlTransaction sqlTran)
            {
                // Deletes by the row's CaseID, FormID and FormPK, so every row sharing those three
                // values is removed.
                DeleteRow(TableName, Keys, dr, ref sqlTran);
            }
        }

        /// <summary>
        /// [代辦歷史檔] sfwConfirmableBak
        /// </summary>
        public class sfwConfirmableBak
        {
            private const string TableName = "sfwConfirmableBak";

            /// <summary>
            /// 空白資料表
            /// </summary>
            public static DataTable EmptyTable
            {
                // Same schema-only query as sfwRecTop.EmptyTable, here over sfwConfirmableBak's
                // columns.
                get { return EmptyTableOf(TableName); }
            }

            /// <summary>
            /// 新增一筆資料
            /// </summary>
            public static void Insert(ref DataRow dr, ref SqlTransaction sqlTran)
            {
                InsertRow(TableName, dr, ref sqlTran);
            }
        }

        /// <summary>
        /// [待付款檔] sfwPayable
        /// </summary>
        public class sfwPayable
        {
            private const string TableName = "sfwPayable";
            private static readonly string[] Keys =
            {
                ColumnModel.sfwPayable.CaseID,
                ColumnModel.sfwPayable.FormID,
                ColumnModel.sfwPayable.FormPK
            };

            /// <summary>
            /// 取得案件的待付款資料
            /// </summary>
            public static DataTable GetDataRow(int CaseID, string FormID, string FormPK, ref SqlTransaction sqlTran)
            {
                // Filters on all three keys: CaseID, FormID and FormPK.
                return Run("SELECT * FROM " + TableName, Keys, new object[] { CaseID, FormID, FormPK }, ref sqlTran);
            }

            /// <summary>
            /// 新增一筆資料
            /// </summary>
            public static void Insert(ref DataRow dr, ref SqlTransaction sqlTran)
            {
                InsertRow(TableName, dr, ref sqlTran);
            }
        }

        private static DataTable EmptyTableOf(string tableName)
        {
            // WHERE 1 = 0 matches no row, so the result carries only the table's columns. This
            // overload is called without a transaction.
            return CtrlDB.ExecQuery("SELECT * FROM " + tableName + " WHERE 1 = 0");
        }

        /// <summary>
        /// 以前幾個欄位等於所給的值為條件執行 SQL，有交易時於交易中執行
        /// </summary>
        private static DataTable Run(string statement, string[] columns, object[] values, ref SqlTransaction sqlTran)
        {
            // Run serves both SELECT and DELETE: the caller gives the statement head, and this
            // method adds the conditions.
            SQLScript script = new SQLScript();
            DBParam param = new DBParam();
            script.SQL = statement;
            // Loops over values, not columns, so with fewer values only the leading key columns
            // are filtered. With no values there is no WHERE and the whole table is read, or
            // deleted. With more values than columns, columns[i] throws IndexOutOfRangeException.
            for (int i = 0; i < values.Length; i++)
            {
                // Each clause is a separate assignment after the statement head. This relies on
                // SQLScript.SQL adding each assigned line to the text, which gives e.g. "SELECT *
                // FROM t", "WHERE A = @A", "AND B = @B".
                script.SQL = (i == 0 ? "WHERE " : "AND ") + columns[i] + " = @" + columns[i];
                param.Add("@" + columns[i], values[i]);
            }

            // A null transaction selects the overload that opens its own connection; any other
            // transaction is passed on by ref.
            if (sqlTran == null)
                return CtrlDB.ExecQuery(script, param);
            else
                return CtrlDB.ExecQuery(script, param, ref sqlTran);
        }

        private static void InsertRow(string tableName, DataRow dr, ref SqlTransaction sqlTran)
        {
            List<string> columns = new List<string>();
            DBParam param = new DBParam();
            // Every column of the row's own DataTable goes into the statement in column order,
            // with the row's value as @ColumnName, including columns the caller left unset.
            foreach (DataColumn column in dr.Table.Columns)
            {
                columns.Add(column.ColumnName);
                param.Add("@" + column.ColumnName, dr[column]);
            }

            SQLScript script = new SQLScript();
            // Built as two assigned lines; for a row with CaseID and SNo the text is "INSERT INTO
            // sfwRecTop (CaseID, SNo)" followed by "VALUES (@CaseID, @SNo)".
            script.SQL = "INSERT INTO " + tableName + " (" + string.Join(", ", columns.ToArray()) + ")";
            script.SQL = "VALUES (@" + string.Join(", @", columns.ToArray()) + ")";
            // Unlike Run, there is no null check here: the transaction is always handed on.
            CtrlDB.ExecQuery(script, param, ref sqlTran);
        }

        private static void DeleteRow(string tableName, string[] keys, DataRow dr, ref SqlTransaction sqlTran)
        {
            // Values are read in key order, so Run pairs each key column with its own value.
            object[] values = new object[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                values[i] = dr[keys[i]];
            }
            // Becomes DELETE FROM table WHERE key1 = @key1 AND ...; the DataTable that Run returns
            // is not used.
            Run("DELETE FROM " + tableName, keys, values, ref sqlTran);
        }
    }
}
