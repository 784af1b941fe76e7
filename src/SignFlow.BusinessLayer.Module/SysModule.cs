/*
 * Supplies shared query-string parameter names and static helpers that read sign-flow routing and
 * pay-code data through CtrlDB. Each helper builds a parameterized query with SQLScript and
 * DBParam, runs it, and reduces the returned DataTable to a string, number, flag or dictionary.
 * When no row comes back, most helpers fall back to an empty string, 0, false or a placeholder
 * name. The level helpers order LevelID values within one form, so a caller can walk a form's
 * levels by passing one result into the next call. The pay-code helpers link a user number to a
 * pay code, and a pay code to its e-mail, its payable right and its display name.
 */
using System;
using System.Collections.Generic;
using System.Data;

using TM.Controller;

using SignFlow.BusinessLayer;

namespace SignFlow.BusinessLayer.Module
{
    /// <summary>
    /// Every member is static and no fields change after initialization, so callers use the class
    /// without an instance and share no mutable state.
    /// </summary>
    public class SysModule
    {

        #region FormPara

        /// <summary>
        /// CASE_ID參數名稱
        /// </summary>
        public static readonly string CASE_ID_NAME = "CaseID";

        /// <summary>
        /// 預設單位參數名稱
        /// </summary>
        public static readonly string DEFAULT_UNIT_NAME = "DefUnit";

        /// <summary>
        /// 表單ID參數名稱
        /// </summary>
        public static readonly string FORM_ID_NAME = "f";

        /// <summary>
        /// 表單PK參數名稱
        /// </summary>
        public static readonly string FORM_PK_NAME = "k";

        /// <summary>
        /// 階層ID參數名稱
        /// </summary>
        public static readonly string LEVEL_ID_NAME = "v";

        /// <summary>
        /// 防迭代參數名稱
        /// </summary>
        public static readonly string CHECK_CODE_NAME = "chk";

        #endregion


        #region FilterPara

        /// <summary>
        /// 篩選表單類型參數名稱
        /// </summary>
        public static readonly string FILTER_FORM_ID_NAME = "fid";

        /// <summary>
        /// 篩選表單編號參數名稱
        /// </summary>
        public static readonly string FILTER_FORM_NUMBER_NAME = "fn";

        /// <summary>
        /// 篩選處理狀況參數名稱
        /// </summary>
        public static readonly string FILTER_FINISH_FLAG_NAME = "finish";

        /// <summary>
        /// 篩選處理人參數名稱
        /// </summary>
        public static readonly string FILTER_WORK_USER_NAME_NAME = "workuser";

        /// <summary>
        /// 篩選申請人參數名稱
        /// </summary>
        public static readonly string FILTER_I_AM_APPLICANT_NAME = "applicant";

        /// <summary>
        /// 篩選用途說明參數名稱
        /// </summary>
        public static readonly string FILTER_DESCRIPT_NAME = "descript";

        /// <summary>
        /// Declared with the other filter parameter names; its value is the literal key "cash".
        /// </summary>
        public static readonly string FILTER_Payment_Method = "cash";
    
        /// <summary>
        /// 資料排序參數名稱
        /// </summary>
        public static readonly string FILTER_DATA_SORT_NAME = "order";

        #endregion


        #region InterfacePara

        /// <summary>
        /// 過水旗標PARAM參數名稱
        /// </summary>
        public static readonly string INTERFACE_FINISH_FLAG_PARAM_NAME = "passflag";

        /// <summary>
        /// 作業日期PARAM參數名稱
        /// </summary>
        public static readonly string INTERFACE_EXEC_DATE_PARAM_NAME = "execdate";

        /// <summary>
        /// 執行時間PARAM參數名稱
        /// </summary>
        public static readonly string INTERFACE_EXEC_DTIME_PARAM_NAME = "execdtime";

        /// <summary>
        /// 執行人姓名PARAM參數名稱
        /// </summary>
        public static readonly string INTERFACE_EXEC_USER_NAME_PARAM_NAME = "execusername";

        #endregion


        /// <summary>
        /// SignFlow的網頁路徑
        /// </summary> 
        public static string SignFlowAbsoluteUri
        {
            get
            {
                // Built again on each read from CtrlPage's HTTP root, so it follows whatever root
                // is current. The appended segment has no leading slash, so the root must end in
                // one for the two parts to join as a path.
                return TM.Controller.CtrlPage.GetHttpRootPath() + "UI.SignFlow.Web/";
            }
        }


