/*
 * Maintains the budget subject table Wygl_Charge_UfidaSubject. The static UfidaSubject methods
 * wrap UfidaSubjectDAO calls and turn its ReturnCode into a bool or a message, treating code 100
 * as success. Batch add, batch update and delete take an OnYear value from the caller, while
 * DelAll and QuerySubjectCode use a fixed OnYear literal in their SQL. Batch add and batch update
 * each build one SQL script inside a transaction with xact_abort on, so a failing statement rolls
 * back the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;

namespace BudgetManageLib
{
    /// <summary>
    /// 预算科目封装
    /// </summary>
    public class UfidaSubject
    {
        /// <summary>
        /// 清空预算科目表
        /// </summary>
        public static bool DelAll()
        {
            COSystemLib.Base.ReturnCode rr = new UfidaSubjectDAO().DelAll();

            if (rr.Code == 100)
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// 批量增加科目记录
        /// </summary>
        /// <param name="ufidaSubjectList"></param>
        /// <returns></returns>
        public static bool BatchAdd(List<UfidaSubjectDTO> ufidaSubjectList, bool needDelete, string onYear)
        {
            // A null or empty list counts as success and never reaches the database.
            if (ufidaSubjectList != null && ufidaSubjectList.Count > 0)
            {
                COSystemLib.Base.ReturnCode rr = new UfidaSubjectDAO().BatchAdd(ufidaSubjectList, needDelete, onYear);

                if (rr.Code == 100)
                {
                    return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// 删除用友科目
        /// </summary>
        public static String Del(string subjectCode, string onYear)
        {
            if (!String.IsNullOrEmpty(subjectCode))
            {
                // The usage check falls back to the current year when onYear is empty, while the
                // DAO delete below receives onYear exactly as given.
                int onyear = String.IsNullOrEmpty(onYear) ? DateTime.Now.Year : COSystemLib.Base.PublicFuction.CNullToInt(onYear);
                BudgetDetail bd = new BudgetDetail();
                int count = bd.CountByYearAndSubject(onyear, subjectCode);
                // A count above zero, or -1 from CountByYearAndSubject, blocks deletion with a
                // message; only a count of 0 lets the delete proceed.
                if (count > 0 || count == -1)
                {
                    return "该科目不能删除!";
                }

                // Success returns an empty string, and so does an empty subjectCode, so an empty
                // result alone does not show that a row was deleted.
                COSystemLib.Base.ReturnCode rr = new UfidaSubjectDAO().Del(subjectCode, onYear);

                if (rr.Code == 100)
                {
                    return "";
                }
                else
                {
                    return rr.Message;
                }
            }
            return "";
        }

        /// <summary>
        /// 批量更新
        /// </summary>
        /// <param name="ufidaSubjectUpdateList"></param>
        /// <returns></returns>
        public static bool BatchUpdate(List<UfidaSubjectDTO> ufidaSubjectUpdateList, string onYear)
        {
            // As in BatchAdd, a null or empty list returns true with no database call.
            if (ufidaSubjectUpdateList != null && ufidaSubjectUpdateList.Count > 0)
            {
                COSystemLib.Base.ReturnCode rr = new UfidaSubjectDAO().BatchUpdate(ufidaSubjectUpdateList, onYear);

                if (rr.Code == 100)
                {
                    return true;
                }
                return false;
            }
            return true;
        }

    }

    /// <summary>
    /// 预算科目数据访问层
    /// </summary>
    public class UfidaSubjectDAO : COSystemLib.BusinessBase
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public UfidaSubjectDAO()
            : base("Wygl_Charge_UfidaSubject")
        {
        }

        /// <summary>
        /// Deletes only rows matching the fixed OnYear literal; rows carrying a year value are
        /// kept.
        /// </summary>
        private const string delAllSql = "delete Wygl_Charge_UfidaSubject where OnYear = '' ";
        public COSystemLib.Base.ReturnCode DelAll()
        {
            return COSystemLib.DataSource.Execute(delAllSql, null);
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlText(object value)
        {
            // Doubles each single quote so a value can sit inside a '...' literal, so a'b becomes
            // a''b; null becomes an empty string.
            return value == null ? "" : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// 批量增加预算科目
        /// </summary>
        /// <param name="ufidaSubjectList"></param>
        /// <returns></returns>
        internal COSystemLib.Base.ReturnCode BatchAdd(List<UfidaSubjectDTO> ufidaSubjectList, bool needDelete, string onYear)
        {

            StringBuilder strSql = new StringBuilder();
            // With xact_abort on, any failing statement aborts and rolls back the transaction, so
            // the optional delete and all inserts apply together or not at all.
            strSql.Append("set xact_abort on begin transaction ");
            if (needDelete)
            {
                // With needDelete, that year's existing rows are removed first, so the batch
                // replaces the year's subjects instead of adding to them.
                strSql.Append("delete Wygl_Charge_UfidaSubject where OnYear = '" + SqlText(onYear) + "'").Append("\n");
            }

            for (int i = 0; i < ufidaSubjectList.Count; i++)
            {
                UfidaSubjectDTO ufidaSubject = ufidaSubjectList[i];
                strSql.Append("insert into ");
                strSql.Append(base.TableName);
                strSql.Append("(SubjectCode,SubjectName,Direction,Layer,ParentCode,CostTypes,ImportDate,UserID,IsLeaf,AncestorCode,AncestorName,ChargeItemIDList,ChargeInYear,IsDiscountSubject,IsPreChargeSubject,IndexType,IsHide,ReportSlidingPercent,IsSonCanCall,IsExpenses,IsPurchaseSubject,IsPaymentSubject,IsUnlimitedBudget,OnYear,ChargeType)");
                // Text columns are quoted and passed through SqlText; numeric and flag properties
                // are appended in their own string form, and only IsLeaf is mapped to 1 or 0 here.
                strSql.Append("values('").Append(SqlText(ufidaSubject.SubjectCode)).Append("',");
                strSql.Append("'").Append(SqlText(ufidaSubject.SubjectName)).Append("',");
                strSql.Append(ufidaSubject.Direction).Append(",");
                strSql.Append(ufidaSubject.Layer).Append(",");
                strSql.Append("'").Append(SqlText(ufidaSubject.ParentCode)).Append("',");
                strSql.Append(ufidaSubject.CostTypes).Append(",");
                // ImportDate comes from the server's getdate(), not from the DTO.
                strSql.Append("getdate(),");
                strSql.Append(ufidaSubject.UserID).Append(",");
                strSql.Append(ufidaSubject.IsLeaf ? 1 : 0).Append(",");
                strSql.Append("'").Append(SqlText(ufidaSubject.AncestorCode)).Append("',");
                strSql.Append("'").Append(SqlText(ufidaSubject.AncestorName)).Append("',");
                strSql.Append("'").Append(SqlText(ufidaSubject.ChargeItemIDList)).Append("',");
                strSql.Append("'").Append(SqlText(ufidaSubject.ChargeInYear)).Append("',");
                strSql.Append("").Append(ufidaSubject.IsDiscountSubject).Append(",");
                strSql.Append("").Append(ufidaSubject.IsPreChargeSubject).Append(",");
                strSql.Append("'").Append(SqlText(ufidaSubject.IndexType)).Append("',");
                strSql.Append("").Append(ufidaSubject.IsHide).Append(",");
                strSql.Append("").Append(ufidaSubject.ReportSlidingPercent).Append(",");
                strSql.Append(ufidaSubject.IsSonCanCall).Append(",");
                strSql.Append(ufidaSubject.IsExpenses).Append(",");
                strSql.Append(ufidaSubject.IsPurchaseSubject).Append(",");
                strSql.Append(ufidaSubject.IsPaymentSubject).Append(",");
                strSql.Append(ufidaSubject.IsUnlimitedBudget).Append(",'");
                // Every inserted row gets the onYear argument, not a year taken from the item.
                strSql.Append(SqlText(onYear)).Append("',");
                strSql.Append(ufidaSubject.ChargeType + "").Append(")\n");
            }
            strSql.Append("commit transaction ");
            // The whole script runs as one Execute call with no parameters.
            return COSystemLib.DataSource.Execute(strSql.ToString(), null);
        }

        /// <summary>
        /// 删除用友科目
        /// </summary>
        private const string delSql = "delete Wygl_Charge_UfidaSubject where SubjectCode=@SubjectCode and OnYear=@OnYear";
        internal COSystemLib.Base.ReturnCode Del(string subjectCode, string onYear)
        {
            COSystemLib.Base.ParameterList param = new COSystemLib.Base.ParameterList();
            // Both strings are dereferenced for their length, so neither may be null; each VarChar
            // size is the length plus one.
            param.addParameter("@SubjectCode", System.Data.SqlDbType.VarChar, subjectCode.Length + 1, subjectCode);
            param.addParameter("@OnYear", System.Data.SqlDbType.VarChar, onYear.Length + 1, onYear);
            // 修改日志
            new COSystemLib.Ado.SystemOperationLog().add(delSql);
            return COSystemLib.DataSource.Execute(delSql, param);
        }

        /// <summary>
        /// 批量更新
        /// </summary>        
        /// <returns></returns>
        internal COSystemLib.Base.ReturnCode BatchUpdate(List<UfidaSubjectDTO> ufidaSubjectUpdateList, string onYear)
        {

            StringBuilder strSql = new StringBuilder();
            strSql.Append("set xact_abort on begin transaction ");

            // Each item becomes an update matched on SubjectCode and the onYear argument that
            // changes only SubjectName, Direction, ParentCode and IsLeaf. An item with no matching
            // row changes nothing and raises no error.
            for (int i = 0; i < ufidaSubjectUpdateList.Count; i++)
            {
                UfidaSubjectDTO ufidaSubject = ufidaSubjectUpdateList[i];

                strSql.Append("update ");
                strSql.Append(base.TableName);
                strSql.Append(" set SubjectName='" + SqlText(ufidaSubject.SubjectName) + "',");
                strSql.Append(" Direction=" + ufidaSubject.Direction + ",");
                strSql.Append(" ParentCode='" + SqlText(ufidaSubject.ParentCode) + "',");
                strSql.Append(" IsLeaf =" + (ufidaSubject.IsLeaf ? "1" : "0"));
                strSql.Append(" where SubjectCode='" + SqlText(ufidaSubject.SubjectCode) + "' and OnYear = '" + SqlText(onYear) + "' ");

            }
            strSql.Append("commit transaction ");
            return COSystemLib.DataSource.Execute(strSql.ToString(), null);
        }

        /// <summary>
        /// 查询所有预算科目,支持按年查询
        /// </summary>
        /// <returns></returns>
        public DataTable GetAll(int year = 0)
        {
            // A year of 0 or below selects the current calendar year, and the year is compared as
            // text against OnYear.
            string strSql = "select * from Wygl_Charge_UfidaSubject Where OnYear = '" + (year > 0 ? year.ToString() : DateTime.Now.Year.ToString()) + "' Order by ID";
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(strSql, null, dt);
            return dt;
        }

        public DataTable QuerySubjectCode(string code)
        {
            // charindex(@code, SubjectCode) > 0 matches codes containing the text anywhere, not
            // only as a prefix: "01" matches both "0101" and "6601". SubjectName is returned
            // left-trimmed, and code must not be null.
            string strSql = "select SubjectCode, LTRIM(SubjectName) as SubjectName from Wygl_Charge_UfidaSubject where charindex(@code,SubjectCode)>0 and OnYear = '' Order by ID";
            COSystemLib.Base.ParameterList pl = new COSystemLib.Base.ParameterList();
            pl.addParameter("@code", System.Data.SqlDbType.VarChar, code.Length + 1, code);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(strSql, pl, dt);
            return dt;
        }

    }
}
