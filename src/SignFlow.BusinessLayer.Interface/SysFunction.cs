using System;
using System.Data;
using System.Data.SqlClient;
using TELBEVEX.SignFlow.BusinessLayer.Interface;
//Module
using SignFlow.BusinessLayer.Module;
using Sys.BusinessLayer.Info;
//TM
using TM.Controller;
using SELMEREN.SignFlow.DataAccessLayer.ColumnModel;
using SELMEREN.SignFlow.DataAccessLayer.TableModel;

namespace SignFlow.BusinessLayer.Interface
{
    /// <summary>
    /// Static helpers that start, check, notify and delete sign-off flows. Each Start method comes
    /// in a pair. The overload without a transaction opens the default connection, begins a
    /// transaction, calls the overload that takes `ref SqlTransaction`, and commits. The
    /// transactional overloads do every read and write on that transaction, so a caller can bundle
    /// the flow start with its own updates. The Notify methods run outside any transaction, so they
    /// see a flow only after its starting transaction has committed.
    /// </summary>
    public class SysFunction
    {
        /// <summary>
        /// 啟動一簽核流程
        /// </summary>
        /// <param name="FormID">表單類型</param>
        /// <param name="FormPK">表單資料編號</param>
        /// <param name="FormNumber">表單編號</param>
        /// <param name="Descript">簽核摘要</param>
        public static void StartApplyFlow(SignFlowForm FormID, string FormPK, string FormNumber, string Descript)
        {
            // The connection is owned here and disposed when the block ends. If the inner call
            // throws, the rethrow skips Commit, and the transaction is still uncommitted when the
            // connection is disposed.
            using (SqlConnection DBConn = CtrlDB.DefaultSqlConnection)
            {
                DBConn.Open();

                // The transaction is created on the freshly opened connection and handed down by
                // ref, so every query and insert in the inner overload uses this one connection.
                SqlTransaction sqlTran = DBConn.BeginTransaction();

                try
                {
                    // The first-level lookup, case numbering, duplicate check and all inserts
                    // share this transaction, so they are committed together or not at all.
                    StartApplyFlow(FormID, FormPK, FormNumber, Descript, ref sqlTran);
                    // Commit is reached only when the inner call returns normally.
                    sqlTran.Commit();
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// 啟動一簽核流程
        /// </summary>
        /// <param name="FormID">表單類型</param>
        /// <param name="FormPK">表單資料編號</param>
        /// <param name="FormNumber">表單編號</param>
        /// <param name="Descript">簽核摘要</param>
        public static void StartApplyFlow(SignFlowForm FormID, string FormPK, string FormNumber, string Descript, ref SqlTransaction sqlTran)
        {
            // The enum name as text is the FormID key used in sfwLevel, sfwRecMain, sfwRecTop and
            // sfwLevelPassUsersDync.
            string _FormID = FormID.ToString();
            SQLScript SQLScript = new SQLScript();
            DBParam DBParam = new DBParam();
            DataTable dt = null;
            // Stays empty only when FormID is CONFIRM, because the first-level lookup is skipped
            // for that form. CONFIRM then fails the numbering switch below, so no record is
            // written with an empty level.
            string _firstLevelID = string.Empty;
            //----------------------------------------------------------------
            //取得第一關卡
            //----------------------------------------------------------------
            if (FormID != SignFlowForm.CONFIRM)
            {
                // Read together, these fragments select the lowest LevelID configured for the
                // form; for levels 10, 20 and 30 the flow starts at 10.
                SQLScript.SQL = "SELECT TOP 1 LevelID";
                SQLScript.SQL = "FROM sfwLevel";
                SQLScript.SQL = "WHERE FormID = @FormID";
                SQLScript.SQL = "ORDER BY LevelID ASC";

                DBParam.Add("@FormID", _FormID);

                dt = CtrlDB.ExecQuery(SQLScript, DBParam, ref sqlTran);

                // A form with no configured levels cannot start a flow, so the method stops before
                // any numbering or insert.
                if (dt.Rows.Count == 0)
                {
                    throw new Exception("尚未指定任何流程關卡，請洽系統管理人員。");
                }

                _firstLevelID = dt.Rows[0]["LevelID"].ToString();
            }
            //----------------------------------------------------------------
            //自動編號
            //----------------------------------------------------------------
            int _CaseID = 0;
            // Only the five listed form types get a case number. Any other value, CONFIRM
            // included, throws in the default branch, so the rest of the method runs for these
            // five alone.
            switch (FormID)
            {
                //一般計畫之請購 
                case SignFlowForm.PROD001:
                //一般計畫現金
                case SignFlowForm.CASH_PROD001:
                //重要計畫之請購案
                case SignFlowForm.PROD002:
                //計畫人力申請
                case SignFlowForm.SALARY_PROD001:
                //出差旅運費申請
                case SignFlowForm.TRAVEL_PROD001:
                    // The helper needs the connection by ref, and a property cannot be passed by
                    // ref, so the transaction's connection is copied into a local. The number is
                    // therefore drawn on the same connection as the inserts that use it.
                    SqlConnection conn = sqlTran.Connection;
                    _CaseID =
                        ToolsFun.MsDbFun.GetDbTableInc
                        (
                            SysTable.sfwRecTop.TableName,
                            "CaseID",
                            1,
                            false,
                            ref conn, ref sqlTran
                        );

                    break;
                default:
                    throw new Exception("表單類型不正確。");
            }
            //----------------------------------------------------------------
            DateTime _NowDateTime = DateTime.Now;

            //----------------------------------------------------------------
            //Insert [退文表] sfwRecMain
            //----------------------------------------------------------------
            
            //existing check
            DataTable _RecMain_Existing = SysTable.sfwRecMain.GetDataRow(_FormID, FormPK, ref sqlTran);

            DataRow dr_RecMain = null;
            // The existing-row query on FormID and FormPK doubles as the duplicate check: any
            // matching sfwRecMain row means the flow has already started.
            if (_RecMain_Existing.Rows.Count > 0)
            {
                throw new Exception("流程已經啟動過，請勿重複啟動。");
            }
            // NewRow on the table returned by the check gives a row with the sfwRecMain schema
            // without a second query.
            dr_RecMain = _RecMain_Existing.NewRow();
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.FormID, _FormID);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.FormPK, FormPK);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.LevelID, _firstLevelID);
            // UserID and UserName come from the session's default user values, while the sfwSuper
            // fields come from the login user values, so the record keeps both identities.
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.UserID, SysSessions.default_UserSysNo);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.UserName, SysSessions.default_UserName);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.FormNumber, FormNumber);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.Descript, Descript);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.sfwSuperTime, _NowDateTime);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.sfwSuperID, SysSessions.login_UserSysNo);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.sfwSuperName, SysSessions.login_UserName);
            // Adding the row only stages it in the local table. The database insert comes later,
            // after the sfwRecTop row is also prepared.
            _RecMain_Existing.Rows.Add(dr_RecMain);

            //----------------------------------------------------------------
            //Insert [後端文] sfwRecTop
            //----------------------------------------------------------------
            DataTable _RecTop_Existing = SysTable.sfwRecTop.EmptyTable;
            DataRow dr_RecTop = _RecTop_Existing.NewRow();
            // This is the case number drawn in the switch, and the same value scopes the SNo query
            // below.
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.CaseID, _CaseID);

            SQLScript.Clear();
            DBParam.Clear();
            // This is the next sequence number within the case. With no rows for the case, ISNULL
            // turns MAX into 0 and the result is 1; with SNo 1 and 2 present, it is 3. The query
            // runs in the transaction, so rows inserted earlier in it are counted.
            SQLScript.SQL = "SELECT ISNULL(MAX(SNo),0)+1 FROM sfwRecTop WHERE CaseID = @CaseID";
            DBParam.Add("@CaseID", _CaseID);
            DataTable dt_SNo = CtrlDB.ExecQuery(SQLScript, DBParam, ref sqlTran);
            short _SNo = 0;
            if (dt_SNo.Rows.Count > 0)
            {
                // The value is parsed as a short, so an SNo above 32767 makes short.Parse throw
                // OverflowException and nothing is committed.
                _SNo = short.Parse(dt_SNo.Rows[0][0].ToString());
            }
            // An aggregate query without GROUP BY returns one row, so _SNo ends up as MAX+1 rather
            // than its initial 0.
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.SNo, _SNo);
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.FormID, _FormID);
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.FormPK, FormPK);
            _RecTop_Existing.Rows.Add(dr_RecTop);
            //----------------------------------------------------------------
            //Update DB
            //----------------------------------------------------------------
            SysTable.sfwRecMain.Insert(ref dr_RecMain, ref sqlTran);
            // Both rows are written only after the level, numbering and duplicate checks have
            // passed. A later failure, such as a missing department manager, still leaves them
            // uncommitted.
            SysTable.sfwRecTop.Insert(ref dr_RecTop, ref sqlTran);

            //----------------------------------------------------------------
            //確認計畫主持人
            //----------------------------------------------------------------
            switch (FormID)
            {
                // These are the same five form types as the numbering switch, so every form
                // reaching this point runs the manager lookup and replaces dt with its result.
                case SignFlowForm.PROD001:
                case SignFlowForm.PROD002:
                case SignFlowForm.CASH_PROD001:
                case SignFlowForm.SALARY_PROD001:
                case SignFlowForm.TRAVEL_PROD001:
                    {
                        SQLScript.Clear();
                        DBParam.Clear();
                        SQLScript.SQL = "SELECT payCode FROM codDepMgr WHERE dptCode = @dptCode";

                        // The department is the session's default unit number. The payCode rows
                        // returned become the first-level approvers below.
                        DBParam.Add("@dptCode", Sys.BusinessLayer.Info.SysSessions.default_UnitNo);

                        dt = CtrlDB.ExecQuery(SQLScript, DBParam, ref sqlTran);

                        // A unit with no manager stops the start. The exception propagates and the
                        // inserts above are not committed.
                        if (dt.Rows.Count == 0)
                        {
                            throw new Exception("一般計畫之請購案需要主管簽核，但尚未指定部門單位主管。");
                        }  
                    }
                    break;
            }
            //----------------------------------------------------------------
            //動態勾選結果更新 [sfwLevelPassUsersDync] - 一般計畫之請購 / 一般計畫現金
            //----------------------------------------------------------------
            DataTable sfwLevelPassUsersDync_Existing = SysTable.sfwLevelPassUsersDync.GetDataTable(_FormID, _firstLevelID, FormPK, ref sqlTran);

            // Existing dynamic approver rows for this form, first level and FormPK are deleted one
            // by one, so only the approvers chosen in this call remain for the level.
            foreach (DataRow dr in sfwLevelPassUsersDync_Existing.Rows)
            {
                // The copy exists because Delete takes the row by ref, and a foreach iteration
                // variable cannot be passed by ref.
                DataRow sfwLevelPassUsersDync_Existing_dr = dr;

                SysTable.sfwLevelPassUsersDync.Delete(ref sfwLevelPassUsersDync_Existing_dr, ref sqlTran);
            }
            // Clearing the local table makes it an empty container with the right schema, so the
            // insert loop below writes only the rows built here.
            sfwLevelPassUsersDync_Existing.Clear();

            // Here dt holds the payCode rows from codDepMgr, so each manager becomes one approver
            // row; two managers for the unit give two rows.
            foreach (DataRow dr in dt.Rows)
            {
                DataRow sfwLevelPassUsersDync_Existing_dr = dr;

                // The row comes from the approver table, not from dt, so it gets the
                // sfwLevelPassUsersDync schema, while payCode is read from the manager row.
                DataRow _dr = sfwLevelPassUsersDync_Existing.NewRow();

                CtrlDataRow.SetVal(ref _dr, sfwLevelPassUsersDync.FormID, _FormID);
                CtrlDataRow.SetVal(ref _dr, sfwLevelPassUsersDync.LevelID, _firstLevelID);
                CtrlDataRow.SetVal(ref _dr, sfwLevelPassUsersDync.FormPK, FormPK);
                CtrlDataRow.SetVal(ref _dr, sfwLevelPassUsersDync.UserID, CtrlDataRow.GetObject(ref sfwLevelPassUsersDync_Existing_dr, "payCode").ToString());
                // Every new approver starts with DyncFlag "0".
                CtrlDataRow.SetVal(ref _dr, sfwLevelPassUsersDync.DyncFlag, "0");//動態簽核結果紀錄 0:不同意 1:同意 2:尚未核准

                sfwLevelPassUsersDync_Existing.Rows.Add(_dr);
            }

            // Each staged row is inserted through the transaction, one call per row.
            foreach (DataRow dr in sfwLevelPassUsersDync_Existing.Rows)
            {
                DataRow sfwLevelPassUsersDync_Existing_dr = dr;

                SysTable.sfwLevelPassUsersDync.Insert(ref sfwLevelPassUsersDync_Existing_dr, ref sqlTran);
            }

            //----------------------------------------------------------------
        }

        /// <summary>
        /// This variant also takes a subject version and a plan code. It uses them to choose
        /// between the plan's leaders and the department manager as first-level approvers, and it
        /// opens and commits its own transaction like the first pair.
        /// </summary>
        public static void StartApplyFlow(SignFlowForm FormID, string FormPK, string FormNumber, string Descript, Int16 codCodeVer, string plnPlanCodePN)
        {
            using (SqlConnection DBConn = CtrlDB.DefaultSqlConnection)
            {
                DBConn.Open();

                SqlTransaction sqlTran = DBConn.BeginTransaction();

                try
                {
                    // The version and plan code are passed through unchanged to the transactional
                    // overload.
                    StartApplyFlow(FormID, FormPK, FormNumber, Descript, codCodeVer, plnPlanCodePN, ref sqlTran);
                    sqlTran.Commit();
                }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Same steps as the four-argument transactional overload, with two differences: CONFIRM is
        /// not exempt from the first-level lookup, and approvers come from either codPlanDtlPN or
        /// codDepMgr depending on whether the plan is controlled.
        /// </summary>
        public static void StartApplyFlow(SignFlowForm FormID, string FormPK, string FormNumber, string Descript, Int16 codCodeVer, string plnPlanCodePN, ref SqlTransaction sqlTran)
        {
            string _FormID = FormID.ToString();
            SQLScript SQLScript = new SQLScript();
            DBParam DBParam = new DBParam();
            DataTable dt = null;
            //----------------------------------------------------------------
            //取得第一關卡
            //----------------------------------------------------------------

            SQLScript.SQL = "SELECT TOP 1 LevelID";
            // Unlike the other overload, this lookup runs for every FormID, so even CONFIRM must
            // have a configured level before it reaches the numbering switch and fails there.
            SQLScript.SQL = "FROM sfwLevel";
            SQLScript.SQL = "WHERE FormID = @FormID";
            SQLScript.SQL = "ORDER BY LevelID ASC";

            DBParam.Add("@FormID", _FormID);

            dt = CtrlDB.ExecQuery(SQLScript, DBParam, ref sqlTran);

            if (dt.Rows.Count == 0)
            {
                throw new Exception("尚未指定任何流程關卡，請洽系統管理人員。");
            }

            string _firstLevelID = dt.Rows[0]["LevelID"].ToString();
            //----------------------------------------------------------------
            //自動編號
            //----------------------------------------------------------------
            int _CaseID = 0;
            switch (FormID)
            {
                //一般計畫之請購 
                case SignFlowForm.PROD001:
                //一般計畫現金
                case SignFlowForm.CASH_PROD001:
                //重要計畫之請購案
                case SignFlowForm.PROD002:
                //計畫人力申請
                case SignFlowForm.SALARY_PROD001:
                //出差旅運費申請
                case SignFlowForm.TRAVEL_PROD001:
                    // The transaction's connection is copied into a local because the helper takes
                    // it by ref.
                    SqlConnection conn = sqlTran.Connection;
                    _CaseID =
                        ToolsFun.MsDbFun.GetDbTableInc
                        (
                            SysTable.sfwRecTop.TableName,
                            "CaseID",
                            1,
                            false,
                            ref conn, ref sqlTran
                        );

                    break;
                default:
                    throw new Exception("表單類型不正確。");
            }
            //----------------------------------------------------------------
            DateTime _NowDateTime = DateTime.Now;

            //----------------------------------------------------------------
            //Insert [退文表] sfwRecMain
            //----------------------------------------------------------------
            DataTable _RecMain_Existing = SysTable.sfwRecMain.GetDataRow(_FormID, FormPK, ref sqlTran);

            DataRow dr_RecMain = null;
            if (_RecMain_Existing.Rows.Count > 0)
            {
                throw new Exception("流程已經啟動過，請勿重複啟動。");
            }
            // The new row takes the sfwRecMain schema from the table that just proved no flow
            // exists for this form.
            dr_RecMain = _RecMain_Existing.NewRow();
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.FormID, _FormID);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.FormPK, FormPK);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.LevelID, _firstLevelID);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.UserID, SysSessions.default_UserSysNo);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.UserName, SysSessions.default_UserName);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.FormNumber, FormNumber);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.Descript, Descript);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.sfwSuperTime, _NowDateTime);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.sfwSuperID, SysSessions.login_UserSysNo);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.sfwSuperName, SysSessions.login_UserName);
            _RecMain_Existing.Rows.Add(dr_RecMain);

            //----------------------------------------------------------------
            //Insert [後端文] sfwRecTop
            //----------------------------------------------------------------
            DataTable _RecTop_Existing = SysTable.sfwRecTop.EmptyTable;
            DataRow dr_RecTop = _RecTop_Existing.NewRow();
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.CaseID, _CaseID);

            SQLScript.Clear();
            DBParam.Clear();
            // The next SNo within the case; with no earlier rows it is 1.
            SQLScript.SQL = "SELECT ISNULL(MAX(SNo),0)+1 FROM sfwRecTop WHERE CaseID = @CaseID";
            DBParam.Add("@CaseID", _CaseID);
            DataTable dt_SNo = CtrlDB.ExecQuery(SQLScript, DBParam, ref sqlTran);
            short _SNo = 0;
            if (dt_SNo.Rows.Count > 0)
            {
                _SNo = short.Parse(dt_SNo.Rows[0][0].ToString());
            }
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.SNo, _SNo);
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.FormID, _FormID);
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.FormPK, FormPK);
            _RecTop_Existing.Rows.Add(dr_RecTop);
            //----------------------------------------------------------------
            //Update DB
            //----------------------------------------------------------------
            SysTable.sfwRecMain.Insert(ref dr_RecMain, ref sqlTran);
            // Inserted before the approver checks, but still in the uncommitted transaction, so a
            // missing plan leader or manager leaves nothing behind.
            SysTable.sfwRecTop.Insert(ref dr_RecTop, ref sqlTran);

            //----------------------------------------------------------------
            //確認執行長
            //----------------------------------------------------------------
            switch (FormID)
            {
                case SignFlowForm.PROD001:
                case SignFlowForm.PROD002:
                case SignFlowForm.CASH_PROD001:
                case SignFlowForm.SALARY_PROD001:
                case SignFlowForm.TRAVEL_PROD001:
                    {
                        SQLScript.Clear();
                        DBParam.Clear();
                        // Checks whether the plan, identified by codCodeVer and plnPlanCode, is
                        // listed in codControlPlanPN; any row makes it a controlled plan.
                        SQLScript.SQL = "SELECT * FROM codControlPlanPN";
                        SQLScript.SQL = "WHERE codCodeVer = @codCodeVer AND plnPlanCode = @plnPlanCode";
                        DBParam.Add("@codCodeVer", codCodeVer);
                        DBParam.Add("@plnPlanCode", plnPlanCodePN);
                        try
                        {
                            dt = CtrlDB.ExecQuery(SQLScript, DBParam, ref sqlTran);
                        }
                        catch (Exception ex)
                        {
                            // Query failures are rethrown with a "SignFlow Runtime Error:" prefix,
                            // and only the original message text is kept.
                            throw new Exception("SignFlow Runtime Error:" + ex.Message);
                        }


                        // The script and parameters are reset before either branch builds its own
                        // query, so @codCodeVer and @plnPlanCode can be added again.
                        SQLScript.Clear();
                        DBParam.Clear();
                        // For a controlled plan, the approvers are employees in basPayName with
                        // payKind '1' whose payCode appears as plnPrjPMCode for the same version
                        // and plan. Otherwise the manager of the session's default unit is used,
                        // as in the other overload.
                        if (dt.Rows.Count > 0)
                        {
                            //傳送給計劃主持人
                            SQLScript.SQL = "SELECT payCode FROM basPayName";
                            SQLScript.SQL = "WHERE payKind = '1'--員工";
                            SQLScript.SQL = "AND payCode IN (";
                            SQLScript.SQL = "Select plnPrjPMCode From codPlanDtlPN Where codCodeVer=@codCodeVer and plnPlanCode=@plnPlanCode";
                            SQLScript.SQL = ")";
                            DBParam.Add("@codCodeVer", codCodeVer);
                            DBParam.Add("@plnPlanCode", plnPlanCodePN);
                            try
                            {
                                dt = CtrlDB.ExecQuery(SQLScript, DBParam, ref sqlTran);
                            }
                            catch (Exception ex)
                            {
                                throw new Exception("SignFlow Runtime Error:" + ex.Message);
                            }

                            // A controlled plan with no matching employee stops the start, and the
                            // message names the version and plan code.
                            if (dt.Rows.Count == 0)
                            {
                                throw new Exception(string.Format("科目版本別:{0} 計畫代碼:{1} 為列管計畫，但尚未指定計畫主持人。", codCodeVer, plnPlanCodePN));
                            }
                        }
                        else
                        {
                            //傳送給部門主管
                            SQLScript.SQL = "SELECT payCode FROM codDepMgr WHERE dptCode = @dptCode";

                            // This is the department-manager fallback for plans not listed in
                            // codControlPlanPN.
                            DBParam.Add("@dptCode", Sys.BusinessLayer.Info.SysSessions.default_UnitNo);

                            dt = CtrlDB.ExecQuery(SQLScript, DBParam, ref sqlTran);

                            if (dt.Rows.Count == 0)
                            {
                                throw new Exception("一般計畫之請購案需要主管簽核，但尚未指定部門單位主管。");
                            }
                        }

                    }
                    break;
            }
            //-------------------------------------------------------------------
            //動態勾選結果更新 [sfwLevelPassUsersDync] - 一般計畫之請購 / 一般計畫現金
            //-------------------------------------------------------------------
            DataTable sfwLevelPassUsersDync_Existing = SysTable.sfwLevelPassUsersDync.GetDataTable(_FormID, _firstLevelID, FormPK, ref sqlTran);

            // Existing approver rows for this form, level and FormPK are deleted first, through
            // by-ref copies of the loop rows.
            foreach (DataRow dr in sfwLevelPassUsersDync_Existing.Rows)
            {
                DataRow sfwLevelPassUsersDync_Existing_dr = dr;

                SysTable.sfwLevelPassUsersDync.Delete(ref sfwLevelPassUsersDync_Existing_dr, ref sqlTran);
            }

            // Re-reading after the deletes yields a table with the sfwLevelPassUsersDync schema to
            // hold the new rows, and the insert loop below walks every row of this table.
            DataTable dt_sfwLevelPassUsersDync_Existing = SysTable.sfwLevelPassUsersDync.GetDataTable(_FormID, _firstLevelID, FormPK, ref sqlTran);

            // Here dt holds the payCode rows from whichever approver branch ran, and each becomes
            // one approver row with DyncFlag "0".
            foreach (DataRow dr in dt.Rows)
            {
                DataRow sfwLevelPassUsersDync_Existing_dr = dr;

                DataRow _dr = dt_sfwLevelPassUsersDync_Existing.NewRow();

                CtrlDataRow.SetVal(ref _dr, sfwLevelPassUsersDync.FormID, _FormID);
                CtrlDataRow.SetVal(ref _dr, sfwLevelPassUsersDync.LevelID, _firstLevelID);
                CtrlDataRow.SetVal(ref _dr, sfwLevelPassUsersDync.FormPK, FormPK);
                // The payCode object is stored as read, without converting it to text.
                CtrlDataRow.SetVal(ref _dr, sfwLevelPassUsersDync.UserID, CtrlDataRow.GetObject(ref sfwLevelPassUsersDync_Existing_dr, "payCode"));
                CtrlDataRow.SetVal(ref _dr, sfwLevelPassUsersDync.DyncFlag, "0");//動態簽核結果紀錄 0:不同意 1:同意 2:尚未核准

                dt_sfwLevelPassUsersDync_Existing.Rows.Add(_dr);
            }

            foreach (DataRow dr in dt_sfwLevelPassUsersDync_Existing.Rows)
            {
                DataRow sfwLevelPassUsersDync_Existing_dr = dr;

                // Each row goes in through the transaction, so the approvers commit along with the
                // sfwRecMain and sfwRecTop rows.
                SysTable.sfwLevelPassUsersDync.Insert(ref sfwLevelPassUsersDync_Existing_dr, ref sqlTran);
            }
        }
        /// <summary>
        /// 簽核流程啟動後通知第一關關卡簽核者
        /// </summary>
        /// <param name="FormID">表單類型</param>
        /// <param name="FormPK">表單資料編號</param>
        public static void NotifyFirstLevelAfterApplyFlowStarted(SignFlowForm FormID, string FormPK)
        {
            // This runs without a transaction, so it finds the sfwRecMain row only after the
            // starting transaction has committed; call it after StartApplyFlow returns.
            string _FormID = FormID.ToString();
            SQLScript SQLScript = new SQLScript();
            SQLScript.SQL = "SELECT";
            SQLScript.SQL = "FormID";
            SQLScript.SQL = ",FormPK";
            SQLScript.SQL = "FROM sfwRecMain";
            // ISNULL treats a missing flag as '0', so rows with NULL flags are selected as well,
            // while a value other than '0' in either column suppresses the notice.
            SQLScript.SQL = "WHERE ISNULL(MailToFirstLevelFlag,'0') = '0'";//跳單簽核時，在關卡簽核等於跳關信請求者及信件站長，故動態跳單簽核時此欄位為1時，在啟動流程時就不會有簽核過程信件，需倚賴動態跳單簽核程式來發動此一函式
            SQLScript.SQL = "AND ISNULL(FinishFlag,'0') = '0'";//flag信件是否正被寄出了信，如果沒有，則寫入。
            SQLScript.SQL = "AND FormID = @FormID";
            SQLScript.SQL = "AND FormPK = @FormPK";
            DBParam DBParam = new DBParam();
            DBParam.Add("@FormID", _FormID);
            DBParam.Add("@FormPK", FormPK);
            DataTable dt_RecMain = CtrlDB.ExecQuery(SQLScript, DBParam);

            // With no pending record there is nothing to notify, and the method returns without
            // touching the page context.
            if (dt_RecMain.Rows.Count == 0)
            {
                return;
            }

            //----------------------------------------------------------------
            string PhysicalPath = CtrlPage.Request.PhysicalPath;
            // The notification page's virtual path is mapped to a physical path and, below, made
            // relative to the current request's physical path before it is executed.
            string RecMainUpdatePath =
                CtrlPage.Current.Server.MapPath("~/UI.SignFlow.Web/MailNotify/ToFirst/Default.aspx");
            //----------------------------------------------------------------
            foreach (DataRow dr in dt_RecMain.Rows)
            {
                // The page receives the form type as FID and the form key as PK. The query
                // filtered on exactly these values, so the method's own arguments are passed
                // rather than the row's columns.
                WebParam WebParam = new WebParam();
                WebParam.Add("FID", _FormID);
                WebParam.Add("PK", FormPK);
                // Server.Execute runs the page inside the current request, so this method needs an
                // active HTTP context, and an exception thrown by the page surfaces here.
                CtrlPage.Current.Server.Execute
                (
                    SysModule.GetRelativePath(PhysicalPath, RecMainUpdatePath) + "?" + WebParam.ToString()
                );
            }
        }

        /// <summary>
        /// 查詢表單是否已啟動簽核流程
        /// </summary>
        /// <param name="FormID">表單類型</param>
        /// <param name="FormPK">表單資料編號</param>
        private static bool _IsInSignFlow(SignFlowForm FormID, string FormPK, ref SqlTransaction _sqlTran)
        {
            // The CASE yields BIT 1 when at least one sfwRecMain row exists for FormID and FormPK
            // and BIT 0 otherwise, so the result maps straight to true or false.
            string SQL =
                "SELECT (CASE WHEN (SELECT COUNT(*) FROM sfwRecMain WHERE FormID = @FormID AND FormPK = @FormPK) > 0 THEN CONVERT(BIT,1) ELSE CONVERT(BIT,0) END)";

            DBParam DBParam = new DBParam();
            DBParam.Add("@FormID", FormID.ToString());
            DBParam.Add("@FormPK", FormPK);

            // A null transaction selects the plain query. Otherwise the check runs inside the
            // caller's transaction and sees that transaction's own uncommitted inserts.
            if (_sqlTran == null)
                return CtrlDB.GetVal<bool>(SQL, DBParam);
            else
                return CtrlDB.GetVal<bool>(SQL, DBParam, ref _sqlTran);
        }

        public static bool IsInSignFlow(SignFlowForm FormID, string FormPK, ref SqlTransaction _sqlTran)
        {
            return _IsInSignFlow(FormID, FormPK,ref _sqlTran);
        }

        public static bool IsInSignFlow(SignFlowForm FormID, string FormPK)
        {
            // A null transaction routes the check through the non-transactional query.
            SqlTransaction _sqlTran = null;
            return _IsInSignFlow(FormID, FormPK, ref _sqlTran);
        }

        public static void StartPaymentFlow(string FormPK,string FormNumber,string Descript)
        {
            using (SqlConnection DBConn = CtrlDB.DefaultSqlConnection)
            {
                DBConn.Open();

                SqlTransaction sqlTran = DBConn.BeginTransaction();

                try
                {
                    // The payment start shares this transaction with its lookup and inserts, and
                    // commits only if it returns normally.
                    StartPaymentFlow(FormPK, FormNumber, Descript, ref sqlTran);
                    sqlTran.Commit();
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public static void StartPaymentFlow(string FormPK,
            string FormNumber,
            string Descript,
            ref SqlTransaction sqlTran)
        {
            // Payment flows always use the PAYMENT form type.
            string _FormID = SignFlowForm.PAYMENT.ToString();

            // The case number comes from the current request's CID value instead of being drawn
            // new, so the payment joins an existing case. A missing CID makes int.Parse throw
            // ArgumentNullException, and a non-numeric one FormatException.
            int _CaseID = int.Parse(CtrlPage.Request["CID"]);

            SQLScript SQLScript = new SQLScript();
            DBParam DBParam = new DBParam();
            DataTable dt = null;
            //----------------------------------------------------------------
            //取得第一關卡
            //----------------------------------------------------------------
            SQLScript.SQL = "SELECT TOP 1 LevelID";
            SQLScript.SQL = "FROM sfwLevel";
            SQLScript.SQL = "WHERE FormID = @FormID";
            SQLScript.SQL = "ORDER BY LevelID ASC";

            DBParam.Add("@FormID", _FormID);

            // The lowest LevelID configured for PAYMENT becomes the flow's starting level.
            dt = CtrlDB.ExecQuery(SQLScript, DBParam, ref sqlTran);

            if (dt.Rows.Count == 0)
            {
                throw new Exception("尚未指定任何流程關卡，請洽系統管理人員。");
            }

            string _firstLevelID = dt.Rows[0]["LevelID"].ToString();
            //----------------------------------------------------------------
            //Insert [退文表] sfwRecMain
            //----------------------------------------------------------------
            DataTable _RecMain_Existing = SysTable.sfwRecMain.GetDataRow(_FormID, FormPK, ref sqlTran);

            DataRow dr_RecMain = null;
            // Any existing sfwRecMain row for this payment key means the flow has already started.
            if (_RecMain_Existing.Rows.Count > 0)
            {
                throw new Exception("流程已經啟動過，請勿重複啟動。");
            }
            dr_RecMain = _RecMain_Existing.NewRow();
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.FormID, _FormID);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.FormPK, FormPK);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.LevelID, _firstLevelID);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.UserID, SysSessions.default_UserSysNo);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.UserName, SysSessions.default_UserName);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.FormNumber, FormNumber);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.Descript, Descript);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.sfwSuperTime, DateTime.Now);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.sfwSuperID, SysSessions.login_UserSysNo);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.sfwSuperName, SysSessions.login_UserName);
            _RecMain_Existing.Rows.Add(dr_RecMain);

            //----------------------------------------------------------------
            //Insert [後端文] sfwRecTop
            //----------------------------------------------------------------
            DataTable _RecTop_Existing = SysTable.sfwRecTop.EmptyTable;
            DataRow dr_RecTop = _RecTop_Existing.NewRow();
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.CaseID, _CaseID);
            SQLScript.Clear();
            DBParam.Clear();
            // Because the payment joins an existing case, its SNo follows the case's earlier
            // entries; if the case already has SNo 1 and 2, the payment row gets 3.
            SQLScript.SQL = "SELECT ISNULL(MAX(SNo),0) + 1 FROM sfwRecTop WHERE CaseID = @CaseID";
            DBParam.Add("@CaseID", _CaseID);
            DataTable dt_SNo = CtrlDB.ExecQuery(SQLScript, DBParam, ref sqlTran);
            short _SNo = 0;
            if (dt_SNo.Rows.Count > 0)
            {
                _SNo = short.Parse(dt_SNo.Rows[0][0].ToString());
            }
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.SNo, _SNo);
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.FormID, _FormID);
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.FormPK, FormPK);
            _RecTop_Existing.Rows.Add(dr_RecTop);

            //----------------------------------------------------------------
            //Update DB
            //----------------------------------------------------------------
            SysTable.sfwRecMain.Insert(ref dr_RecMain, ref sqlTran);
            // Unlike StartApplyFlow, this writes only the sfwRecMain and sfwRecTop rows and no
            // approver rows.
            SysTable.sfwRecTop.Insert(ref dr_RecTop, ref sqlTran);
        }

        /// <summary>
        /// 簽核流程啟動後通知第一關關卡簽核者
        /// </summary>
        /// <param name="FormPK">表單資料編號</param>
        public static void NotifyFirstLevelAfterPaymentFlowStarted(string FormPK)
        {
            // Same lookup and page call as NotifyFirstLevelAfterApplyFlowStarted, but the form
            // type is fixed to PAYMENT.
            string _FormID = SignFlowForm.PAYMENT.ToString();
            SQLScript SQLScript = new SQLScript();
            SQLScript.SQL = "SELECT";
            SQLScript.SQL = "FormID";
            SQLScript.SQL = ",FormPK";
            SQLScript.SQL = "FROM sfwRecMain";
            SQLScript.SQL = "WHERE ISNULL(MailToFirstLevelFlag,'0') = '0'";//跳單簽核時，在關卡簽核等於跳關信請求者及信件站長，故動態跳單簽核時此欄位為1時，在啟動流程時就不會有簽核過程信件，需倚賴動態跳單簽核程式來發動此一函式
            SQLScript.SQL = "AND ISNULL(FinishFlag,'0') = '0'";//flag信件是否正被寄出了信，如果沒有，則寫入。
            SQLScript.SQL = "AND FormID = @FormID";
            SQLScript.SQL = "AND FormPK = @FormPK";
            DBParam DBParam = new DBParam();
            DBParam.Add("@FormID", _FormID);
            DBParam.Add("@FormPK", FormPK);
            // This runs outside any transaction, so call it after the payment start has committed.
            DataTable dt_RecMain = CtrlDB.ExecQuery(SQLScript, DBParam);

            if (dt_RecMain.Rows.Count == 0)
            {
                return;
            }

            //----------------------------------------------------------------
            string PhysicalPath = CtrlPage.Request.PhysicalPath;
            string RecMainUpdatePath =
                CtrlPage.Current.Server.MapPath("~/UI.SignFlow.Web/MailNotify/ToFirst/Default.aspx");
            //----------------------------------------------------------------
            foreach (DataRow dr in dt_RecMain.Rows)
            {
                WebParam WebParam = new WebParam();
                WebParam.Add("FID", _FormID);
                WebParam.Add("PK", FormPK);
                CtrlPage.Current.Server.Execute
                (
                    SysModule.GetRelativePath(PhysicalPath, RecMainUpdatePath) + "?" + WebParam.ToString()
                );
            }
        }

        /// <summary>
        /// 刪除付款流程
        /// </summary>
        public static void DeletePaymentFlow(string FormID,string FormPK,ref SqlTransaction sqlTran)
        {
            try
            {
                SQLScript SQLscript = new SQLScript();
                // One batch deletes the form's sfwRecTop rows and then its sfwRecMain row inside
                // the caller's transaction. FormID is used as given, so this is not limited to
                // PAYMENT.
                SQLscript.SQL = "Delete sfwRecTop WHERE FormID = @FormID AND FormPK = @FormPK ; Delete sfwRecMain Where  FormID = @FormID AND FormPK = @FormPK";
                DBParam DBParam = new DBParam();
                DBParam.Add("@FormID",FormID);
                DBParam.Add("@FormPK",FormPK);
                // ExecQuery only runs the delete batch, and its result is not read.
                CtrlDB.ExecQuery(SQLscript, DBParam,ref sqlTran);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static void StartExpenseFlow(string FormPK,string FormNumber,string Descript)
        {
            using (SqlConnection DBConn = CtrlDB.DefaultSqlConnection)
            {
                DBConn.Open();

                SqlTransaction sqlTran = DBConn.BeginTransaction();

                try
                {
                    // The expense start, with its confirmable, history and payable changes,
                    // commits as one unit here.
                    StartExpenseFlow(FormPK, FormNumber, Descript, ref sqlTran);
                    sqlTran.Commit();
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public static void StartExpenseFlow(string FormPK,
            string FormNumber,
            string Descript,
            ref SqlTransaction sqlTran)
        {
            // The new flow is recorded under PRE_EXPENSE. The source form's own type and key come
            // from the request.
            string _FormID = SignFlowForm.PRE_EXPENSE.ToString();

            // The case number and the source form's type and key all come from the request's CID,
            // FID and PK values, and a missing or empty value stops the method before any query
            // runs.
            if(string.IsNullOrEmpty(CtrlPage.Request["CID"]) || string.IsNullOrEmpty(CtrlPage.Request["FID"]) || string.IsNullOrEmpty(CtrlPage.Request["PK"]))
            {
                throw new Exception("遺失必要資訊，請洽系統管理人員。");
            }

            // CID has passed the empty check but must still be an integer, or int.Parse throws
            // FormatException.
            int _CaseID = int.Parse(CtrlPage.Request["CID"]);
            string _FormID_Expense = CtrlPage.Request["FID"];
            string _FormPK_Expense = CtrlPage.Request["PK"];

            SQLScript SQLScript = new SQLScript();
            DBParam DBParam = new DBParam();
            DataTable dt = null;
            //----------------------------------------------------------------
            //取得第一關卡
            //----------------------------------------------------------------
            SQLScript.SQL = "SELECT TOP 1 LevelID";
            SQLScript.SQL = "FROM sfwLevel";
            SQLScript.SQL = "WHERE FormID = @FormID";
            SQLScript.SQL = "ORDER BY LevelID ASC";

            DBParam.Add("@FormID", _FormID);

            // The lowest LevelID configured for PRE_EXPENSE is the starting level.
            dt = CtrlDB.ExecQuery(SQLScript, DBParam, ref sqlTran);

            if (dt.Rows.Count == 0)
            {
                throw new Exception("尚未指定任何流程關卡，請洽系統管理人員。");
            }

            string _firstLevelID = dt.Rows[0]["LevelID"].ToString();
            //----------------------------------------------------------------
            //Insert [退文表] sfwRecMain
            //----------------------------------------------------------------
            DataTable _RecMain_Existing = SysTable.sfwRecMain.GetDataRow(_FormID, FormPK, ref sqlTran);

            DataRow dr_RecMain = null;
            // A second start for the same PRE_EXPENSE key is refused here.
            if (_RecMain_Existing.Rows.Count > 0)
            {
                throw new Exception("流程已經啟動過，請勿重複啟動。");
            }
            dr_RecMain = _RecMain_Existing.NewRow();
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.FormID, _FormID);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.FormPK, FormPK);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.LevelID, _firstLevelID);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.UserID, SysSessions.default_UserSysNo);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.UserName, SysSessions.default_UserName);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.FormNumber, FormNumber);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.Descript, Descript);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.sfwSuperTime, DateTime.Now);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.sfwSuperID, SysSessions.login_UserSysNo);
            CtrlDataRow.SetVal(ref dr_RecMain, sfwRecMain.sfwSuperName, SysSessions.login_UserName);
            _RecMain_Existing.Rows.Add(dr_RecMain);

            //----------------------------------------------------------------
            //Insert [後端文] sfwRecTop
            //----------------------------------------------------------------
            DataTable _RecTop_Existing = SysTable.sfwRecTop.EmptyTable;
            DataRow dr_RecTop = _RecTop_Existing.NewRow();
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.CaseID, _CaseID);
            SQLScript.Clear();
            DBParam.Clear();
            SQLScript.SQL = "SELECT ISNULL(MAX(SNo),0)+1 FROM sfwRecTop WHERE CaseID = @CaseID";
            DBParam.Add("@CaseID", _CaseID);
            // The next SNo within the case taken from CID, counting rows already in the
            // transaction.
            DataTable dt_SNo = CtrlDB.ExecQuery(SQLScript, DBParam, ref sqlTran);
            short _SNo = 0;
            if (dt_SNo.Rows.Count > 0)
            {
                _SNo = short.Parse(dt_SNo.Rows[0][0].ToString());
            }
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.SNo, _SNo);
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.FormID, _FormID);
            CtrlDataRow.SetVal(ref dr_RecTop, sfwRecTop.FormPK, FormPK);
            _RecTop_Existing.Rows.Add(dr_RecTop);

            //----------------------------------------------------------------
            //Select [代辦文] sfwConfirmable                    
            //----------------------------------------------------------------
            DataTable dt_confirmable =
                SysTable.sfwConfirmable.GetDataRow
                (
                    _CaseID,
                    _FormID_Expense,
                    _FormPK_Expense
                );
            // The sfwConfirmable lookup for the case and source form runs without the transaction
            // and must return a row, or Rows[0] throws. That row is deleted further down as the
            // expense flow takes it over.
            DataRow _confirmable_dr = dt_confirmable.Rows[0];

            //----------------------------------------------------------------
            //Insert [代辦歷史檔] sfwConfirmableBak
            //----------------------------------------------------------------
            DataTable _confirmableBak_Existing = SysTable.sfwConfirmableBak.EmptyTable;
            // The history row records the step from the new PRE_EXPENSE form back to the source
            // form, in FormID_To and FormPK_To, with values copied from the sfwRecMain row built
            // above.
            DataRow _confirmableBak_dr = _confirmableBak_Existing.NewRow();	
            CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwConfirmableBak.CaseID, _CaseID);
            CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwConfirmableBak.FormID, _FormID);
            CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwConfirmableBak.FormPK, FormPK);
            //---------------
            CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwConfirmableBak.FormID_To, _FormID_Expense);
            CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwConfirmableBak.FormPK_To, _FormPK_Expense);
            //---------------
            CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.UserID, CtrlDataRow.GetObject(ref dr_RecMain, sfwRecMain.UserID));
            CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.UserName, CtrlDataRow.GetObject(ref dr_RecMain, sfwRecMain.UserName));
            CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.FormNumber, CtrlDataRow.GetObject(ref dr_RecMain, sfwRecMain.FormNumber));
            CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.Descript, CtrlDataRow.GetObject(ref dr_RecMain, sfwRecMain.Descript));
            CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.SendDate, CtrlDataRow.GetObject(ref dr_RecMain, sfwRecMain.SendDate));
            CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.sfwSuperTime, DateTime.Now);
            CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.sfwSuperID, Sys.BusinessLayer.Info.SysSessions.login_UserSysNo);
            CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.sfwSuperName, Sys.BusinessLayer.Info.SysSessions.login_UserName);
            _confirmableBak_Existing.Rows.Add(_confirmableBak_dr);

            //----------------------------------------------------------------
            //Update DB
            //----------------------------------------------------------------
            SysTable.sfwRecMain.Insert(ref dr_RecMain, ref sqlTran);
            // The new flow rows are inserted before the confirmable row is deleted and the history
            // row is written, all in one transaction.
            SysTable.sfwRecTop.Insert(ref dr_RecTop, ref sqlTran);

            // Deleting the consumed sfwConfirmable row and inserting its history row together
            // keeps the two tables consistent once committed.
            SysTable.sfwConfirmable.Delete(ref _confirmable_dr, ref sqlTran);
            SysTable.sfwConfirmableBak.Insert(ref _confirmableBak_dr, ref sqlTran);


            //----------------------------------------------------------------
            //付款單的傳遞
            //----------------------------------------------------------------
            _FormID = SignFlowForm.CONFIRM.ToString();

            //----------------------------------------------------------------
            //Select [代辦文] sfwConfirmable
            //----------------------------------------------------------------
            dt_confirmable = 
                SysTable.sfwConfirmable.GetDataRow
                (
                    _CaseID,
                    _FormID_Expense,
                    _FormPK_Expense,ref sqlTran
                );
            
            //----------------------------------------------------------------
            //Select [待付單] sfwPayable
            //----------------------------------------------------------------
            DataTable dt_Payable = SysTable.sfwPayable.GetDataRow
                (
                _CaseID,
                _FormID_Expense,
                _FormPK_Expense,ref sqlTran
                );

            //從未產生付款單。建立付款單
            if (dt_Payable.Rows.Count == 0)
            {
                // From here on, _FormID holds CONFIRM. When the case and source form have no
                // sfwPayable row yet, a payable is created, and the source form must already have
                // a sfwRecMain row, or Rows[0] throws.
                _RecMain_Existing = SysTable.sfwRecMain.GetDataRow(_FormID_Expense, _FormPK_Expense, ref sqlTran);
                DataRow recMain_dr = _RecMain_Existing.Rows[0];

                _RecTop_Existing = SysTable.sfwRecTop.EmptyTable;
                DataRow recTop_dr = _RecTop_Existing.NewRow();

                CtrlDataRow.SetVal(ref recTop_dr, sfwRecTop.CaseID, _CaseID);
            
                SQLScript.Clear();
                DBParam.Clear();
                // This runs after the PRE_EXPENSE sfwRecTop insert in the same transaction, so
                // that row is counted; a case holding SNo 1 and 2 gives PRE_EXPENSE 3 and this
                // CONFIRM row 4.
                SQLScript.SQL = "SELECT ISNULL(MAX(SNo),0)+1 FROM sfwRecTop WHERE CaseID = @CaseID";
                DBParam.Add("@CaseID", _CaseID);
                dt_SNo = CtrlDB.ExecQuery(SQLScript, DBParam, ref sqlTran);
                _SNo = 0;
                if (dt_SNo.Rows.Count > 0)
                {
                    _SNo = short.Parse(dt_SNo.Rows[0][0].ToString());
                }

                CtrlDataRow.SetVal(ref recTop_dr, sfwRecTop.SNo, _SNo);
                CtrlDataRow.SetVal(ref recTop_dr, sfwRecTop.FormID, _FormID);
                // This sfwRecTop row is keyed by CONFIRM and the source form's key, not by the new
                // expense form's key.
                CtrlDataRow.SetVal(ref recTop_dr, sfwRecTop.FormPK, _FormPK_Expense);
                _RecTop_Existing.Rows.Add(recTop_dr);

                //----------------------------------------------------------------
                //Insert [待付款檔] sfwPayable
                //----------------------------------------------------------------
                _confirmableBak_Existing = SysTable.sfwConfirmableBak.EmptyTable;
                // A second history row, from CONFIRM on the source form to that same form, copied
                // from the source form's sfwRecMain row.
                _confirmableBak_dr = _confirmableBak_Existing.NewRow();			
                CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwConfirmableBak.CaseID, _CaseID);
                CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwConfirmableBak.FormID, _FormID);
                CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwConfirmableBak.FormPK, _FormPK_Expense);
                CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwConfirmableBak.FormID_To, _FormID_Expense);
                CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwConfirmableBak.FormPK_To, _FormPK_Expense);
                CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.UserID, CtrlDataRow.GetObject(ref recMain_dr, sfwRecMain.UserID));
                CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.UserName, CtrlDataRow.GetObject(ref recMain_dr, sfwRecMain.UserName));
                CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.FormNumber, CtrlDataRow.GetObject(ref recMain_dr, sfwRecMain.FormNumber));
                CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.Descript, CtrlDataRow.GetObject(ref recMain_dr, sfwRecMain.Descript));
                CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.SendDate, CtrlDataRow.GetObject(ref recMain_dr, sfwRecMain.SendDate));
                CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.sfwSuperTime, DateTime.Now);
                CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.sfwSuperID, Sys.BusinessLayer.Info.SysSessions.login_UserSysNo);
                CtrlDataRow.SetVal(ref _confirmableBak_dr, sfwPayable.sfwSuperName, Sys.BusinessLayer.Info.SysSessions.login_UserName);
                _confirmableBak_Existing.Rows.Add(_confirmableBak_dr);

                //----------------------------------------------------------------
                DataRow dr_Payable = dt_Payable.NewRow();
                CtrlDataRow.SetVal(ref dr_Payable, sfwPayable.CaseID, _CaseID);
                CtrlDataRow.SetVal(ref dr_Payable, sfwPayable.FormID, _FormID_Expense);
                CtrlDataRow.SetVal(ref dr_Payable, sfwPayable.FormPK, _FormPK_Expense);
                CtrlDataRow.SetVal(ref dr_Payable, sfwPayable.UserID, CtrlDataRow.GetObject(ref recMain_dr, sfwRecMain.UserID));
                CtrlDataRow.SetVal(ref dr_Payable, sfwPayable.UserName, CtrlDataRow.GetObject(ref recMain_dr, sfwRecMain.UserName));
                CtrlDataRow.SetVal(ref dr_Payable, sfwPayable.FormNumber, CtrlDataRow.GetObject(ref recMain_dr, sfwRecMain.FormNumber));
                CtrlDataRow.SetVal(ref dr_Payable, sfwPayable.Descript, CtrlDataRow.GetObject(ref recMain_dr, sfwRecMain.Descript));
                CtrlDataRow.SetVal(ref dr_Payable, sfwPayable.SendDate, CtrlDataRow.GetObject(ref recMain_dr, sfwRecMain.SendDate));
                CtrlDataRow.SetVal(ref dr_Payable, sfwPayable.sfwSuperTime, DateTime.Now);
                CtrlDataRow.SetVal(ref dr_Payable, sfwPayable.sfwSuperID, Sys.BusinessLayer.Info.SysSessions.login_UserSysNo);
                CtrlDataRow.SetVal(ref dr_Payable, sfwPayable.sfwSuperName, Sys.BusinessLayer.Info.SysSessions.login_UserName);
                dt_Payable.Rows.Add(dr_Payable);

                //----------------------------------------------------------------
                //Update DB
                //----------------------------------------------------------------
                try
                {
                    // Row 0 is the payable just added, since the table was empty when it was read.
                    DataRow _dr_Payable = dt_Payable.Rows[0];
                    SysTable.sfwPayable.Insert(ref _dr_Payable, ref sqlTran);

                    DataRow _recTop_dr = _RecTop_Existing.Rows[0];
                    SysTable.sfwRecTop.Insert(ref _recTop_dr, ref sqlTran);

                    DataRow _confirmableBak_Existing_dr = _confirmableBak_Existing.Rows[0];
                    SysTable.sfwConfirmableBak.Insert(ref _confirmableBak_Existing_dr, ref sqlTran);

                    // dt_confirmable was re-read inside the transaction after the earlier delete,
                    // so it holds only rows still pending; the first of them, if any, is removed
                    // as well.
                    if (dt_confirmable.Rows.Count > 0)
                    {
                        DataRow _confirmable_dr_ = dt_confirmable.Rows[0];
                        SysTable.sfwConfirmable.Delete(ref _confirmable_dr_, ref sqlTran);
                    }
                }
                catch
                {
                    // The rethrow leaves the outcome to the owner of the transaction, which
                    // commits only when no exception arrives.
                    throw;
                }
            }
        }

        /// <summary>
        /// 簽核流程啟動後通知第一關關卡簽核者
        /// </summary>
        /// <param name="FormPK">表單資料編號</param>
        public static void NotifyFirstLevelAfterExpenseFlowStarted(string FormPK)
        {
            // Same lookup and page call as the other Notify methods, but the form type is fixed to
            // PRE_EXPENSE.
            string _FormID = SignFlowForm.PRE_EXPENSE.ToString();
            SQLScript SQLScript = new SQLScript();
            SQLScript.SQL = "SELECT";
            SQLScript.SQL = "FormID";
            SQLScript.SQL = ",FormPK";
            SQLScript.SQL = "FROM sfwRecMain";
            SQLScript.SQL = "WHERE ISNULL(MailToFirstLevelFlag,'0') = '0'";//跳單簽核時，在關卡簽核等於跳關信請求者及信件站長，故動態跳單簽核時此欄位為1時，在啟動流程時就不會有簽核過程信件，需倚賴動態跳單簽核程式來發動此一函式
            SQLScript.SQL = "AND ISNULL(FinishFlag,'0') = '0'";//flag信件是否正被寄出了信，如果沒有，則寫入。
            SQLScript.SQL = "AND FormID = @FormID";
            SQLScript.SQL = "AND FormPK = @FormPK";
            DBParam DBParam = new DBParam();
            DBParam.Add("@FormID", _FormID);
            DBParam.Add("@FormPK", FormPK);
            // This is a non-transactional query, so it sees the expense flow only after
            // StartExpenseFlow has committed.
            DataTable dt_RecMain = CtrlDB.ExecQuery(SQLScript, DBParam);

            if (dt_RecMain.Rows.Count == 0)
            {
                return;
            }

            //----------------------------------------------------------------
            string PhysicalPath = CtrlPage.Request.PhysicalPath;
            string RecMainUpdatePath =
                CtrlPage.Current.Server.MapPath("~/UI.SignFlow.Web/MailNotify/ToFirst/Default.aspx");
            //----------------------------------------------------------------
            foreach (DataRow dr in dt_RecMain.Rows)
            {
                WebParam WebParam = new WebParam();
                WebParam.Add("FID", _FormID);
                WebParam.Add("PK", FormPK);
                // The page runs within the current request, so notification errors surface to the
                // caller of this method.
                CtrlPage.Current.Server.Execute
                (
                    SysModule.GetRelativePath(PhysicalPath, RecMainUpdatePath) + "?" + WebParam.ToString()
                );
            }
        }
    }
}