        /// <summary>
        /// 取得相對路徑網址
        /// </summary>
        /// <param name="basePath">根目錄</param>
        /// <param name="targetPath">目標網址</param>
        /// <returns></returns>
        public static string GetRelativePath(string basePath, string targetPath)
        {
            // Both arguments must be absolute URIs. The Uri constructor throws
            // ArgumentNullException on null and UriFormatException on a relative or malformed
            // string.
            Uri baseUri = new Uri(basePath);
            Uri targetUri = new Uri(targetPath);
            // MakeRelativeUri strips the shared prefix. For example, on the same host a base
            // folder a/b/ and a target a/c/d give ../c/d. If the scheme or host differs, the whole
            // target comes back.
            return baseUri.MakeRelativeUri(targetUri).ToString();
        }


        /// <summary>
        /// 取得表單編號在'階層管理'所在的位置
        /// </summary>
        /// <param name="FormID">表單編號</param>
        /// <param name="FormPK">表單PK</param>
        /// <returns>表單編號在'階層管理'所在的位置</returns>
        public static string GetCurrentLevelID(string FormID, string FormPK)
        {
            // Reads the form instance's current level from sfwRecMain, keyed by the pair of form
            // type and PK.
            SQLScript script = new SQLScript();
            script.SQL = "SELECT CurrentLevelID AS LevelID FROM sfwRecMain ";
            script.SQL = "WHERE FormID = @FormID AND FormPK = @FormPK";

            DBParam param = new DBParam();
            param.Add("@FormID", FormID);
            param.Add("@FormPK", FormPK);


            DataTable dt = CtrlDB.ExecQuery(script, param);

            // Row 0 is indexed without a count check, so a form/PK pair with no record throws
            // IndexOutOfRangeException instead of returning an empty string.
            return dt.Rows[0]["LevelID"].ToString();
        }


        /// <summary>
        /// 取得該表單編號的第一層ID
        /// </summary>
        /// <param name="FormID">表單編號</param>
        /// <returns>表單的第一層ID</returns>
        public static string GetFirstLevelID(string FormID)
        {
            SQLScript script = new SQLScript();
            // TOP 1 with ascending order picks the smallest LevelID configured for the form.
            // Ordering follows the column's own type, so LevelID values must sort in the intended
            // level order.
            script.SQL = "SELECT TOP 1 LevelID";
            script.SQL = "FROM sfwLevel";
            script.SQL = "WHERE FormID = @FormID";
            script.SQL = "ORDER BY LevelID ASC";

            DBParam param = new DBParam();
            param.Add("@FormID", FormID);

            DataTable dt = CtrlDB.ExecQuery(script, param);

            // An empty string means the form has no rows in sfwLevel.
            if (dt.Rows.Count > 0)
                return dt.Rows[0]["LevelID"].ToString();
            else
                return string.Empty;
        }


        /// <summary>
        /// 取得該表單編號的最後一層ID
        /// </summary>
        /// <param name="FormID">表單編號</param>
        /// <returns>表單的最後一層ID</returns>
        public static string GetLastLevelID(string FormID)
        {
            SQLScript script = new SQLScript();
            // Same lookup as GetFirstLevelID, but descending order returns the highest LevelID,
            // which is treated as the final level.
            script.SQL = "SELECT TOP 1 LevelID";
            script.SQL = "FROM sfwLevel";
            script.SQL = "WHERE FormID = @FormID";
            script.SQL = "ORDER BY LevelID DESC";

            DBParam param = new DBParam();
            param.Add("@FormID", FormID);

            DataTable dt = CtrlDB.ExecQuery(script, param);

            if (dt.Rows.Count > 0)
                return dt.Rows[0]["LevelID"].ToString();
            else
                return string.Empty;
        }


        /// <summary>
        /// 取得下一層的LevelID
        /// </summary>
        /// <param name="FormID">表單類型</param>
        /// <param name="CurrentLevelID">現在的LevelID</param>
        /// <returns>下一層的LevelID</returns>
        public static string GetNextLevelID(string FormID, string CurrentLevelID)
        {
            SQLScript script = new SQLScript();
            // The strict greater-than filter plus ascending order returns the nearest level above
            // the current one. For example, with levels 1, 2 and 5, current 2 gives 5, and current
            // 5 gives an empty string, which marks the end of the chain.
            script.SQL = "SELECT TOP 1 LevelID";
            script.SQL = "FROM sfwLevel";
            script.SQL = "WHERE FormID = @FormID";
            script.SQL = "AND LevelID > @LevelID";
            script.SQL = "ORDER BY LevelID";

            DBParam param = new DBParam();
            param.Add("@FormID", FormID);
            param.Add("@LevelID", CurrentLevelID);

            DataTable dt = CtrlDB.ExecQuery(script, param);

            if (dt.Rows.Count > 0)
                return dt.Rows[0]["LevelID"].ToString();
            else
                return string.Empty;
        }


