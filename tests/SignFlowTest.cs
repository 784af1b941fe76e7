/*
 * Gives each test its own SQLite file, schema and seed rows, and sets the session and current
 * request, the static state that SignFlow reads. xUnit runs the constructor before each test and
 * Dispose after it. The seed makes PROD001 a form with levels 1 and 2, and makes M001 a payer with
 * an e-mail who manages department D01.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Sys.BusinessLayer.Info;
using TM.Controller;
using Xunit;

// the stand-ins keep static state (connection string, session, current request)
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SignFlow.Tests
{
    /// <summary>
    /// 每個測試一個新資料庫（由 schema script 建立），並設定登入者與目前的網頁請求，如同呼叫端的網頁應用程式
    /// </summary>
    public abstract class SignFlowTest : IDisposable
    {
        /// <summary>
        /// The "N" GUID format gives 32 hex digits with no hyphens, so each test's folder name is
        /// unique.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "signflow-" + Guid.NewGuid().ToString("N"));

        protected SignFlowTest()
        {
            Directory.CreateDirectory(_root);
            // Pooling=False leaves no pooled connection holding the file open when Dispose deletes
            // the folder.
            CtrlDB.ConnectionString = "Data Source=" + Path.Combine(_root, "SignFlow.db") + ";Pooling=False";
            // The schema runs first, as one batch, because the seed inserts below need its tables.
            CtrlDB.ExecQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "SignFlow.sql")));
            CtrlDB.ExecQuery(
                "INSERT INTO sfwForm (FormID, FormName) VALUES ('PROD001', '一般計畫之請購');" +
                "INSERT INTO sfwLevel (FormID, LevelID) VALUES ('PROD001', 1), ('PROD001', 2);" +
                "INSERT INTO basPayName (payCode, payName, payKind, payEMail) VALUES ('M001', '王經理', '1', 'wang@example.com');" +
                "INSERT INTO codDepMgr (dptCode, payCode) VALUES ('D01', 'M001');");

            // The default user 1001 and the login user 1002 differ, so tests can tell which one a
            // flow records.
            SysSessions.default_UserSysNo = 1001;
            SysSessions.default_UserName = "陳小明";
            SysSessions.login_UserSysNo = 1002;
            SysSessions.login_UserName = "林助理";
            SysSessions.default_UnitNo = "D01";

            // MapPath and page registration then resolve inside this test's own folder.
            CtrlPage.PhysicalApplicationPath = _root;
            CtrlPage.HttpRootPath = "http://localhost/SignFlow/";
            SetRequest(string.Empty);
        }

        protected static void SetRequest(string queryString)
        {
            // The request is always the purchase Apply page under the test folder; only its query
            // string changes.
            CtrlPage.Request = new HttpRequest(CtrlPage.Current.Server.MapPath("~/UI.Purchase.Web/Apply/Default.aspx"), queryString);
        }

        /// <summary>
        /// 查詢結果：欄位以空白、資料列以分號連接
        /// </summary>
        protected static string Query(string sql)
        {
            // Rows (1, PROD001, PR-1) and (2, PAYMENT, PAY-1) give "1 PROD001 PR-1;2 PAYMENT
            // PAY-1". No rows give "", and a NULL column shows as an empty string.
            List<string> rows = new List<string>();
            foreach (DataRow row in CtrlDB.ExecQuery(sql).Rows)
            {
                rows.Add(string.Join(" ", row.ItemArray));
            }
            return string.Join(";", rows);
        }

        public void Dispose()
        {
            // Recursive, so the database file and anything else in the folder go with it.
            Directory.Delete(_root, true);
        }
    }
}
