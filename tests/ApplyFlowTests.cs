using System.Data;
using SignFlow.BusinessLayer.Interface;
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
            SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-1", "N-1", "採購");
            SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-2", "N-2", "採購");

            DataTable main = CtrlDB.ExecQuery("SELECT CurrentLevelID, UserID, sfwSuperName FROM sfwRecMain WHERE FormPK = 'PR-2'");
            Assert.Equal("1", main.Rows[0]["CurrentLevelID"].ToString());
            Assert.Equal("1001", main.Rows[0]["UserID"].ToString());
            Assert.Equal("林助理", main.Rows[0]["sfwSuperName"].ToString());

            DataTable top = CtrlDB.ExecQuery("SELECT CaseID, SNo, FormID FROM sfwRecTop WHERE FormPK = 'PR-2'");
            Assert.Equal("2", top.Rows[0]["CaseID"].ToString());
            Assert.Equal("1", top.Rows[0]["SNo"].ToString());
            Assert.Equal("PROD001", top.Rows[0]["FormID"].ToString());

            DataTable signers = CtrlDB.ExecQuery("SELECT LevelID, UserID, DyncFlag FROM sfwLevelPassUsersDync WHERE FormPK = 'PR-2'");
            Assert.Single(signers.Rows);
            Assert.Equal("1", signers.Rows[0]["LevelID"].ToString());
            Assert.Equal("M001", signers.Rows[0]["UserID"].ToString());
            Assert.Equal("0", signers.Rows[0]["DyncFlag"].ToString());
        }
    }
}
