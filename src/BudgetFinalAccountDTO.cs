/*
 * Carries one month-end closing batch header as plain properties, each backed by a private field
 * with no checks. BudgetFinalAccountDAO.RowToObj fills it from a Budget_FinalAccount row.
 */
using COSystemLib.Log;
using COSystemLib.Base;

namespace BudgetManageLib
{
    /// <summary>
    ///**********************************************************************
    ///** 摘    要: 
    /// 预算月结DTO
    /// </summary>
    public class BudgetFinalAccountDTO
    {
        /// <summary>
        /// The ID is held as int here, while the DAO methods take batch IDs as Int64.
        /// </summary>
        private int iD;
        private string title;
        private string finalAccountMonth;
        private int finalAccountUserID;
        private string finalAccountUserName;
        private int opUserId;
        private string opUserName;
        private string remark;
        /// <summary>
        /// OpDate and FinalAccountMonth keep the text produced by CNullToStr; no parsing or
        /// validation of dates or months happens in this class.
        /// </summary>
        private string opDate;

        public int ID
        {
            get { return iD; }
            set { iD = value; }
        }
        public string Title
        {
            get { return title; }
            set { title = value; }
        }
        public string FinalAccountMonth
        {
            get { return finalAccountMonth; }
            set { finalAccountMonth = value; }
        }
        public int FinalAccountUserID
        {
            get { return finalAccountUserID; }
            set { finalAccountUserID = value; }
        }
        public string FinalAccountUserName
        {
            get { return finalAccountUserName; }
            set { finalAccountUserName = value; }
        }
        public int OpUserId
        {
            get { return opUserId; }
            set { opUserId = value; }
        }
        public string OpUserName
        {
            get { return opUserName; }
            set { opUserName = value; }
        }
        public string Remark
        {
            get { return remark; }
            set { remark = value; }
        }
        public string OpDate
        {
            get { return opDate; }
            set { opDate = value; }
        }
    }
}
