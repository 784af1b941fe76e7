/*
 * Defines the exact column-name strings of the sign-flow tables, one class of constants per table.
 * TableModel builds its key lists from these constants, and the same strings become SQL column
 * names and, with an "@" added, parameter names. Each string must therefore match the database
 * column exactly. A constant's name and its value can differ.
 */
namespace SELMEREN.SignFlow.DataAccessLayer.ColumnModel
{
    /// <summary>
    /// [退文表] sfwRecMain 欄位名稱
    /// </summary>
    public class sfwRecMain
    {
        /// <summary>
        /// FormID and FormPK, in this order, are the key that TableModel.SysTable.sfwRecMain
        /// filters on.
        /// </summary>
        public const string FormID = "FormID";
        public const string FormPK = "FormPK";

        /// <summary>
        /// 目前關卡
        /// </summary>
        public const string LevelID = "CurrentLevelID";
        public const string UserID = "UserID";
        public const string UserName = "UserName";
        public const string FormNumber = "FormNumber";
        public const string Descript = "Descript";
        public const string SendDate = "SendDate";
        public const string sfwSuperTime = "sfwSuperTime";
        public const string sfwSuperID = "sfwSuperID";
        public const string sfwSuperName = "sfwSuperName";
    }

    /// <summary>
    /// [後端文] sfwRecTop 欄位名稱
    /// </summary>
    public class sfwRecTop
    {
        /// <summary>
        /// SNo numbers the rows of one CaseID; in the tests the first form of a case is 1 and later
        /// forms follow as 2 and 3.
        /// </summary>
        public const string CaseID = "CaseID";
        public const string SNo = "SNo";
        public const string FormID = "FormID";
        public const string FormPK = "FormPK";
    }

    /// <summary>
    /// [動態勾選結果] sfwLevelPassUsersDync 欄位名稱
    /// </summary>
    public class sfwLevelPassUsersDync
    {
        /// <summary>
        /// TableModel takes FormID, LevelID, FormPK and UserID as its key, in this order, and Run
        /// filters on only as many of them as values are given.
        /// </summary>
        public const string FormID = "FormID";
        public const string LevelID = "LevelID";
        public const string FormPK = "FormPK";
        public const string UserID = "UserID";
        public const string DyncFlag = "DyncFlag";
    }

    /// <summary>
    /// [代辦歷史檔] sfwConfirmableBak 欄位名稱，其餘欄位與 sfwPayable 同名
    /// </summary>
    public class sfwConfirmableBak
    {
        /// <summary>
        /// TableModel's sfwConfirmable also takes CaseID, FormID and FormPK from here as its key,
        /// since that table uses the same column strings.
        /// </summary>
        public const string CaseID = "CaseID";
        public const string FormID = "FormID";
        public const string FormPK = "FormPK";
        /// <summary>
        /// In the tests, the backup rows for CONFIRM PR-1 and PRE_EXPENSE EXP-1 both carry PROD001
        /// PR-1 in FormID_To and FormPK_To.
        /// </summary>
        public const string FormID_To = "FormID_To";
        public const string FormPK_To = "FormPK_To";
    }

    /// <summary>
    /// [待付款檔] sfwPayable 欄位名稱
    /// </summary>
    public class sfwPayable
    {
        /// <summary>
        /// CaseID, FormID and FormPK make up the key that TableModel.SysTable.sfwPayable filters
        /// on.
        /// </summary>
        public const string CaseID = "CaseID";
        public const string FormID = "FormID";
        public const string FormPK = "FormPK";
        public const string UserID = "UserID";
        public const string UserName = "UserName";
        public const string FormNumber = "FormNumber";
        public const string Descript = "Descript";
        public const string SendDate = "SendDate";
        public const string sfwSuperTime = "sfwSuperTime";
        public const string sfwSuperID = "sfwSuperID";
        public const string sfwSuperName = "sfwSuperName";
    }
}
