/*
 * Checks SysModule's read-only lookups against the seeded form PROD001, whose levels are 1 and 2.
 * The checks cover moving between levels, case and log numbers, form names, payer rights and
 * names, and the URLs from the calling page to SignFlow's pages. Some tests start flows through
 * SysFunction first, and others insert rows directly to set up states that starting a flow does
 * not produce, such as a record already at the last level.
 */
using System.Collections.Generic;
using SignFlow.BusinessLayer.Interface;
using SignFlow.BusinessLayer.Module;
using TELBEVEX.SignFlow.BusinessLayer.Interface;
using TM.Controller;
using Xunit;

namespace SignFlow.Tests
{
    public class ModuleTests : SignFlowTest
    {
        [Fact]
        public void Levels_WalkTheFormsLevelsFromTheCurrentOne()
        {
            // Starting the flow puts PR-1 at the first level, 1, which the next assertion reads
            // back.
            SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-1", "N-1", "採購");
            string currentLevelID = SysModule.GetCurrentLevelID("PROD001", "PR-1");

            Assert.Equal("1", currentLevelID);
            Assert.Equal("1", SysModule.GetFirstLevelID("PROD001"));
            // The last level is the highest seeded level of PROD001, which is 2.
            Assert.Equal("2", SysModule.GetLastLevelID("PROD001"));
            Assert.Equal("2", SysModule.GetNextLevelID("PROD001", currentLevelID));
            Assert.Equal("1", SysModule.GetPreviousLevelID("PROD001", "2"));
            // PR-1 sits at level 1 and the last level is 2, so the answer is false.
            Assert.False(SysModule.GetIsEqualToLastLevelID("PROD001", "PR-1"));
        }

        [Fact]
        public void Levels_AreEmptyBeyondBothEnds_AndTheLastIsRecognised()
        {
            // Places PR-1 directly at level 2, the last level, without starting a flow.
            CtrlDB.ExecQuery("INSERT INTO sfwRecMain (FormID, FormPK, CurrentLevelID) VALUES ('PROD001', 'PR-1', 2)");

            // Beyond the ends of the levels, both lookups give an empty string, not null.
            Assert.Equal(string.Empty, SysModule.GetNextLevelID("PROD001", "2"));
            Assert.Equal(string.Empty, SysModule.GetPreviousLevelID("PROD001", "1"));
            Assert.True(SysModule.GetIsEqualToLastLevelID("PROD001", "PR-1"));
        }

        [Fact]
        public void CaseNumbers_FollowTheCasesAndTheLog()
        {
            // Two started flows give two cases: PR-1 becomes case 1 and PR-2 case 2.
            SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-1", "N-1", "採購");
            SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-2", "N-2", "採購");
            // Log rows with SNo 1 and 2 for PR-2 only.
            CtrlDB.ExecQuery("INSERT INTO sfwRecDtlLog (FormID, FormPK, SNo) VALUES ('PROD001', 'PR-2', 1), ('PROD001', 'PR-2', 2)");

            Assert.Equal(2, SysModule.GetCaseID("PROD001", "PR-2"));
            // A form key with no case gives 0.
            Assert.Equal(0, SysModule.GetCaseID("PROD001", "PR-3"));
            // The expected values fit the highest SNo plus one: PR-2's 1 and 2 give 3, and PR-1
            // gives 1.
            Assert.Equal(3, SysModule.GetMAXLogSerialNo("PROD001", "PR-2"));
            Assert.Equal(1, SysModule.GetMAXLogSerialNo("PROD001", "PR-1"));
        }

        [Fact]
        public void GetFormName_NamesTheForm()
        {
            Assert.Equal("一般計畫之請購", SysModule.GetFormName("PROD001"));
        }

        [Fact]
        public void GetFormName_OfAnUnknownForm_SaysItIsNotSet()
        {
            // PROD002 has no sfwForm row, so the fixed text is returned instead of a name.
            Assert.Equal("未設定表單", SysModule.GetFormName("PROD002"));
        }

        [Fact]
        public void Payers_AreFoundWithTheirRightsAndTheNextLevelsSigners()
        {
            // L001 is a payer only in basPayName, M001 is listed in sfwPayableUsers, user 1001
            // maps to M001, and at level 2 M001 passes and L001 decides.
            CtrlDB.ExecQuery(
                "INSERT INTO basPayName (payCode, payName, payKind) VALUES ('L001', '李主持', '1');" +
                "INSERT INTO sfwPayableUsers (payCode) VALUES ('M001');" +
                "INSERT INTO sysBaseUser (PK_usrNo, payCode) VALUES (1001, 'M001');" +
                "INSERT INTO sfwLevelPassUsers (FormID, LevelID, payCode) VALUES ('PROD001', 2, 'M001');" +
                "INSERT INTO sfwLevelDecideUsers (FormID, LevelID, payCode) VALUES ('PROD001', 2, 'L001');");

            Assert.True(SysModule.VerifyHasPayableRight("M001"));
            // L001 has a basPayName row but no sfwPayableUsers row, so it has no payable right.
            Assert.False(SysModule.VerifyHasPayableRight("L001"));
            Assert.Equal("M001", SysModule.GetPayCode(1001));
            // The e-mail comes from the basPayName row seeded by SignFlowTest.
            Assert.Equal("wang@example.com", SysModule.GetPayEMail("M001"));
            Assert.Equal(new Dictionary<string, string> { { "M001", "王經理" } }, SysModule.GetPayableUsers());
            // Level 2's pass users and decide users are merged into one code-to-name map, with
            // names taken from basPayName.
            Assert.Equal(new Dictionary<string, string> { { "L001", "李主持" }, { "M001", "王經理" } }, SysModule.GetNextPassAndDecideUsers("PROD001", "2"));
        }

        [Fact]
        public void Urls_LeadFromTheRequestToSignFlowsPages()
        {
            // Equals HttpRootPath followed by "UI.SignFlow.Web/".
            Assert.Equal("http://localhost/SignFlow/UI.SignFlow.Web/", SysModule.SignFlowAbsoluteUri);
            // From .../SignFlow/UI.Purchase.Web/Apply/Default.aspx, "../../" climbs out of Apply
            // and UI.Purchase.Web to SignFlow/, and the path then goes down into
            // UI.SignFlow.Web/MailNotify/ToFirst.
            Assert.Equal("../../UI.SignFlow.Web/MailNotify/ToFirst/Default.aspx", SysModule.GetRelativePath("http://localhost/SignFlow/UI.Purchase.Web/Apply/Default.aspx", SysModule.SignFlowAbsoluteUri + "MailNotify/ToFirst/Default.aspx"));
        }
    }
}
