// SignFlow's example: this program plays the calling web application. It creates its database from the
// schema script, puts in a form with two levels and a department manager, signs a user in, registers the
// application's notify page, then starts an apply flow and prints what SignFlow answers.
using System;
using System.IO;
using SignFlow.BusinessLayer.Interface;
using SignFlow.BusinessLayer.Module;
using Sys.BusinessLayer.Info;
using TELBEVEX.SignFlow.BusinessLayer.Interface;
using TM.Controller;

namespace SignFlow.Example
{
    public class Program
    {
        public static void Main()
        {
            string root = AppContext.BaseDirectory;
            string database = Path.Combine(root, "SignFlow.db");
            // Removes the database left by an earlier run so that each run starts from an empty
            // file; File.Delete does not throw when the file is absent.
            File.Delete(database);
            CtrlDB.ConnectionString = "Data Source=" + database;
            // The schema script has to run before the inserts below, because it creates the tables
            // they fill.
            CtrlDB.ExecQuery(File.ReadAllText(Path.Combine(root, "SignFlow.sql")));

            // Form PROD001 gets levels 1 and 2, and M001 is made manager of department D01.
            CtrlDB.ExecQuery(
                "INSERT INTO sfwForm (FormID, FormName) VALUES ('PROD001', '一般計畫之請購');" +
                "INSERT INTO sfwLevel (FormID, LevelID) VALUES ('PROD001', 1), ('PROD001', 2);" +
                "INSERT INTO basPayName (payCode, payName, payKind, payEMail) VALUES ('M001', '王經理', '1', 'wang@example.com');" +
                "INSERT INTO codDepMgr (dptCode, payCode) VALUES ('D01', 'M001');");

            SysSessions.default_UserSysNo = 1001;
            SysSessions.default_UserName = "陳小明";
            SysSessions.login_UserSysNo = 1001;
            SysSessions.login_UserName = "陳小明";
            // D01 is the department that the codDepMgr row above gives manager M001.
            SysSessions.default_UnitNo = "D01";

            // This must be set before MapPath is called on the next line, because the stub's
            // MapPath combines its virtual path with this root.
            CtrlPage.PhysicalApplicationPath = root;
            CtrlPage.HttpRootPath = "http://localhost/SignFlow/";
            // The current request is the apply page, and the stub's Server.Execute resolves
            // relative page paths against this request's physical path.
            CtrlPage.Request = new HttpRequest(CtrlPage.Current.Server.MapPath("~/UI.Purchase.Web/Apply/Default.aspx"), string.Empty);
            // The stub's Execute throws InvalidOperationException for any path with no registered
            // page; this page only prints the FID and PK values from its query string.
            CtrlPage.Current.Server.RegisterPage("~/UI.SignFlow.Web/MailNotify/ToFirst/Default.aspx", delegate(HttpRequest request)
            {
                Console.WriteLine("MailNotify/ToFirst page run with FID={0} PK={1}", request["FID"], request["PK"]);
            });

            string formPK = "PR-0001";
            SysFunction.StartApplyFlow(SignFlowForm.PROD001, formPK, "PR20261210001", "採購螢幕十台");
            SysFunction.NotifyFirstLevelAfterApplyFlowStarted(SignFlowForm.PROD001, formPK);

            string formID = SignFlowForm.PROD001.ToString();
            // The current level is read once and then passed to GetNextLevelID below.
            string currentLevelID = SysModule.GetCurrentLevelID(formID, formPK);
            Console.WriteLine("Form:          {0} ({1}) {2}", formID, SysModule.GetFormName(formID), formPK);
            Console.WriteLine("IsInSignFlow:  {0}", SysFunction.IsInSignFlow(SignFlowForm.PROD001, formPK));
            Console.WriteLine("CaseID:        {0}", SysModule.GetCaseID(formID, formPK));
            Console.WriteLine("Current level: {0}", currentLevelID);
            Console.WriteLine("Next level:    {0}", SysModule.GetNextLevelID(formID, currentLevelID));
        }
    }
}
