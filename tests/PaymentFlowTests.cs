/*
 * Checks the flows that follow a purchase request within its case: payment, expense and deletion.
 * The constructor gives the PAYMENT and PRE_EXPENSE forms a level 1 and starts PROD001 PR-1, which
 * becomes case 1. It also sets the current request to CID=1&FID=PROD001&PK=PR-1, since the started
 * flows take their case and source form from that query string. Assertions read the tables back
 * through Query, as space-joined columns and semicolon-joined rows.
 */
using System;
using System.Data.SqlClient;
using SignFlow.BusinessLayer.Interface;
using TELBEVEX.SignFlow.BusinessLayer.Interface;
using TM.Controller;
using Xunit;

namespace SignFlow.Tests
{
    public class PaymentFlowTests : SignFlowTest
    {
        public PaymentFlowTests()
        {
            CtrlDB.ExecQuery("INSERT INTO sfwLevel (FormID, LevelID) VALUES ('PAYMENT', 1), ('PRE_EXPENSE', 1)");
            SysFunction.StartApplyFlow(SignFlowForm.PROD001, "PR-1", "N-1", "採購");
            // Without these three query values StartExpenseFlow throws, as
            // RefusesARequestWithoutCaseFormOrKey shows.
            SetRequest("CID=1&FID=PROD001&PK=PR-1");
        }

        [Fact]
        public void StartPaymentFlow_AddsThePaymentToTheRequestsCase()
        {
            SysFunction.StartPaymentFlow("PAY-1", "P-1", "付款");

            // UserID is 1001, the session's default user, not the login user 1002.
            Assert.Equal("1 1001 P-1", Query("SELECT CurrentLevelID, UserID, FormNumber FROM sfwRecMain WHERE FormID = 'PAYMENT' AND FormPK = 'PAY-1'"));
            // PR-1 keeps SNo 1 from its own start, and the payment is appended to case 1 as SNo 2.
            Assert.Equal("1 PROD001 PR-1;2 PAYMENT PAY-1", Query("SELECT SNo, FormID, FormPK FROM sfwRecTop WHERE CaseID = 1 ORDER BY SNo"));
        }

        [Fact]
        public void StartExpenseFlow_MovesTheConfirmableRowToItsBackups_AndOpensThePayableAndConfirmRows()
        {
            // An open confirmable row for case 1, which starting the expense flow consumes.
            CtrlDB.ExecQuery("INSERT INTO sfwConfirmable (CaseID, FormID, FormPK, UserID) VALUES (1, 'PROD001', 'PR-1', 1001)");

            SysFunction.StartExpenseFlow("EXP-1", "E-1", "核銷");

            Assert.Equal("1 1001 E-1", Query("SELECT CurrentLevelID, UserID, FormNumber FROM sfwRecMain WHERE FormID = 'PRE_EXPENSE' AND FormPK = 'EXP-1'"));
            // The expense takes SNo 2, and a CONFIRM record keyed by PR-1 takes SNo 3.
            Assert.Equal("1 PROD001 PR-1;2 PRE_EXPENSE EXP-1;3 CONFIRM PR-1", Query("SELECT SNo, FormID, FormPK FROM sfwRecTop WHERE CaseID = 1 ORDER BY SNo"));
            Assert.Equal("", Query("SELECT * FROM sfwConfirmable"));
            // Two backup rows, both pointing back to PROD001 PR-1; the CONFIRM row keeps PR-1's
            // number N-1, and the expense row keeps E-1.
            Assert.Equal("CONFIRM PR-1 PROD001 PR-1 N-1;PRE_EXPENSE EXP-1 PROD001 PR-1 E-1", Query("SELECT FormID, FormPK, FormID_To, FormPK_To, FormNumber FROM sfwConfirmableBak ORDER BY FormID"));
            Assert.Equal("1 PROD001 PR-1 1001 N-1", Query("SELECT CaseID, FormID, FormPK, UserID, FormNumber FROM sfwPayable"));
        }

        [Fact]
        public void StartExpenseFlow_RefusesARequestWithoutCaseFormOrKey()
        {
            // Each query string drops one of CID, FID and PK, and each must fail with the same
            // message.
            foreach (string queryString in new string[] { "FID=PROD001&PK=PR-1", "CID=1&PK=PR-1", "CID=1&FID=PROD001" })
            {
                SetRequest(queryString);
                Assert.Equal("遺失必要資訊，請洽系統管理人員。", Assert.Throws<Exception>(delegate { SysFunction.StartExpenseFlow("EXP-1", "E-1", "核銷"); }).Message);
            }
        }

        [Fact]
        public void DeletePaymentFlow_RemovesOnlyThatFormsRecords()
        {
            // Payment records for PAY-1 are inserted directly, beside PR-1's rows from the
            // constructor.
            CtrlDB.ExecQuery("INSERT INTO sfwRecMain (FormID, FormPK) VALUES ('PAYMENT', 'PAY-1'); INSERT INTO sfwRecTop (CaseID, SNo, FormID, FormPK) VALUES (1, 2, 'PAYMENT', 'PAY-1')");

            using (SqlConnection conn = CtrlDB.DefaultSqlConnection)
            {
                conn.Open();
                // DeletePaymentFlow works inside the caller's transaction, so nothing is removed
                // until the commit.
                SqlTransaction sqlTran = conn.BeginTransaction();
                SysFunction.DeletePaymentFlow("PAYMENT", "PAY-1", ref sqlTran);
                sqlTran.Commit();
            }

            // Only PAYMENT PAY-1 is gone; PR-1's rows remain in both tables.
            Assert.Equal("PROD001 PR-1", Query("SELECT FormID, FormPK FROM sfwRecMain"));
            Assert.Equal("PROD001 PR-1", Query("SELECT FormID, FormPK FROM sfwRecTop"));
        }
    }
}
