/*
 * Checks that the first-level notices run the ToFirst mail page for the flows they name. The
 * constructor registers a page at that path that records the FID and PK of each request, and the
 * tests compare the recorded list with the calls made.
 */
using System.Collections.Generic;
using SignFlow.BusinessLayer.Interface;
using TELBEVEX.SignFlow.BusinessLayer.Interface;
using TM.Controller;
using Xunit;

namespace SignFlow.Tests
{
    public class NotifyTests : SignFlowTest
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test starts with an empty list.
        /// </summary>
        private readonly List<string> _mailed = new List<string>();

        public NotifyTests()
        {
            // With the request at UI.Purchase.Web/Apply, the relative path
            // "../../UI.SignFlow.Web/..." resolves to this registered physical path.
            CtrlPage.Current.Server.RegisterPage("~/UI.SignFlow.Web/MailNotify/ToFirst/Default.aspx", delegate(HttpRequest request)
            {
                _mailed.Add(request["FID"] + " " + request["PK"]);
            });
        }

        [Fact]
        public void Notify_RunsTheFirstLevelMailPageForTheStartedFlow()
        {
            SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-1", "N-1", "採購");
            // The payment and expense records are inserted directly, under the form IDs PAYMENT
            // and PRE_EXPENSE.
            CtrlDB.ExecQuery("INSERT INTO sfwRecMain (FormID, FormPK) VALUES ('PAYMENT', 'PAY-1'), ('PRE_EXPENSE', 'EXP-1')");

            SysFunction.NotifyFirstLevelAfterApplyFlowStarted(SignFlowForm.PROD001, "PR-1");
            SysFunction.NotifyFirstLevelAfterPaymentFlowStarted("PAY-1");
            SysFunction.NotifyFirstLevelAfterExpenseFlowStarted("EXP-1");

            // One entry per call, in call order, as "FID PK".
            Assert.Equal(new string[] { "PROD001 PR-1", "PAYMENT PAY-1", "PRE_EXPENSE EXP-1" }, _mailed);
        }

        [Fact]
        public void Notify_RunsNoPageForAFinishedOrAlreadyMailedRecord()
        {
            // PR-1 is finished and PR-2 has already been mailed, so neither qualifies.
            CtrlDB.ExecQuery("INSERT INTO sfwRecMain (FormID, FormPK, FinishFlag, MailToFirstLevelFlag) VALUES ('PROD001', 'PR-1', '1', NULL), ('PROD001', 'PR-2', NULL, '1')");

            SysFunction.NotifyFirstLevelAfterApplyFlowStarted(SignFlowForm.PROD001, "PR-1");
            SysFunction.NotifyFirstLevelAfterApplyFlowStarted(SignFlowForm.PROD001, "PR-2");

            Assert.Empty(_mailed);
        }
    }
}
