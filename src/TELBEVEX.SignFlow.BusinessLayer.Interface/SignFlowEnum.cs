using System.ComponentModel;

namespace TELBEVEX.SignFlow.BusinessLayer.Interface
{
    /// <summary>
    /// Form
    /// </summary>
    public enum SignFlowForm
    {

        #region Group 0

        /// <summary>
        /// PROD001
        /// </summary>
        PROD001 = 0,

        /// <summary>
        /// CASH_PROD001
        /// </summary>
        CASH_PROD001 = 1,

        /// <summary>
        /// PROD002
        /// </summary>
        PROD002 = 2,

        /// <summary>
        /// SALARY_PROD001
        /// </summary>
        SALARY_PROD001 = 3,

        /// <summary>
        /// TRAVEL_PROD001
        /// </summary>
        TRAVEL_PROD001 = 4,

        #endregion


        #region Group 1

        /// <summary>
        /// PRE_EXPENSE
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        PRE_EXPENSE = 5,

        /// <summary>
        /// PAYMENT
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        PAYMENT = 6,

        /// <summary>
        /// CONFIRM
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        CONFIRM = 7
        #endregion 

    }


}
