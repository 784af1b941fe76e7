using System;
using System.Data.SqlClient;
using SignFlow.BusinessLayer.Interface;
using Sys.BusinessLayer.Info;
using TELBEVEX.SignFlow.BusinessLayer.Interface;
using TM.Controller;
using Xunit;

namespace SignFlow.Tests
{
    public class ApplyFlowTests : SignFlowTest
    {
        [Fact]
        public void StartApplyFlow_PutsTheFormAtItsFirstLevelWithANewCaseAndTheDepartmentManager()
        {
            // A leftover dynamic signer row for PR-2 flagged '1'. The check below expects PR-2 to
            // have only one row, with flag 0, so starting the flow replaces this row.
            CtrlDB.ExecQuery("INSERT INTO sfwLevelPassUsersDync (FormID, LevelID, FormPK, UserID, DyncFlag) VALUES ('PROD001', 1, 'PR-2', 'M001', '1')");
            // PR-1 starts first, so PR-2 gets case 2.
            SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-1", "N-1", "採購");
            SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-2", "N-2", "採購");

            // UserID is default_UserSysNo (1001), but sfwSuperName is login_UserName. The base
            // class sets the two users apart so the test can tell which one each column takes.
            Assert.Equal("1 1001 林助理", Query("SELECT CurrentLevelID, UserID, sfwSuperName FROM sfwRecMain WHERE FormPK = 'PR-2'"));
            // CaseID 2 comes after PR-1's case 1. SNo 1 marks the first form of the case.
            Assert.Equal("2 1 PROD001", Query("SELECT CaseID, SNo, FormID FROM sfwRecTop WHERE FormPK = 'PR-2'"));
            Assert.Equal("1 M001 0", Query("SELECT LevelID, UserID, DyncFlag FROM sfwLevelPassUsersDync WHERE FormPK = 'PR-2'"));
        }

        [Fact]
        public void StartApplyFlow_RefusesNoLevel_ASecondStart_NoManager_AndTheConfirmForm_LeavingNoRows()
        {
            SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-1", "N-1", "採購");

            // PROD002 has no sfwLevel rows in the base data.
            Assert.Equal("尚未指定任何流程關卡，請洽系統管理人員。", Assert.Throws<Exception>(delegate { SysFunction.StartApplyFlow(SignFlowForm.PROD002, "PR-2", "N-2", "採購"); }).Message);
            // PR-1 was already started above.
            Assert.Equal("流程已經啟動過，請勿重複啟動。", Assert.Throws<Exception>(delegate { SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-1", "N-1", "採購"); }).Message);
            Assert.Equal("表單類型不正確。", Assert.Throws<Exception>(delegate { SysFunction.StartApplyFlow(SignFlowForm.CONFIRM, "PR-2", "N-2", "採購"); }).Message);
            // D99 has no codDepMgr row. The earlier refusals ran with the manager of D01 in place.
            SysSessions.default_UnitNo = "D99";
            Assert.Equal("一般計畫之請購案需要主管簽核，但尚未指定部門單位主管。", Assert.Throws<Exception>(delegate { SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-2", "N-2", "採購"); }).Message);

            // Only PR-1 is left, so none of the refused starts left a row behind.
            Assert.Equal("PROD001 PR-1", Query("SELECT FormID, FormPK FROM sfwRecMain"));
        }

        [Fact]
        public void StartApplyFlowForAPlan_SendsAnUncontrolledPlanToTheDepartmentManager()
        {
            // In this test, plan P1 of version 105 is not in codControlPlanPN, so it counts as
            // uncontrolled.
            SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-1", "N-1", "採購", 105, "P1");

            Assert.Equal("1 1001", Query("SELECT CurrentLevelID, UserID FROM sfwRecMain"));
            Assert.Equal("1 PR-1 M001 0", Query("SELECT LevelID, FormPK, UserID, DyncFlag FROM sfwLevelPassUsersDync"));
        }

        [Fact]
        public void StartApplyFlowForAPlan_SendsAControlledPlanToItsLeader_AndRefusesOneWithoutLeader()
        {
            // Both P1 and P2 are controlled, but only P1 has a leader in codPlanDtlPN.
            CtrlDB.ExecQuery(
                "INSERT INTO basPayName (payCode, payName, payKind) VALUES ('L001', '李主持', '1');" +
                "INSERT INTO codControlPlanPN (codCodeVer, plnPlanCode) VALUES (105, 'P1'), (105, 'P2');" +
                "INSERT INTO codPlanDtlPN (codCodeVer, plnPlanCode, plnPrjPMCode) VALUES (105, 'P1', 'L001');");

            SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-1", "N-1", "採購", 105, "P1");
            Exception refused = Assert.Throws<Exception>(delegate { SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-2", "N-2", "採購", 105, "P2"); });

            // This holds a single row: the refused P2 start added no signer, and P1's signer is
            // its leader rather than manager M001.
            Assert.Equal("L001", Query("SELECT UserID FROM sfwLevelPassUsersDync"));
            Assert.Equal("科目版本別:105 計畫代碼:P2 為列管計畫，但尚未指定計畫主持人。", refused.Message);
        }

        [Fact]
        public void IsInSignFlow_SeesAFlowStartedInTheCallersTransaction()
        {
            using (SqlConnection conn = CtrlDB.DefaultSqlConnection)
            {
                conn.Open();
                SqlTransaction sqlTran = conn.BeginTransaction();
                // The start runs in the caller's open transaction, so IsInSignFlow must be given
                // the same transaction to see the uncommitted record.
                SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-1", "N-1", "採購", ref sqlTran);
                Assert.True(SysFunction.IsInSignFlow(SignFlowForm.PROD001, "PR-1", ref sqlTran));
                sqlTran.Commit();
            }

            // After the commit, the overload without a transaction sees the record on a connection
            // of its own.
            Assert.True(SysFunction.IsInSignFlow(SignFlowForm.PROD001, "PR-1"));
            // PR-2 was never started.
            Assert.False(SysFunction.IsInSignFlow(SignFlowForm.PROD001, "PR-2"));
        }
    }
}