        /// <summary>
        /// 取得上一層的LevelID
        /// </summary>
        /// <param name="FormID">表單類型</param>
        /// <param name="CurrentLevelID">現在的LevelID</param>
        /// <returns>上一層的LevelID</returns>
        public static string GetPreviousLevelID(string FormID, string CurrentLevelID)
        {
            SQLScript script = new SQLScript();
            // This mirrors GetNextLevelID. With levels 1, 2 and 5, current 5 gives 2, and current
            // 1 gives an empty string because no level lies below it.
            script.SQL = "SELECT TOP 1 LevelID";
            script.SQL = "FROM sfwLevel";
            script.SQL = "WHERE FormID = @FormID";
            script.SQL = "AND LevelID < @LevelID";
            script.SQL = "ORDER BY LevelID DESC";

            DBParam param = new DBParam();
            param.Add("@FormID", FormID);
            param.Add("@LevelID", CurrentLevelID);

            DataTable dt = CtrlDB.ExecQuery(script, param);

            if (dt.Rows.Count > 0)
                return dt.Rows[0]["LevelID"].ToString();
            else
                return string.Empty;
        }


        /// <summary>
        /// 計算下一個Serial No
        /// </summary>
        /// <param name="FormID"></param>
        /// <param name="FormPK"></param>
        /// <returns></returns>
        public static short GetMAXLogSerialNo(string FormID, string FormPK)
        {
            SQLScript script = new SQLScript();
            // ISNULL turns the MAX over an empty log into 0, so the first log entry for a form/PK
            // gets 1. Existing numbers 1, 2 and 3 give 4. Because it is an aggregate, the query
            // returns one row even when no log rows match.
            script.SQL = "SELECT (ISNULL(MAX(SNo),0) + 1) AS SNo";
            script.SQL = "FROM sfwRecDtlLog";
            script.SQL = "WHERE FormID = @FormID AND FormPK = @FormPK";

            DBParam param = new DBParam();
            param.Add("@FormID", FormID);
            param.Add("@FormPK", FormPK);

            short SNo = 1;
            // On failure TryParse sets SNo to 0, so the initial 1 is not kept. This happens, for
            // example, when the next number exceeds short.MaxValue (32767).
            short.TryParse(CtrlDB.ExecQuery(script, param).Rows[0]["SNo"].ToString(), out SNo);

            return SNo;
        }


        /// <summary>
        /// 判斷表單是否走到最後一關
        /// </summary>
        /// <param name="FormID">表單類型</param>
        /// <param name="FormPK">表單PK</param>
        /// <returns>表單是否走到最後一關</returns>
        public static bool GetIsEqualToLastLevelID(string FormID, string FormPK)
        {
            SQLScript script = new SQLScript();
            script.SQL = "SELECT";
            // The correlated subquery finds the form's highest LevelID by the same rule as
            // GetLastLevelID, so the comparison runs in one round trip. A NULL CurrentLevelID
            // never equals it and yields '0'.
            script.SQL = "CASE WHEN CurrentLevelID = (SELECT TOP 1 LevelID FROM sfwLevel WHERE FormID = RM.FormID ORDER BY LevelID DESC) THEN '1'";
            script.SQL = "ELSE '0' END AS Result";
            script.SQL = "FROM sfwRecMain RM";
            script.SQL = "WHERE FormID = @FormID AND FormPK = @FormPK";

            DBParam param = new DBParam();
            param.Add("@FormID", FormID);
            param.Add("@FormPK", FormPK);

            DataTable dt = CtrlDB.ExecQuery(script, param);

            // Returns false when no sfwRecMain row exists, as well as when the current level is
            // not the last one.
            if (dt.Rows.Count > 0)
            {
                if (dt.Rows[0]["Result"].ToString() == "1")
                    return true;
            }

            return false;
        }


        /// <summary>
        /// 取得案件編號
        /// </summary>
        /// <param name="FormID"></param>
        /// <param name="FormPK"></param>
        /// <returns></returns>
        public static int GetCaseID(string FormID, string FormPK)
        {
            SQLScript script = new SQLScript();
            // The case number comes from sfwRecTop, not from sfwRecMain, which the level helpers
            // read.
            script.SQL = "SELECT CaseID FROM sfwRecTop WHERE FormID = @FormID AND FormPK = @FormPK";

            DBParam param = new DBParam();
            param.Add("@FormID", FormID);
            param.Add("@FormPK", FormPK);

            DataTable dt = CtrlDB.ExecQuery(script, param);
            // int.Parse throws FormatException when CaseID is NULL, because DBNull converts to an
            // empty string, or when the text is not an integer. A return of 0 stands only for a
            // missing row.
            if (dt.Rows.Count > 0)
                return int.Parse(dt.Rows[0]["CaseID"].ToString());
            else
                return 0;
        }


        /// <summary>
        /// 依FormID取得表單名稱
        /// </summary>
        /// <param name="FormID"></param>
        /// <returns></returns>
        public static string GetFormName(string FormID)
        {
            // Uses the ExecQuery overload that takes plain SQL text instead of an SQLScript.
            string SQL = "SELECT FormName FROM sfwForm WHERE FormID = @FormID";
            DBParam dbparam = new DBParam();
            dbparam.Add("@FormID", FormID);

            DataTable dt = CtrlDB.ExecQuery(SQL, dbparam);

            if (dt.Rows.Count > 0)
            {
                return dt.Rows[0]["FormName"].ToString();
            }
            // A placeholder name comes back when no sfwForm row matches, so callers always get
            // text they can display.
            return "未設定表單";
        }


        /// <summary>
        /// Any matching row in sfwPayableUsers grants the right; none of its columns is read.
        /// </summary>
        public static bool VerifyHasPayableRight(string payCode)
        {
            SQLScript script = new SQLScript();
            script.SQL = "SELECT * FROM sfwPayableUsers WHERE payCode = @payCode";

            DataTable dt = CtrlDB.ExecQuery(script, new DBParam("@payCode", payCode));

            if (dt.Rows.Count > 0)
                return true;
            else
                return false;
        }


        /// <summary>
        /// Maps a user's primary key to a pay code. The result is empty when no user matches, and
        /// also when payCode is NULL, since DBNull converts to an empty string.
        /// </summary>
        public static string GetPayCode(int usrNo)
        {
            SQLScript script = new SQLScript();
            script.SQL = "SELECT payCode FROM sysBaseUser WHERE PK_usrNo = @usrNo";

            DataTable dt = CtrlDB.ExecQuery(script, new DBParam("@usrNo", usrNo));

            if (dt.Rows.Count > 0)
            {
                return dt.Rows[0]["payCode"].ToString();
            }

            return string.Empty;
        }


        /// <summary>
        /// Looks up the e-mail for a pay code in basPayName. The result is empty for an unknown
        /// code or a NULL address.
        /// </summary>
        public static string GetPayEMail(string payCode)
        {
            SQLScript script = new SQLScript();
            script.SQL = "SELECT payEMail FROM basPayName WHERE payCode = @payCode";

            DataTable dt = CtrlDB.ExecQuery(script, new DBParam("@payCode", payCode));

            if (dt.Rows.Count > 0)
            {
                return dt.Rows[0]["payEMail"].ToString();
            }

            return string.Empty;
        }


        public static Dictionary<string, string> GetPayableUsers()
        {
            SQLScript script = new SQLScript();
            // The LEFT JOIN keeps payable codes that have no basPayName row; their name becomes an
            // empty string. GROUP BY collapses repeated code/name pairs.
            script.SQL = "SELECT PU.payCode, PN.payName FROM sfwPayableUsers PU LEFT JOIN basPayName PN ON PU.payCode = PN.payCode";
            script.SQL = "GROUP BY PU.payCode, PN.payName";

            DataTable dt = CtrlDB.ExecQuery(script);

            Dictionary<string, string> PayableUsers = new Dictionary<string, string>();

            foreach (DataRow dr in dt.Rows)
            {
                // Dictionary.Add throws ArgumentException if one pay code appears in two rows, for
                // example with two different names. Distinct pairs alone do not prevent this.
                PayableUsers.Add(dr["payCode"].ToString(), dr["payName"].ToString());
            }

            return PayableUsers;
        }


        public static Dictionary<string, string> GetNextPassAndDecideUsers(string FormID, string NextLevelID)
        {
            SQLScript script = new SQLScript();
            // The pass users and the decide users of the given level are merged. UNION removes
            // identical code/name rows, so a person listed in both tables appears once.
            script.SQL = "SELECT PU.payCode, PN.payName FROM sfwLevelPassUsers PU LEFT JOIN basPayName PN ON PU.payCode = PN.payCode";
            script.SQL = "WHERE FormID = @FormID";
            script.SQL = "AND LevelID = @LevelID";
            script.SQL = "UNION";
            script.SQL = "SELECT DU.payCode, PN.payName FROM sfwLevelDecideUsers DU LEFT JOIN basPayName PN ON DU.payCode = PN.payCode";
            script.SQL = "WHERE FormID = @FormID";
            script.SQL = "AND LevelID = @LevelID";

            DBParam param = new DBParam();
            param.Add("@FormID", FormID);
            param.Add("@LevelID", NextLevelID);

            DataTable dt = CtrlDB.ExecQuery(script, param);

            Dictionary<string, string> PayableUsers = new Dictionary<string, string>();

            foreach (DataRow dr in dt.Rows)
            {
                // Add throws ArgumentException if one pay code survives the UNION with two
                // different names.
                PayableUsers.Add(dr["payCode"].ToString(), dr["payName"].ToString());
            }

            return PayableUsers;
        }
    }
}
