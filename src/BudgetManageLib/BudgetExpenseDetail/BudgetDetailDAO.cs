/*
 * Reads and writes monthly budget amounts per accounting subject by building T-SQL text for the
 * Budget_BudgetDetail table, usually joined to the Wygl_Charge_UfidaSubject subject table, and
 * running it through DataSource, or through BPMDataSource when a fromBPM flag asks for it. Queries
 * return DataTables that RowToObj can turn into BudgetDetailDTO objects. Write methods take
 * Hashtables holding a SubjectCode, an optional BudgetPlanID and column-name to amount pairs, and
 * send one script per call between set xact_abort on, begin transaction and commit transaction, so
 * a batch applies together. Text goes through EscapeSql, column names through QuoteColumn and
 * amounts through SqlNumber before being spliced in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Collections;
using System.Globalization;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;
using COSystemLib.BPMWorkFlow;

namespace BudgetManageLib
{
    /// <summary>
    /// Each query and write in the class builds a SQL string and passes it to DataSource or
    /// BPMDataSource inherited from BusinessBase. The constructor hands "Budget_BudgetDetail" to
    /// the base class, and the update statements name their target through this.TableName, while
    /// most read queries write Budget_BudgetDetail out in full.
    /// </summary>
    public class BudgetDetailDAO : BusinessBase
    {
        /// <summary>
        /// Database name used as the prefix of three-part names such as DbName..Budget_BudgetPlan.
        /// It is filled in the constructor and can be replaced through DbName, after which every
        /// later statement of this instance that uses DbName targets the new database. Statements
        /// built with BPMDBSetting.DBName do not follow this value.
        /// </summary>
        private string _dbName;
        public string DbName
        {
            get { return _dbName; }
            set { _dbName = value; }
        }
        /// <summary>
        /// Fills _dbName at once, so any method can be called right after construction without
        /// setting DbName first.
        /// </summary>
        public BudgetDetailDAO()
            : base("Budget_BudgetDetail")
        {
            _dbName = BPMUtility.GetDbName(false);
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' literal: it's becomes
        /// it''s. Null stays null; StringBuilder.Append then adds nothing and string concatenation
        /// adds an empty string, so a null value ends up as the empty literal ''. Only quotes are
        /// handled, so % and _ keep their wildcard meaning where the value lands in a LIKE pattern.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Wraps a Hashtable key in brackets for use as a column name and doubles any closing
        /// bracket inside it, so a]b becomes [a]]b]. The column is not checked against the table; a
        /// key that names no column makes the statement fail, and because the script is one
        /// transaction none of its changes stay.
        /// </summary>
        private static string QuoteColumn(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Turns a Hashtable value into a decimal literal, using invariant culture both when
        /// parsing and when printing, so the decimal point is always '.': the string "12.50" stays
        /// 12.50 and the double 12.5 becomes 12.5. Convert.ToDecimal gives 0 for null and throws on
        /// text that is not a number, so one bad amount stops the whole script from being built.
        /// </summary>
        private static string SqlNumber(object value)
        {
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The condition starts with And, so Query splices it into the ON clause of its left join:
        /// every subject of the plan's year is returned, with the a.* detail columns filled only
        /// where this plan has a row for that subject. No where is present, so Query adds where
        /// s.OnYear itself.
        /// </summary>
        public DataTable FindByBudgetPlanID(Int32 budgetPlanID)
        {
            return Query("And a.BudgetPlanID=" + budgetPlanID, budgetPlanID);
        }
		
	   /// <summary>
	   /// Looks up subjects of a plan, capped at topCount rows, where zero or less means no cap.
	   /// Input containing a comma is taken as an exact list of codes; input without one is a
	   /// prefix matched against the code or against the left-trimmed name. Null or empty input
	   /// returns every subject of the plan's year.
	   /// </summary>
	   public DataTable FindByLikeCodeAndBudgetPlan(Int32 budgetPlanID, string subjectCode,int topCount)
        {
            string condition = "";
            if (!String.IsNullOrEmpty( subjectCode))
            {
                if (subjectCode.IndexOf(',') >= 0)
                {
                    string codesIn = "";
                    // Empty pieces are skipped: "6601,,6602," splits into 6601, empty, 6602, empty
                    // and builds '6601','6602', after the trailing comma is cut off below.
                    string[] codes = subjectCode.Split(new char[] { ',' });
                    for (int i = 0; i < codes.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(codes[i]))
                            codesIn += "'" + EscapeSql(codes[i]) + "',";
                    }
                    if (codesIn.EndsWith(",")) codesIn = codesIn.Substring(0, codesIn.Length - 1);
                    // The plan filter stays before where and therefore belongs to the join, while
                    // the subject filter after where narrows the subjects themselves.
                    condition = " And a.BudgetPlanID=" + budgetPlanID + " where  (s.SubjectCode in (" + codesIn + ") )";
                }
                else
                {
                    // Both LIKE patterns put % only at the end, so "66" finds codes 6601 and 6602
                    // as well as any name that starts with 66 once leading spaces are removed by
                    // ltrim.
                    condition = " And a.BudgetPlanID=" + budgetPlanID + " where  (s.SubjectCode like '" + EscapeSql(subjectCode) + "%' or ltrim(s.SubjectName) like '" + EscapeSql(subjectCode) + "%' )"; 
                }
            }
            else condition = " And a.BudgetPlanID=" + budgetPlanID + " where 1=1 ";

            // Argument order is condition, row cap, plan id; the plan id is passed again because
            // Query needs it to look up the year.
            return Query(condition,topCount, budgetPlanID);
        }
		 /// <summary>
		 /// Same search as FindByLikeCodeAndBudgetPlan with purchase subjects left out.
		 /// s.IsPurchaseSubject &lt;&gt; 1 is unknown in SQL when the flag is NULL, so subjects
		 /// with a NULL flag are dropped along with those flagged 1.
		 /// </summary>
		 public DataTable FindByLikeCodeAndBudgetPlanButPurchaseSubject(Int32 budgetPlanID, string subjectCode,int topCount)
        {
            string condition = "";
            if (!String.IsNullOrEmpty( subjectCode))
            {
                if (subjectCode.IndexOf(',') >= 0)
                {
                    string codesIn = "";
                    string[] codes = subjectCode.Split(new char[] { ',' });
                    for (int i = 0; i < codes.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(codes[i]))
                            codesIn += "'" + EscapeSql(codes[i]) + "',";
                    }
                    if (codesIn.EndsWith(",")) codesIn = codesIn.Substring(0, codesIn.Length - 1);
                    condition = " And a.BudgetPlanID=" + budgetPlanID + " where s.IsPurchaseSubject <> 1 and (s.SubjectCode in (" + codesIn + ") )";
                }
                else
                {
                    condition = " And a.BudgetPlanID=" + budgetPlanID + " where s.IsPurchaseSubject <> 1 and (s.SubjectCode like '" + EscapeSql(subjectCode) + "%' or ltrim(s.SubjectName) like '" + EscapeSql(subjectCode) + "%' )"; 
                }
            }
            else
            {
                condition = " And a.BudgetPlanID=" + budgetPlanID + " where s.IsPurchaseSubject <> 1 ";
            }

            return Query(condition,topCount, budgetPlanID);
        }

        /// <summary>
        /// Overload adding a charge-type filter after the subject conditions, inside the where
        /// clause. Only exactly "" skips the filter; a null chargeType passes the != "" test,
        /// EscapeSql returns null and the concatenation yields s.ChargeType = '' .
        /// </summary>
        public DataTable FindByLikeCodeAndBudgetPlanButPurchaseSubject(Int32 budgetPlanID, string subjectCode, int topCount,string chargeType)
        {
            string condition = "";
            if (!String.IsNullOrEmpty(subjectCode))
            {
                if (subjectCode.IndexOf(',') >= 0)
                {
                    string codesIn = "";
                    string[] codes = subjectCode.Split(new char[] { ',' });
                    for (int i = 0; i < codes.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(codes[i]))
                            codesIn += "'" + EscapeSql(codes[i]) + "',";
                    }
                    if (codesIn.EndsWith(",")) codesIn = codesIn.Substring(0, codesIn.Length - 1);
                    condition = " And a.BudgetPlanID=" + budgetPlanID + " where s.IsPurchaseSubject <> 1 and (s.SubjectCode in (" + codesIn + ") )";
                }
                else
                {
                    condition = " And a.BudgetPlanID=" + budgetPlanID + " where s.IsPurchaseSubject <> 1 and (s.SubjectCode like '" + EscapeSql(subjectCode) + "%' or ltrim(s.SubjectName) like '" + EscapeSql(subjectCode) + "%' )";
                }
            }
            else
            {
                condition = " And a.BudgetPlanID=" + budgetPlanID + " where s.IsPurchaseSubject <> 1 ";
            }
            if (chargeType != "")
            {
                condition = condition + " And s.ChargeType = '" + EscapeSql(chargeType) + "' ";
            }
            return Query(condition, topCount, budgetPlanID);
        }


		/// <summary>
		/// Finds the budget plan linked to a BPM form data set by reading KeyValue from the
		/// BPMInstFormDataSetLinks row for table Budget_BudgetPlan, with the id bound as a
		/// parameter. The first row's KeyValue is returned as int, or 0 when no link row exists;
		/// Convert.ToInt32 throws if that value is not an integer.
		/// </summary>
		public int GetIDByFormDateSetID(int formDataSetID)
        {
            string sqlStr = "select KeyValue from " + DbName + "..BPMInstFormDataSetLinks where FormDataSetID=@FormDataSetID and TableName='Budget_BudgetPlan'";
            ParameterList paras = new ParameterList();
            paras.addParameter("@FormDataSetID", SqlDbType.Int, 0, formDataSetID);

            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sqlStr, paras, dt);
            if (dt.Rows.Count > 0)
            {
                return Convert.ToInt32(dt.Rows[0]["KeyValue"]);
            }
            return 0;
        }
       
        /// <summary>
        /// Replaces all detail rows of a plan: one script deletes every row with BudgetPlanID =
        /// planID and then inserts one row per DTO, so a failing insert leaves the old rows in
        /// place. An empty list only deletes. Inserted rows take BudgetPlanID from each DTO rather
        /// than from planID, so the DTOs must belong to that same plan for the replacement to line
        /// up.
        /// </summary>
        internal ReturnCode BatchInsertToDB(List<BudgetDetailDTO> budgetDetailList, int planID)
        {
            StringBuilder sqlStr = new StringBuilder ();
            // set xact_abort on makes SQL Server roll back the open transaction on a run-time
            // error, which keeps the delete and the inserts all-or-nothing.
            sqlStr.Append("set xact_abort on begin transaction ");
            sqlStr.Append(" delete " + DbName + "..").Append(this.TableName).Append(" where BudgetPlanID =" + planID);

            for(int i=0;i<budgetDetailList.Count;i++)
            {
                BudgetDetailDTO budgetDetail = budgetDetailList[i];
                sqlStr.Append(" insert into " + DbName + "..");
                sqlStr.Append(this.TableName);
                sqlStr.Append("(BudgetPlanID,SubjectCodeID,SubjectCode,SubjectCodeName");
                sqlStr.Append(",M1MoneyPre,M1RetainedMoney,M2MoneyPre,M2RetainedMoney,M3MoneyPre,M3RetainedMoney,M4MoneyPre,M4RetainedMoney,M5MoneyPre,M5RetainedMoney,M6MoneyPre,M6RetainedMoney");
                sqlStr.Append(",M7MoneyPre,M7RetainedMoney,M8MoneyPre,M8RetainedMoney,M9MoneyPre,M9RetainedMoney,M10MoneyPre,M10RetainedMoney,M11MoneyPre,M11RetainedMoney,M12MoneyPre,M12RetainedMoney");
                sqlStr.Append(",MonthAllPre,MonthAllRetained,Remark,PrevYearValue,CompareToPrevYear)");
                sqlStr.Append("values(").Append(budgetDetail.BudgetPlanID).Append(",");
                sqlStr.Append(budgetDetail.SubjectCodeID).Append(",");
                sqlStr.Append("'").Append(EscapeSql(budgetDetail.SubjectCode)).Append("',");
                sqlStr.Append("'").Append(EscapeSql(budgetDetail.SubjectCodeName)).Append("',");
                // Each month's MoneyPre value is written twice, into MnMoneyPre and into
                // MnRetainedMoney, and MonthAllPre likewise fills both MonthAllPre and
                // MonthAllRetained: an M1MoneyPre of 500 inserts 500, 500.
                sqlStr.Append(budgetDetail.M1MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M1MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M2MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M2MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M3MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M3MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M4MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M4MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M5MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M5MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M6MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M6MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M7MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M7MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M8MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M8MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M9MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M9MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M10MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M10MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M11MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M11MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M12MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.M12MoneyPre).Append(",");
                sqlStr.Append(budgetDetail.MonthAllPre).Append(",");
                sqlStr.Append(budgetDetail.MonthAllPre).Append(",'");
                // Remark is escaped and quoted; a null Remark is stored as the empty string rather
                // than NULL.
                sqlStr.Append(EscapeSql(budgetDetail.Remark)).Append("',");
                sqlStr.Append(budgetDetail.PrevYearValue).Append(",");
                sqlStr.Append(budgetDetail.CompareToPrevYear).Append(") ");
            }
            sqlStr.Append("commit transaction ");
            return DataSource.Execute(sqlStr.ToString());
        }

        /// <summary>
        /// Starts an expense report by freezing its amounts. System parameter 30321505, read with
        /// default "1", picks the path. With "1", only reports of type 采购招待费报销 that carry detail
        /// lines get a script here, after which BudgetExpenseReportDAO.ExpenseReportStart takes the
        /// task. Otherwise one transaction writes those detail lines, freezes each record's amounts
        /// on Budget_BudgetDetail and gives planID to the report's detail rows that have none. A
        /// failing code from the first script is returned at once.
        /// </summary>
        internal ReturnCode ExpenseReportStart(List<Hashtable> recordList, int planID, BudgetExpenseReportDTO obj)
        {
            StringBuilder sqlStr = new StringBuilder();
            SystemParamValue sys = new SystemParamValue();
            string isFromCK = sys.getParamValue("30321505", "1");

            if (isFromCK.Equals("1"))//走计划
            {
                // Detail lines are handled only for ReportType 采购招待费报销 with a non-empty
                // BudgetExpenseReportDetailList; other types go straight to the hand-off. The list
                // must not be null, since Count is read.
                if (obj.ReportType == (int)BudgetManageGlobal.BudgetExpenseReportType.采购招待费报销 && obj.BudgetExpenseReportDetailList.Count > 0)
                {
                    sqlStr.Append("set xact_abort on begin transaction ");
                    // Existing detail rows for the task are deleted before the inserts, so
                    // starting the same report again replaces them; the purchase-plan freeze below
                    // is an increment and is added again on every call.
                    sqlStr.AppendLine(" delete " + BPMDBSetting.DBName + "..Budget_ExpenseReportDetail where TaskID=" + obj.TaskID);
                    for (int j = 0; j < obj.BudgetExpenseReportDetailList.Count; j++)
                    {
                        BudgetExpenseReportDetailDTO detail = obj.BudgetExpenseReportDetailList[j];
                        // For each line the detail row is inserted under obj.TaskID, and the
                        // purchase-plan row with TaskID equal to obj.PurchasePlanID and the same
                        // SubjectCode and Name gets ReportCountNum added to ReportFreezeCountNum
                        // and ReportMoney added to ReportFreezeMoney. When no purchase-plan row
                        // matches, that update changes nothing and raises no error.
                        sqlStr.Append(" insert into " + BPMDBSetting.DBName + "..Budget_ExpenseReportDetail(TaskID,BudgetPlanID,BudgetTitle,SubjectCode,SubjectName,Name,Unit,CanPrice,CanReportCountNum,CanReportMoney,ReportPrice,ReportCountNum,ReportMoney,ExpenseDetail) values(").Append(obj.TaskID).Append(",").Append(detail.BudgetPlanID).Append(",'").Append(EscapeSql(detail.BudgetTitle)).Append("','").Append(EscapeSql(detail.SubjectCode)).Append("','").Append(EscapeSql(detail.SubjectName)).Append("','").Append(EscapeSql(detail.Name)).Append("','").Append(EscapeSql(detail.Unit)).Append("',").Append(detail.CanPrice).Append(",").Append(detail.CanReportCountNum).Append(",").Append(detail.CanReportMoney).Append(",").Append(detail.ReportPrice).Append(",").Append(detail.ReportCountNum).Append(",").Append(detail.ReportMoney).Append(",'").Append(EscapeSql(detail.ExpenseDetail)).Append("') \r\n");

                        //更新采购实际总报销
                        sqlStr.Append(" update " + BPMDBSetting.DBName + "..Budget_PurchasePlanDetail set ReportFreezeCountNum = ReportFreezeCountNum + "
                            + detail.ReportCountNum.ToString() + ",ReportFreezeMoney = ReportFreezeMoney + " + detail.ReportMoney.ToString()
                            + " where TaskID = " + obj.PurchasePlanID + " and SubjectCode = '" + EscapeSql(detail.SubjectCode) + "' and Name = '" + EscapeSql(detail.Name) + "' \r\n"); 
                    }
                    sqlStr.Append("commit transaction ");
                    ReturnCode rc = DataSource.Execute(sqlStr.ToString());
                    // 100 is the success code checked throughout the class; any other code is
                    // returned immediately and the hand-off below does not run.
                    if (rc.Code != 100) return rc;
                }

                // Runs as a separate call after the detail script has committed, so a failure here
                // leaves the detail and purchase-plan changes in place.
                return (new BudgetExpenseReportDAO().ExpenseReportStart(obj.TaskID));
            }
            else
            {
                // Here the transaction opens before the type check, so detail lines, budget
                // updates and the closing plan assignment commit or roll back together.
                sqlStr.Append("set xact_abort on begin transaction ");
                if (obj.ReportType == (int)BudgetManageGlobal.BudgetExpenseReportType.采购招待费报销 && obj.BudgetExpenseReportDetailList.Count>0)
                {
                    //报销信息
                    sqlStr.AppendLine(" delete " + BPMDBSetting.DBName + "..Budget_ExpenseReportDetail where TaskID=" + obj.TaskID);

                    for (int j = 0; j < obj.BudgetExpenseReportDetailList.Count; j++)
                    {
                        BudgetExpenseReportDetailDTO detail = obj.BudgetExpenseReportDetailList[j];
                        sqlStr.Append(" insert into " + BPMDBSetting.DBName + "..Budget_ExpenseReportDetail(TaskID,BudgetPlanID,BudgetTitle,SubjectCode,SubjectName,Name,Unit,CanPrice,CanReportCountNum,CanReportMoney,ReportPrice,ReportCountNum,ReportMoney,ExpenseDetail) values(").Append(obj.TaskID).Append(",").Append(detail.BudgetPlanID).Append(",'").Append(EscapeSql(detail.BudgetTitle)).Append("','").Append(EscapeSql(detail.SubjectCode)).Append("','").Append(EscapeSql(detail.SubjectName)).Append("','").Append(EscapeSql(detail.Name)).Append("','").Append(EscapeSql(detail.Unit)).Append("',").Append(detail.CanPrice).Append(",").Append(detail.CanReportCountNum).Append(",").Append(detail.CanReportMoney).Append(",").Append(detail.ReportPrice).Append(",").Append(detail.ReportCountNum).Append(",").Append(detail.ReportMoney).Append(",'").Append(EscapeSql(detail.ExpenseDetail)).Append("') \r\n");

                        //更新采购实际总报销
                        sqlStr.Append(" update " + BPMDBSetting.DBName + "..Budget_PurchasePlanDetail set ReportFreezeCountNum = ReportFreezeCountNum + "
                            + detail.ReportCountNum.ToString() + ",ReportFreezeMoney = ReportFreezeMoney + " + detail.ReportMoney.ToString()
                            + " where TaskID = " + obj.PurchasePlanID + " and SubjectCode = '" + EscapeSql(detail.SubjectCode) + "' and Name = '" + EscapeSql(detail.Name) +"' \r\n"); 
                    }
                }

                // Each Hashtable is one subject row: SubjectCode picks the row, an optional
                // BudgetPlanID overrides planID, and every other key is a column name with an
                // amount. Both keys are removed from the caller's Hashtable, so the same list
                // cannot be passed twice: on a second pass dis["SubjectCode"] is null and ToString
                // throws.
                for (int i = 0; i < recordList.Count; i++)
                {
                    Hashtable dis = recordList[i];
                    string subjectCode = dis["SubjectCode"].ToString();
                    dis.Remove("SubjectCode");

                    // BudgetPlanID is removed whenever it has a value, "0" included, so it never
                    // reaches the SET list; only a value other than "" and "0" replaces planID. A
                    // value of 1234 targets plan 1234, and text that is not a number makes
                    // Convert.ToInt32 throw.
                    string planID_old = PublicFuction.CNullToStr(dis["BudgetPlanID"]);
                    if (planID_old != "")
                    {
                        dis.Remove("BudgetPlanID");
                    }
                    int planID_curr = planID;
                    if (planID_old != "" && planID_old != "0")
                    {
                        planID_curr = Convert.ToInt32(planID_old);
                    }

                    System.Collections.IDictionaryEnumerator kEnu = dis.GetEnumerator();
                    // One update per record; records are appended back to back in the same script
                    // without separators other than spaces.
                    sqlStr.Append("update " + DbName + "..").Append(this.TableName).Append(" set");

                    while (kEnu.MoveNext())
                    {
                        // Keys name report columns: ReportMoney is rewritten to ReportingFreeze,
                        // so M3ReportMoney = 200 becomes [M3ReportingFreeze]+=200. A key without
                        // ReportMoney in it is incremented under its own name.
                        string filedName = kEnu.Key.ToString().Replace("ReportMoney", "ReportingFreeze");
                        sqlStr.Append("\n " + QuoteColumn(filedName) + "+=");
                        sqlStr.Append(SqlNumber(kEnu.Value) + ",");
                    }
                    // UpdateDate comes last because every amount above ends with a comma; it
                    // closes the SET list, and for a record with no amount keys it is the only
                    // column set.
                    sqlStr.Append(" UpdateDate=getdate() ");
                    // If the plan has no detail row for the subject, the update matches nothing,
                    // raises no error and no row changes.
                    sqlStr.Append(" where BudgetPlanID=").Append(planID_curr);
                    sqlStr.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("' ");
                }
                // Report detail rows of the task still at BudgetPlanID 0 are given planID; rows
                // that already have a plan keep it.
                sqlStr.Append("  update " + BPMDBSetting.DBName + "..Budget_ExpenseReportDetail set BudgetPlanID=").Append(planID);
                sqlStr.Append(" where TaskID=").Append(obj.TaskID);
                sqlStr.Append(" and BudgetPlanID=0 ");
                sqlStr.Append("commit transaction ");

                return DataSource.Execute(sqlStr.ToString());
            }
        }

        /// <summary>
        /// Completes an expense report, turning frozen amounts into actual ones, behind the same
        /// parameter switch as ExpenseReportStart. Purchase-plan rows of the task's detail lines
        /// move ReportMoney out of ReportFreezeMoney into ReportMoney and ReportCountNum out of
        /// ReportFreezeCountNum into ReportCountNum. fromBPM chooses BPMDataSource over DataSource
        /// for the scripts built here and is passed on to the hand-off as well.
        /// </summary>
        internal ReturnCode ExpenseReportComplete(List<Hashtable> recordList, int planID, bool fromBPM, BudgetExpenseReportDTO obj)
        {
            StringBuilder sqlStr = new StringBuilder();
            SystemParamValue sys = new SystemParamValue();
            string isFromCK = sys.getParamValue("30321505", "1");

            if (isFromCK.Equals("1"))//走计划
            {
                if (obj.ReportType == (int)BudgetManageGlobal.BudgetExpenseReportType.采购招待费报销 && obj.BudgetExpenseReportDetailList.Count > 0)
                {
                    sqlStr.Append("set xact_abort on begin transaction ");
                    for (int j = 0; j < obj.BudgetExpenseReportDetailList.Count; j++)
                    {
                        BudgetExpenseReportDetailDTO detail = obj.BudgetExpenseReportDetailList[j];

                        //更新采购实际总报销
                        sqlStr.Append(" update " + BPMDBSetting.DBName + "..Budget_PurchasePlanDetail set ReportFreezeMoney = ReportFreezeMoney - " + detail.ReportMoney.ToString() + ",\r\n");
                        sqlStr.Append(" ReportMoney = ReportMoney + " + detail.ReportMoney.ToString() + ", \r\n");
                        sqlStr.Append(" ReportFreezeCountNum = ReportFreezeCountNum - " + detail.ReportCountNum.ToString() + ", \r\n");
                        sqlStr.Append(" ReportCountNum = ReportCountNum + " + detail.ReportCountNum.ToString() + " \r\n");
                      
                        // Rows are matched on purchase-plan task, SubjectCode and Name, the same
                        // key ExpenseReportStart used when freezing, so the amounts move between
                        // columns of the row that received them.
                        sqlStr.Append(" where TaskID = " + obj.PurchasePlanID.ToString() + " and SubjectCode = '" + EscapeSql(detail.SubjectCode) + "' and Name = '" + EscapeSql(detail.Name) + "' \r\n");
                    }
                    sqlStr.Append("commit transaction ");

                    ReturnCode rc;
                    if (fromBPM)
                    {
                        rc = BPMDataSource.Execute(sqlStr.ToString());
                    }
                    else
                    {
                        rc = DataSource.Execute(sqlStr.ToString());
                    }
                    if (rc.Code != 100) return rc;
                }

                // Runs only after the purchase-plan script, if any, returned 100; its result
                // becomes the method's result.
                return (new BudgetExpenseReportDAO().ExpenseReportComplete(obj.TaskID, fromBPM));
            }
            else
            {
                // The single transaction here wraps the purchase-plan moves and the budget-detail
                // moves, so a failure in either leaves both unchanged.
                sqlStr.Append("set xact_abort on begin transaction ");
                if (obj.ReportType == (int)BudgetManageGlobal.BudgetExpenseReportType.采购招待费报销 && obj.BudgetExpenseReportDetailList.Count > 0)
                {
                    //报销信息
                    for (int j = 0; j < obj.BudgetExpenseReportDetailList.Count; j++)
                    {
                        BudgetExpenseReportDetailDTO detail = obj.BudgetExpenseReportDetailList[j];

                        //更新采购实际总报销
                        sqlStr.Append(" update " + BPMDBSetting.DBName + "..Budget_PurchasePlanDetail set ReportFreezeMoney = ReportFreezeMoney - " + detail.ReportMoney.ToString() + ",\r\n");
                        sqlStr.Append(" ReportMoney = ReportMoney + " + detail.ReportMoney.ToString() + ", \r\n");
                        sqlStr.Append(" ReportFreezeCountNum = ReportFreezeCountNum - " + detail.ReportCountNum.ToString() + ", \r\n");
                        sqlStr.Append(" ReportCountNum = ReportCountNum + " + detail.ReportCountNum.ToString() + " \r\n");
                      
                        sqlStr.Append(" where TaskID = " + obj.PurchasePlanID.ToString() + " and SubjectCode = '" + EscapeSql(detail.SubjectCode) + "' and Name = '" + EscapeSql(detail.Name) + "' \r\n");
                    }
                }

                // Record handling follows ExpenseReportStart: SubjectCode and BudgetPlanID are
                // taken out of the caller's Hashtable and the row's plan falls back to planID when
                // BudgetPlanID is empty or "0".
                for (int i = 0; i < recordList.Count; i++)
                {
                    Hashtable dis = recordList[i];
                    string subjectCode = dis["SubjectCode"].ToString();
                    dis.Remove("SubjectCode");

                    string planID_old = PublicFuction.CNullToStr(dis["BudgetPlanID"]);
                    if (planID_old != "")
                    {
                        dis.Remove("BudgetPlanID");
                    }
                    int planID_curr = planID;
                    if (planID_old != "" && planID_old != "0")
                    {
                        planID_curr = Convert.ToInt32(planID_old);
                    }

                    System.Collections.IDictionaryEnumerator kEnu = dis.GetEnumerator();
                    sqlStr.Append("update " + DbName + "..").Append(this.TableName).Append(" set");

                    while (kEnu.MoveNext())
                    {
                        string filedName = kEnu.Key.ToString();
                        // Keys ending in callbrothermoney, compared in lower case, are skipped
                        // entirely, so such amounts neither leave ReportingFreeze nor reach
                        // MoneyReal on completion.
                        if (filedName.ToLower().EndsWith("callbrothermoney")) continue;
                        // Each remaining key yields two assignments on the same row: M5ReportMoney
                        // = 300 gives [M5ReportingFreeze]-=300 and [M5MoneyReal]+=300, moving the
                        // amount from frozen to spent. SqlNumber runs once, so both sides use the
                        // same literal.
                        string filedNameReport = filedName.Replace("ReportMoney", "ReportingFreeze");
                        string filedNameMoneyReal = filedName.Replace("ReportMoney", "MoneyReal");
                        string amount = SqlNumber(kEnu.Value);
                        sqlStr.Append("\n " + QuoteColumn(filedNameReport) + "-=");
                        sqlStr.Append(amount + ",");
                        sqlStr.Append("\n " + QuoteColumn(filedNameMoneyReal) + "+=");
                        sqlStr.Append(amount + ",");
                    }
                    sqlStr.Append(" UpdateDate=getdate() ");
                    sqlStr.Append(" where BudgetPlanID=").Append(planID_curr);
                    sqlStr.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("' ");
                }
                sqlStr.Append("commit transaction ");

                // Unlike ExpenseReportStart, the script here has no closing update of
                // Budget_ExpenseReportDetail plan ids.
                if (fromBPM)
                    return BPMDataSource.Execute(sqlStr.ToString());
                else
                    return DataSource.Execute(sqlStr.ToString());
            }
        }

        /// <summary>
        /// Reverses a completed expense report. Purchase-plan rows of the detail lines lose the
        /// line's ReportMoney and ReportCountNum from their actual totals. With parameter value "1"
        /// the budget side is left to BudgetExpenseReportDAO.ExpenseReportDelete for the task;
        /// otherwise each record subtracts its amounts from the MoneyReal columns in the same
        /// transaction.
        /// </summary>
        internal ReturnCode UndoModifyExpenseReportData(List<Hashtable> recordList, int planID,int taskID, bool fromBPM, BudgetExpenseReportDTO obj)
        {
            StringBuilder sqlStr = new StringBuilder();
            ReturnCode rc;

            SystemParamValue sys = new SystemParamValue();
            string isFromCK = sys.getParamValue("30321505", "1");

            if (isFromCK.Equals("1"))//走计划
            {
                if (obj.ReportType == (int)BudgetManageGlobal.BudgetExpenseReportType.采购招待费报销 && obj.BudgetExpenseReportDetailList.Count > 0)
                {
                    sqlStr.Append("set xact_abort on begin transaction ");
                    //报销信息
                    for (int j = 0; j < obj.BudgetExpenseReportDetailList.Count; j++)
                    {
                        BudgetExpenseReportDetailDTO detail = obj.BudgetExpenseReportDetailList[j];

                        //更新采购实际总报销
                        sqlStr.Append(" update " + BPMDBSetting.DBName + "..Budget_PurchasePlanDetail set ReportMoney = ReportMoney - " 
                            + detail.ReportMoney.ToString() + ",\r\n");
                        sqlStr.Append(" ReportCountNum = ReportCountNum - " + detail.ReportCountNum.ToString() + " \r\n");
                        sqlStr.Append(" where TaskID = " + obj.PurchasePlanID.ToString() + " and SubjectCode = '" + EscapeSql(detail.SubjectCode) + "' and Name = '" + EscapeSql(detail.Name) + "' \r\n"); 
                    }
                    sqlStr.Append("commit transaction ");
                    
                    if (fromBPM)
                    {
                        rc = BPMDataSource.Execute(sqlStr.ToString());
                    }
                    else
                    {
                        rc = DataSource.Execute(sqlStr.ToString());
                    }
                    // A failing purchase-plan script returns here, before ExpenseReportDelete is
                    // reached.
                    if (rc.Code != 100) return rc;
                }

                // ExpenseReportDelete receives only the task id; fromBPM is not passed on.
                rc = (new BudgetExpenseReportDAO().ExpenseReportDelete(obj.TaskID));
            }
            else
            {
                sqlStr.Append("set xact_abort on begin transaction ");
                if (obj.ReportType == (int)BudgetManageGlobal.BudgetExpenseReportType.采购招待费报销 && obj.BudgetExpenseReportDetailList.Count > 0)
                {
                    //报销信息
                    for (int j = 0; j < obj.BudgetExpenseReportDetailList.Count; j++)
                    {
                        BudgetExpenseReportDetailDTO detail = obj.BudgetExpenseReportDetailList[j];

                        //更新采购实际总报销
                        sqlStr.Append(" update " + BPMDBSetting.DBName + "..Budget_PurchasePlanDetail set ReportMoney = ReportMoney - "
                            + detail.ReportMoney.ToString() + ",\r\n");
                        sqlStr.Append(" ReportCountNum = ReportCountNum - " + detail.ReportCountNum.ToString() + " \r\n");    
                        sqlStr.Append(" where TaskID = " + obj.PurchasePlanID.ToString() + " and SubjectCode = '" + EscapeSql(detail.SubjectCode) + "' and Name = '" + EscapeSql(detail.Name) + "' \r\n"); 
                    }

                }
                for (int i = 0; i < recordList.Count; i++)
                {
                    Hashtable dis = recordList[i];
                    string subjectCode = dis["SubjectCode"].ToString();
                    dis.Remove("SubjectCode");

                    string planID_old = PublicFuction.CNullToStr(dis["BudgetPlanID"]);
                    if (planID_old != "")
                    {
                        dis.Remove("BudgetPlanID");
                    }
                    int planID_curr = planID;
                    if (planID_old != "" && planID_old != "0")
                    {
                        planID_curr = Convert.ToInt32(planID_old);
                    }

                    System.Collections.IDictionaryEnumerator kEnu = dis.GetEnumerator();
                    sqlStr.Append("update " + DbName + "..").Append(this.TableName).Append(" set");

                    while (kEnu.MoveNext())
                    {
                        // M7ReportMoney = 150 becomes [M7MoneyReal]-=150, the inverse of the +=150
                        // written by ExpenseReportComplete; ReportingFreeze is left alone because
                        // completion already took the amount out of it.
                        string filedNameMoneyReal = kEnu.Key.ToString().Replace("ReportMoney", "MoneyReal");
                        sqlStr.Append("\n " + QuoteColumn(filedNameMoneyReal) + "-=");
                        sqlStr.Append(SqlNumber(kEnu.Value) + ",");
                    }
                    sqlStr.Append(" UpdateDate=getdate() ");
                    sqlStr.Append(" where BudgetPlanID=").Append(planID_curr);
                    sqlStr.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("' ");
                }
                sqlStr.Append("commit transaction ");
                if (fromBPM)
                {
                    rc = BPMDataSource.Execute(sqlStr.ToString());
                }
                else
                {
                    rc = DataSource.Execute(sqlStr.ToString());
                }
            }

            // rc is set on every path: by the hand-off call after the optional script in the "1"
            // branch, or by the script in the other branch.
            return rc;
        }
	 
        /// <summary>
        /// Cancels a started report by releasing what it froze. Purchase-plan rows subtract the
        /// line's ReportMoney from ReportFreezeMoney and ReportCountNum from ReportFreezeCountNum,
        /// leaving the actual totals alone. With parameter value "1" the budget side goes to
        /// BudgetExpenseReportDAO.ExpenseReportCancel; otherwise each record's amounts come off
        /// ReportingFreeze in the same transaction, undoing ExpenseReportStart for the same
        /// records.
        /// </summary>
        internal ReturnCode UnFreezeExpenseReportData(List<Hashtable> recordList, int planID, int taskID, bool fromBPM,BudgetExpenseReportDTO obj)
        {
            StringBuilder sqlStr = new StringBuilder();
            ReturnCode rc;
            SystemParamValue sys = new SystemParamValue();
            string isFromCK = sys.getParamValue("30321505", "1");

            if (isFromCK.Equals("1"))
            {
                if (obj.ReportType == (int)BudgetManageGlobal.BudgetExpenseReportType.采购招待费报销 && obj.BudgetExpenseReportDetailList.Count > 0)
                {
                    sqlStr.Append("set xact_abort on begin transaction ");

                    for (int j = 0; j < obj.BudgetExpenseReportDetailList.Count; j++)
                    {
                        BudgetExpenseReportDetailDTO detail = obj.BudgetExpenseReportDetailList[j];

                        //更新采购实际总报销
                        sqlStr.Append(" update " + BPMDBSetting.DBName + "..Budget_PurchasePlanDetail set ReportFreezeMoney = ReportFreezeMoney - " + detail.ReportMoney.ToString() + ",\r\n");
                        sqlStr.Append(" ReportFreezeCountNum = ReportFreezeCountNum - " + detail.ReportCountNum.ToString() + " \r\n");

                        sqlStr.Append(" where TaskID = " + obj.PurchasePlanID.ToString() + " and SubjectCode = '" + EscapeSql(detail.SubjectCode) + "' and Name = '" + EscapeSql(detail.Name) + "' \r\n");
                    }
                    sqlStr.Append("commit transaction ");
                    
                    if (fromBPM)
                    {
                        rc = BPMDataSource.Execute(sqlStr.ToString());
                    }
                    else
                    {
                        rc = DataSource.Execute(sqlStr.ToString());
                    }
                    if (rc.Code != 100) return rc;
                }
                // fromBPM is passed on here, so the cancel runs against the same source as the
                // script above.
                rc = (new BudgetExpenseReportDAO().ExpenseReportCancel(obj.TaskID, fromBPM));
            }
            else
            {
                sqlStr.Append("set xact_abort on begin transaction ");
                if (obj.ReportType == (int)BudgetManageGlobal.BudgetExpenseReportType.采购招待费报销 && obj.BudgetExpenseReportDetailList.Count > 0)
                {

                    for (int j = 0; j < obj.BudgetExpenseReportDetailList.Count; j++)
                    {
                        BudgetExpenseReportDetailDTO detail =  obj.BudgetExpenseReportDetailList[j];

                        //更新采购实际总报销
                        sqlStr.Append(" update " + BPMDBSetting.DBName + "..Budget_PurchasePlanDetail set ReportFreezeMoney = ReportFreezeMoney - " + detail.ReportMoney.ToString() + ",\r\n");
                        sqlStr.Append(" ReportFreezeCountNum = ReportFreezeCountNum - " + detail.ReportCountNum.ToString() + " \r\n");

                        sqlStr.Append(" where TaskID = " + obj.PurchasePlanID.ToString() + " and SubjectCode = '" + EscapeSql(detail.SubjectCode) + "' and Name = '" + EscapeSql(detail.Name) + "' \r\n"); 
                    }
                }
                // Records are parsed as in ExpenseReportStart, with the same removal of
                // SubjectCode and BudgetPlanID from the caller's Hashtable.
                for (int i = 0; i < recordList.Count; i++)
                {
                    Hashtable dis = recordList[i];

                    string subjectCode = dis["SubjectCode"].ToString();
                    dis.Remove("SubjectCode");

                    string planID_old = PublicFuction.CNullToStr(dis["BudgetPlanID"]);
                    if (planID_old != "")
                    {
                        dis.Remove("BudgetPlanID");
                    }
                    int planID_curr = planID;
                    if (planID_old != "" && planID_old != "0")
                    {
                        planID_curr = Convert.ToInt32(planID_old);
                    }

                    System.Collections.IDictionaryEnumerator kEnu = dis.GetEnumerator();
                    sqlStr.Append("update " + DbName + "..").Append(this.TableName).Append(" set");

                    while (kEnu.MoveNext())
                    {
                        // M2ReportMoney = 80 gives [M2ReportingFreeze]-=80, the inverse of the +=
                        // written when the report started.
                        string filedNameReport = kEnu.Key.ToString().Replace("ReportMoney", "ReportingFreeze");
                        sqlStr.Append("\n " + QuoteColumn(filedNameReport) + "-=");
                        sqlStr.Append(SqlNumber(kEnu.Value) + ",");
                    }
                    sqlStr.Append(" UpdateDate=getdate() ");
                    sqlStr.Append(" where BudgetPlanID=").Append(planID_curr);
                    sqlStr.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("' ");
                }
                sqlStr.Append("commit transaction ");
                if (fromBPM)
                {
                    rc = BPMDataSource.Execute(sqlStr.ToString());
                }
                else
                {
                    rc = DataSource.Execute(sqlStr.ToString());
                }
            }
            return rc;
        }

        /// <summary>
        /// Copies one joined row into a BudgetDetailDTO. The row must carry every column named
        /// here, which Query's subject aliases plus a.* provide; a missing column makes the DataRow
        /// indexer throw. For a subject without detail in the plan all a.* columns are NULL, and
        /// each member gets whatever the PublicFuction converter returns for that.
        /// </summary>
        public BudgetDetailDTO RowToObj(DataRow row)
        {
            BudgetDetailDTO budgetDetail = new BudgetDetailDTO();
            budgetDetail.ID = PublicFuction.CNullToInt(row["ID"]);
            // The BudgetingFreeze columns are read as integers through CNullToInt, while every
            // other amount below is read as decimal.
            budgetDetail.M1BudgetingFreeze = PublicFuction.CNullToInt(row["M1BudgetingFreeze"]);
            budgetDetail.M2BudgetingFreeze = PublicFuction.CNullToInt(row["M2BudgetingFreeze"]);
            budgetDetail.M3BudgetingFreeze = PublicFuction.CNullToInt(row["M3BudgetingFreeze"]);
            budgetDetail.M4BudgetingFreeze = PublicFuction.CNullToInt(row["M4BudgetingFreeze"]);
            budgetDetail.M5BudgetingFreeze = PublicFuction.CNullToInt(row["M5BudgetingFreeze"]);
            budgetDetail.M6BudgetingFreeze = PublicFuction.CNullToInt(row["M6BudgetingFreeze"]);
            budgetDetail.M7BudgetingFreeze = PublicFuction.CNullToInt(row["M7BudgetingFreeze"]);
            budgetDetail.M8BudgetingFreeze = PublicFuction.CNullToInt(row["M8BudgetingFreeze"]);
            budgetDetail.M9BudgetingFreeze = PublicFuction.CNullToInt(row["M9BudgetingFreeze"]);
            budgetDetail.M10BudgetingFreeze = PublicFuction.CNullToInt(row["M10BudgetingFreeze"]);
            budgetDetail.M11BudgetingFreeze = PublicFuction.CNullToInt(row["M11BudgetingFreeze"]);
            budgetDetail.M12BudgetingFreeze = PublicFuction.CNullToInt(row["M12BudgetingFreeze"]);

            budgetDetail.M1MoneyPre = PublicFuction.CNullToDec(row["M1MoneyPre"]);
            budgetDetail.M1MoneyReal = PublicFuction.CNullToDec(row["M1MoneyReal"]);
            budgetDetail.M1ReportingFreeze = PublicFuction.CNullToDec(row["M1ReportingFreeze"]);
            budgetDetail.M2MoneyPre = PublicFuction.CNullToDec(row["M2MoneyPre"]);
            budgetDetail.M2MoneyReal = PublicFuction.CNullToDec(row["M2MoneyReal"]);
            budgetDetail.M2ReportingFreeze = PublicFuction.CNullToDec(row["M2ReportingFreeze"]);
            budgetDetail.M3MoneyPre = PublicFuction.CNullToDec(row["M3MoneyPre"]);
            budgetDetail.M3MoneyReal = PublicFuction.CNullToDec(row["M3MoneyReal"]);
            budgetDetail.M3ReportingFreeze = PublicFuction.CNullToDec(row["M3ReportingFreeze"]);
            budgetDetail.M4MoneyPre = PublicFuction.CNullToDec(row["M4MoneyPre"]);
            budgetDetail.M4MoneyReal = PublicFuction.CNullToDec(row["M4MoneyReal"]);
            budgetDetail.M4ReportingFreeze = PublicFuction.CNullToDec(row["M4ReportingFreeze"]);
            budgetDetail.M5MoneyPre = PublicFuction.CNullToDec(row["M5MoneyPre"]);
            budgetDetail.M5MoneyReal = PublicFuction.CNullToDec(row["M5MoneyReal"]);
            budgetDetail.M5ReportingFreeze = PublicFuction.CNullToDec(row["M5ReportingFreeze"]);
            budgetDetail.M6MoneyPre = PublicFuction.CNullToDec(row["M6MoneyPre"]);
            budgetDetail.M6MoneyReal = PublicFuction.CNullToDec(row["M6MoneyReal"]);
            budgetDetail.M6ReportingFreeze = PublicFuction.CNullToDec(row["M6ReportingFreeze"]);
            budgetDetail.M7MoneyPre = PublicFuction.CNullToDec(row["M7MoneyPre"]);
            budgetDetail.M7MoneyReal = PublicFuction.CNullToDec(row["M7MoneyReal"]);
            budgetDetail.M7ReportingFreeze = PublicFuction.CNullToDec(row["M7ReportingFreeze"]);
            budgetDetail.M8MoneyPre = PublicFuction.CNullToDec(row["M8MoneyPre"]);
            budgetDetail.M8MoneyReal = PublicFuction.CNullToDec(row["M8MoneyReal"]);
            budgetDetail.M8ReportingFreeze = PublicFuction.CNullToDec(row["M8ReportingFreeze"]);
            budgetDetail.M9MoneyPre = PublicFuction.CNullToDec(row["M9MoneyPre"]);
            budgetDetail.M9MoneyReal = PublicFuction.CNullToDec(row["M9MoneyReal"]);
            budgetDetail.M9ReportingFreeze = PublicFuction.CNullToDec(row["M9ReportingFreeze"]);
            budgetDetail.M10MoneyPre = PublicFuction.CNullToDec(row["M10MoneyPre"]);
            budgetDetail.M10MoneyReal = PublicFuction.CNullToDec(row["M10MoneyReal"]);
            budgetDetail.M10ReportingFreeze = PublicFuction.CNullToDec(row["M10ReportingFreeze"]);
            budgetDetail.M11MoneyPre = PublicFuction.CNullToDec(row["M11MoneyPre"]);
            budgetDetail.M11MoneyReal = PublicFuction.CNullToDec(row["M11MoneyReal"]);
            budgetDetail.M11ReportingFreeze = PublicFuction.CNullToDec(row["M11ReportingFreeze"]);
            budgetDetail.M12MoneyPre = PublicFuction.CNullToDec(row["M12MoneyPre"]);
            budgetDetail.M12MoneyReal = PublicFuction.CNullToDec(row["M12MoneyReal"]);
            budgetDetail.M12ReportingFreeze = PublicFuction.CNullToDec(row["M12ReportingFreeze"]);
            budgetDetail.M1AdjustMoney = PublicFuction.CNullToDec(row["M1AdjustMoney"]);
            budgetDetail.M2AdjustMoney = PublicFuction.CNullToDec(row["M2AdjustMoney"]);
            budgetDetail.M3AdjustMoney = PublicFuction.CNullToDec(row["M3AdjustMoney"]);
            budgetDetail.M4AdjustMoney = PublicFuction.CNullToDec(row["M4AdjustMoney"]);
            budgetDetail.M5AdjustMoney = PublicFuction.CNullToDec(row["M5AdjustMoney"]);
            budgetDetail.M6AdjustMoney = PublicFuction.CNullToDec(row["M6AdjustMoney"]);
            budgetDetail.M7AdjustMoney = PublicFuction.CNullToDec(row["M7AdjustMoney"]);
            budgetDetail.M8AdjustMoney = PublicFuction.CNullToDec(row["M8AdjustMoney"]);
            budgetDetail.M9AdjustMoney = PublicFuction.CNullToDec(row["M9AdjustMoney"]);
            budgetDetail.M10AdjustMoney = PublicFuction.CNullToDec(row["M10AdjustMoney"]);
            budgetDetail.M11AdjustMoney = PublicFuction.CNullToDec(row["M11AdjustMoney"]);
            budgetDetail.M12AdjustMoney = PublicFuction.CNullToDec(row["M12AdjustMoney"]);
            budgetDetail.M1ApplyedMoney = PublicFuction.CNullToDec(row["M1ApplyedMoney"]);
            budgetDetail.M2ApplyedMoney = PublicFuction.CNullToDec(row["M2ApplyedMoney"]);
            budgetDetail.M3ApplyedMoney = PublicFuction.CNullToDec(row["M3ApplyedMoney"]);
            budgetDetail.M4ApplyedMoney = PublicFuction.CNullToDec(row["M4ApplyedMoney"]);
            budgetDetail.M5ApplyedMoney = PublicFuction.CNullToDec(row["M5ApplyedMoney"]);
            budgetDetail.M6ApplyedMoney = PublicFuction.CNullToDec(row["M6ApplyedMoney"]);
            budgetDetail.M7ApplyedMoney = PublicFuction.CNullToDec(row["M7ApplyedMoney"]);
            budgetDetail.M8ApplyedMoney = PublicFuction.CNullToDec(row["M8ApplyedMoney"]);
            budgetDetail.M9ApplyedMoney = PublicFuction.CNullToDec(row["M9ApplyedMoney"]);
            budgetDetail.M10ApplyedMoney = PublicFuction.CNullToDec(row["M10ApplyedMoney"]);
            budgetDetail.M11ApplyedMoney = PublicFuction.CNullToDec(row["M11ApplyedMoney"]);
            budgetDetail.M12ApplyedMoney = PublicFuction.CNullToDec(row["M12ApplyedMoney"]);
            budgetDetail.M1ApplyFreeze = PublicFuction.CNullToDec(row["M1ApplyFreeze"]);
            budgetDetail.M2ApplyFreeze = PublicFuction.CNullToDec(row["M2ApplyFreeze"]);
            budgetDetail.M3ApplyFreeze = PublicFuction.CNullToDec(row["M3ApplyFreeze"]);
            budgetDetail.M4ApplyFreeze = PublicFuction.CNullToDec(row["M4ApplyFreeze"]);
            budgetDetail.M5ApplyFreeze = PublicFuction.CNullToDec(row["M5ApplyFreeze"]);
            budgetDetail.M6ApplyFreeze = PublicFuction.CNullToDec(row["M6ApplyFreeze"]);
            budgetDetail.M7ApplyFreeze = PublicFuction.CNullToDec(row["M7ApplyFreeze"]);
            budgetDetail.M8ApplyFreeze = PublicFuction.CNullToDec(row["M8ApplyFreeze"]);
            budgetDetail.M9ApplyFreeze = PublicFuction.CNullToDec(row["M9ApplyFreeze"]);
            budgetDetail.M10ApplyFreeze = PublicFuction.CNullToDec(row["M10ApplyFreeze"]);
            budgetDetail.M11ApplyFreeze = PublicFuction.CNullToDec(row["M11ApplyFreeze"]);
            budgetDetail.M12ApplyFreeze = PublicFuction.CNullToDec(row["M12ApplyFreeze"]);

            budgetDetail.M1CallBrotherMoney = PublicFuction.CNullToDec(row["M1CallBrotherMoney"]);
			budgetDetail.M2CallBrotherMoney = PublicFuction.CNullToDec(row["M2CallBrotherMoney"]);
            budgetDetail.M3CallBrotherMoney = PublicFuction.CNullToDec(row["M3CallBrotherMoney"]);
			budgetDetail.M4CallBrotherMoney = PublicFuction.CNullToDec(row["M4CallBrotherMoney"]);
            budgetDetail.M5CallBrotherMoney = PublicFuction.CNullToDec(row["M5CallBrotherMoney"]);
			budgetDetail.M6CallBrotherMoney = PublicFuction.CNullToDec(row["M6CallBrotherMoney"]);
            budgetDetail.M7CallBrotherMoney = PublicFuction.CNullToDec(row["M7CallBrotherMoney"]);
			budgetDetail.M8CallBrotherMoney = PublicFuction.CNullToDec(row["M8CallBrotherMoney"]);
            budgetDetail.M9CallBrotherMoney = PublicFuction.CNullToDec(row["M9CallBrotherMoney"]);
			budgetDetail.M10CallBrotherMoney = PublicFuction.CNullToDec(row["M10CallBrotherMoney"]);
            budgetDetail.M11CallBrotherMoney = PublicFuction.CNullToDec(row["M11CallBrotherMoney"]);
			budgetDetail.M12CallBrotherMoney = PublicFuction.CNullToDec(row["M12CallBrotherMoney"]);
			
            // Only MonthAllPre is copied among the yearly totals; the other MonthAll columns of
            // the row stay unread.
            budgetDetail.MonthAllPre = PublicFuction.CNullToDec(row["MonthAllPre"]);
            budgetDetail.Remark = PublicFuction.CNullToStr(row["Remark"]);
            budgetDetail.SubjectCode = PublicFuction.CNullToStr(row["SubjectCode"]);
            budgetDetail.SubjectCodeName = PublicFuction.CNullToStr(row["SubjectCodeName"]);
            budgetDetail.Direction = PublicFuction.CNullToInt(row["Direction"]);
            // The subject part is built from the same row, so Direction is read into both the
            // detail and its UfidaSubjectInfo.
            budgetDetail.UfidaSubjectInfo = RowToUfidaSubject(row);

            return budgetDetail;
        }

        /// <summary>
        /// Builds the subject description from a row. Direction, IsLeaf, Layer, ParentCode,
        /// SubjectCode and SubjectCodeName are required; the rest are read only when the row's
        /// table has those columns, so rows from queries selecting fewer subject fields still map
        /// and leave those members at their defaults.
        /// </summary>
        private UfidaSubjectDTO RowToUfidaSubject(DataRow row)
        {
            UfidaSubjectDTO sub = new UfidaSubjectDTO();
            sub.Direction =  PublicFuction.CNullToInt(row["Direction"]);
            // IsLeaf is true only for the value 1; any other number or NULL gives false.
            sub.IsLeaf = PublicFuction.CNullToInt(row["IsLeaf"]) == 1 ? true : false;
            sub.Layer = PublicFuction.CNullToInt(row["Layer"]);
            sub.ParentCode = PublicFuction.CNullToStr(row["ParentCode"]);
            sub.SubjectCode = PublicFuction.CNullToStr(row["SubjectCode"]);
            // The name is trimmed here, matching the ltrim used when searching by name.
            sub.SubjectName = PublicFuction.CNullToStr(row["SubjectCodeName"]).Trim();
            if (row.Table.Columns.Contains("AncestorName"))
            {
                sub.AncestorName = PublicFuction.CNullToStr(row["AncestorName"]).Trim();
            }
            if (row.Table.Columns.Contains("AncestorCode"))
            {
                sub.AncestorCode = PublicFuction.CNullToStr(row["AncestorCode"]).Trim();
            }
            if (row.Table.Columns.Contains("ReportSlidingPercent"))
            {
                sub.ReportSlidingPercent = PublicFuction.CNullToDec(row["ReportSlidingPercent"]);
            }
            if (row.Table.Columns.Contains("IsSonCanCall"))
            {
                sub.IsSonCanCall = PublicFuction.CNullToInt(row["IsSonCanCall"]);
            }
            if (row.Table.Columns.Contains("IsParentCanCall"))
            {
                sub.IsParentCanCall = PublicFuction.CNullToInt(row["IsParentCanCall"]);
            }
            if (row.Table.Columns.Contains("IsExpenses"))
            {
                sub.IsExpenses = PublicFuction.CNullToInt(row["IsExpenses"]);
            }
            if (row.Table.Columns.Contains("IsPurchaseSubject"))
            {
                sub.IsPurchaseSubject = PublicFuction.CNullToInt(row["IsPurchaseSubject"]);
            }
            if (row.Table.Columns.Contains("IsPaymentSubject"))
            {
                sub.IsPaymentSubject = PublicFuction.CNullToInt(row["IsPaymentSubject"]);
            }
            if (row.Table.Columns.Contains("IsUnlimitedBudget"))
            {
                sub.IsUnlimitedBudget = PublicFuction.CNullToInt(row["IsUnlimitedBudget"]);
            }
            return sub;
        }

        /// <summary>
        /// Shorthand for Query without a row cap.
        /// </summary>
        internal DataTable Query(string condition,int budgetPlanID)
        {
            return Query(condition, 0, budgetPlanID);
        }

        /// <summary>
        /// Every subject lookup ends up here. The caller's condition is pasted straight after the
        /// ON clause of the detail join, so its leading part (And a.BudgetPlanID=...) narrows the
        /// joined detail rows while anything after where filters subjects. The year filter is then
        /// added with and or with where, depending on whether the condition already contains
        /// "where" in any letter case.
        /// </summary>
        internal DataTable Query(string condition,int topCount, int budgetPlanID)
        {
            // The year comes from GetOnYearByBudgetPlanID and may be "", in which case s.OnYear
            // and s1.OnYear are both compared with the empty string.
            string onYear = GetOnYearByBudgetPlanID(budgetPlanID);

            StringBuilder sqlStr = new StringBuilder();
            // topCount 20 gives select  top 20 ...; zero or a negative value leaves TOP out.
            string isTopStr = topCount > 0 ? " top " + topCount + " " : "";
            sqlStr.Append("select " + isTopStr + " s.Direction,s.Layer,s.ParentCode,s.IsLeaf,s.SubjectCode,s.SubjectName as SubjectCodeName,s.AncestorName,s.ReportSlidingPercent,isnull(s.IsSonCanCall,0) as IsSonCanCall,isnull(s1.IsSonCanCall,0) as IsParentCanCall,s.IsExpenses,s.IsPurchaseSubject,s.IsPaymentSubject,s.IsUnlimitedBudget, a.*");
            sqlStr.Append(" from  Wygl_Charge_UfidaSubject s with(nolock) ");
            // The parent subject s1 of the same year is joined only to expose its IsSonCanCall as
            // IsParentCanCall; a missing parent or NULL flag gives 0 through isnull.
            sqlStr.Append(" left join  Wygl_Charge_UfidaSubject s1 with(nolock) on s1.SubjectCode = s.ParentCode and s1.OnYear = '" + onYear + "' ");
            sqlStr.Append("Left Join " + DbName + "..Budget_BudgetDetail a with(nolock) on s.SubjectCode = a.SubjectCode ");
            sqlStr.Append(condition);
            if (condition.ToLower().IndexOf("where") != -1)
            {
                sqlStr.Append(" and s.OnYear = '" + onYear + "' ");
            }
            else
            {
                sqlStr.Append(" where s.OnYear = '" + onYear + "' ");
            }
            // Rows come in s.ID order; with TOP, that order decides which subjects are kept.
            sqlStr.Append("order by s.ID");
            DataTable dt = new DataTable();
            DataSource.Query(sqlStr.ToString(), null, dt);
            return dt;
        }
        /// <summary>
        /// 根据预算计划ID  得到科目表的年度
        /// </summary>
        /// <param name="budgetPlanID"></param>
        /// <returns></returns>
        public string GetOnYearByBudgetPlanID(int budgetPlanID)
        {
            // Returns "" in two cases: when no plan row matches, and when no subject row carries
            // the plan's BudgetYear. A plan whose year Y has no subject rows therefore yields "",
            // and Query then matches the subjects stored with an empty OnYear.
            string result = "";
            string sqlStr = "select BudgetYear from " + DbName + "..Budget_BudgetPlan  with(nolock) where TaskID=" + budgetPlanID.ToString() + " ";
            DataTable dt = new DataTable();
            DataSource.Query(sqlStr, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                result = dt.Rows[0]["BudgetYear"].ToString();
            }

            dt = new DataTable();
            // Only existence matters, so top 1 of any column is enough to decide whether the year
            // is kept.
            sqlStr = "select top 1 SubjectCode from Wygl_Charge_UfidaSubject  with(nolock) where OnYear='" + result + "' ";
            DataSource.Query(sqlStr, null, dt);
            if (dt != null && dt.Rows.Count == 0)
            {
                result = "";
            }
            return result;
        }
         /// <summary>
        /// 根据预算计划ID  得到预算部门
        /// </summary>
        /// <param name="budgetPlanID"></param>
        /// <returns></returns>
        public string GetDepartByBudgetPlanID(int budgetPlanID)
        {
            // Returns the plan's DepartmentID as text, or "" when no Budget_BudgetPlan row has
            // TaskID = budgetPlanID.
            string result = "";
            string sqlStr = "select DepartmentID from " + DbName + "..Budget_BudgetPlan  with(nolock) where TaskID=" + budgetPlanID.ToString() + " ";
            DataTable dt = new DataTable();
            DataSource.Query(sqlStr, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                result = dt.Rows[0]["DepartmentID"].ToString();
            }
            return result;
        }

        /// <summary>
        /// Counts detail rows for one subject in plans of the given BudgetYear whose BPM task is
        /// not 'Rejected', joining detail, plan and task on the plan's TaskID. Year and subject are
        /// bound as parameters, and the VarChar size is subject.Length + 1, so subject must not be
        /// null. Returns -1 when the query does not report code 100, which keeps failure apart from
        /// a real count of 0.
        /// </summary>
        internal int CountByYearAndSubject(int year, string subject)
        {
            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append("select count(*) as Count from " + DbName + "..Budget_BudgetDetail a," + DbName + "..Budget_BudgetPlan b," + DbName + "..BPMInstTasks c");
            sqlStr.Append(" where b.BudgetYear=@Year");
            sqlStr.Append(" and a.BudgetPlanID = b.TaskID");
            sqlStr.Append(" and a.BudgetPlanID = c.TaskID");
            sqlStr.Append(" and c.State<>'Rejected'");
            sqlStr.Append(" and a.SubjectCode = @Subject");
            ParameterList paras = new ParameterList();
            paras.addParameter("@Year", SqlDbType.Int, 0, year);
            paras.addParameter("@Subject", SqlDbType.VarChar, subject.Length + 1, subject);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sqlStr.ToString(), paras, dt);
            if (rc.Code == 100 && dt.Rows.Count > 0)
            {
                return PublicFuction.CNullToInt(dt.Rows[0]["Count"]);
            }
            return -1;
        }

        /// <summary>
        /// Totals per subject for one year's approved plans: retained, planned, frozen and actual
        /// amounts for each month and for the year. Subjects are joined on d.OnYear = '', the
        /// subject rows stored without a year. The IS NOT NULL tests on plan and task drop detail
        /// rows without an approved plan, so despite the right join only subjects with such rows
        /// come back, ordered by subject id.
        /// </summary>
        internal DataTable Summary(int year, string deID, int displayLayer)
        {
            // The department filter starts as and (1=0 so every id can be added with or: deID
            // "12,34" yields and (1=0 or b.DepartmentID like '<OU prefix>12-%' or b.DepartmentID
            // like '<OU prefix>34-%'). A deID made only of commas yields and (1=0 ) and matches
            // nothing; a null or empty deID drops the filter, so all departments count.
            string deStr = " and (1=0 ";
            if (!string.IsNullOrEmpty(deID))
            {
                string[] arDeID = deID.Split(',');
                foreach (string pID in arDeID)
                {
                    if (!string.IsNullOrEmpty(pID))
                    {
                        deStr += " or b.DepartmentID like  'ObtelixOU://" + EscapeSql(pID) + "-%'";
                    }
                }
                deStr += ")";
            }
            else
            {
                deStr = "";
            }

            StringBuilder sqlStr = new StringBuilder();
            // Each monthly ReportingFreeze sum is wrapped in isnull so a NULL frozen value counts
            // as 0; the other amounts are summed as stored.
            sqlStr.AppendLine("select d.id,d.SubjectCode,d.SubjectName as SubjectCodeName,"
                + "SUM(a.M1RetainedMoney) as M1RetainedMoney,SUM(a.M1MoneyPre)as M1MoneyPre,SUM(isnull(a.M1ReportingFreeze,0))as M1ReportingFreeze,SUM(a.M1MoneyReal) as M1MoneyReal"
                );
            sqlStr.AppendLine(" ,SUM(a.M2RetainedMoney) as M2RetainedMoney,SUM(a.M2MoneyPre) as M2MoneyPre,SUM(isnull(a.M2ReportingFreeze,0))as M2ReportingFreeze,SUM(a.M2MoneyReal) as M2MoneyReal"
                );
            sqlStr.AppendLine(",SUM(a.M3RetainedMoney) as M3RetainedMoney,SUM(a.M3MoneyPre) as M3MoneyPre,SUM(isnull(a.M3ReportingFreeze,0))as M3ReportingFreeze,SUM(a.M3MoneyReal) as M3MoneyReal"
                );
            sqlStr.AppendLine(",SUM(a.M4RetainedMoney) as M4RetainedMoney,SUM(a.M4MoneyPre) as M4MoneyPre,SUM(isnull(a.M4ReportingFreeze,0))as M4ReportingFreeze,SUM(a.M4MoneyReal) as M4MoneyReal "
                );
            sqlStr.AppendLine(",SUM(a.M5RetainedMoney) as M5RetainedMoney,SUM(a.M5MoneyPre) as M5MoneyPre,SUM(isnull(a.M5ReportingFreeze,0))as M5ReportingFreeze,SUM(a.M5MoneyReal) "
                + " as M5MoneyReal"
                );
            sqlStr.AppendLine(",SUM(a.M6RetainedMoney) as M6RetainedMoney,SUM(a.M6MoneyPre) as M6MoneyPre,SUM(isnull(a.M6ReportingFreeze,0))as M6ReportingFreeze,SUM(a.M6MoneyReal) "
                + " as M6MoneyReal"
                );
            sqlStr.AppendLine(",SUM(a.M7RetainedMoney) as M7RetainedMoney,SUM(a.M7MoneyPre) as M7MoneyPre,SUM(isnull(a.M7ReportingFreeze,0))as M7ReportingFreeze,SUM(a.M7MoneyReal) as M7MoneyReal "
                );
            sqlStr.AppendLine(",SUM(a.M8RetainedMoney) as M8RetainedMoney,SUM(a.M8MoneyPre) as M8MoneyPre,SUM(isnull(a.M8ReportingFreeze,0))as M8ReportingFreeze,SUM(a.M8MoneyReal) as M8MoneyReal"
                );
            sqlStr.AppendLine(",SUM(a.M9RetainedMoney) as M9RetainedMoney,SUM(a.M9MoneyPre) as M9MoneyPre,SUM(isnull(a.M9ReportingFreeze,0))as M9ReportingFreeze,SUM(a.M9MoneyReal) as M9MoneyReal "
                );
            sqlStr.AppendLine(",SUM(a.M10RetainedMoney) as M10RetainedMoney,SUM(a.M10MoneyPre) as M10MoneyPre,SUM(isnull(a.M10ReportingFreeze,0))as M10ReportingFreeze,SUM(a.M10MoneyReal) as M10MoneyReal"
                );
            sqlStr.AppendLine(",SUM(a.M11RetainedMoney) as M11RetainedMoney,SUM(a.M11MoneyPre) as M11MoneyPre,SUM(isnull(a.M11ReportingFreeze,0))as M11ReportingFreeze,SUM(a.M11MoneyReal) as M11MoneyReal"
                );
            sqlStr.AppendLine(",SUM(a.M12RetainedMoney) as M12RetainedMoney,SUM(a.M12MoneyPre) as M12MoneyPre,SUM(isnull(a.M12ReportingFreeze,0))as M12ReportingFreeze,SUM(a.M12MoneyReal) as M12MoneyReal"
                );
            sqlStr.AppendLine(",SUM(a.MonthAllRetained) as MonthAllRetained,SUM(a.MonthAllPre) as MonthAllPre,SUM(isnull(a.MonthAllReportingFreeze,0)) as MonthAllReportingFreeze,SUM(a.MonthAllMoneyReal) as MonthAllMoneyReal "
                );
            sqlStr.AppendLine(" from " + DbName + "..Budget_BudgetDetail a with(nolock)");
            sqlStr.AppendLine(" Right join Wygl_Charge_UfidaSubject d with(nolock) on a.SubjectCode=d.SubjectCode and d.OnYear = '' ");
            sqlStr.AppendLine(" LEFT join " + DbName + "..Budget_BudgetPlan b with(nolock) on a.BudgetPlanID = b.TaskID ");
            // The 'Approved' state is part of the join condition, and the c.TaskID IS NOT NULL
            // test below turns that into a requirement.
            sqlStr.AppendLine(" LEFT join " + DbName + "..BPMInstTasks c with(nolock) on b.TaskID = c.TaskID and c.State='Approved' ");
            sqlStr.AppendLine(" where b.TaskID IS NOT NULL AND c.TaskID IS NOT NULL and b.BudgetYear=@Year " + deStr);
            // displayLayer 4 means all layers: the Layer limit is written only for other values,
            // while @DisplayLayer is bound in either case.
            if (displayLayer != 4)
            {
                sqlStr.AppendLine(" and d.Layer<=@DisplayLayer");
            }
            sqlStr.AppendLine(" group by d.SubjectCode,d.SubjectName,d.id order by d.id");

            ParameterList paras = new ParameterList();
            paras.addParameter("@Year", SqlDbType.Int, 0, year);
            paras.addParameter("@DisplayLayer", SqlDbType.Int, 0, displayLayer);
            DataTable dt = new DataTable();
            DataSource.Query(sqlStr.ToString(), paras, dt);
            return dt;
        }

         /// <summary>
         /// Like the three-argument Summary but with access and status filters: the year is
         /// compared with d.OnYear, plan and task are inner joins, and a join to
         /// System_UserDepartmentRight keeps only plans of departments for which the current
         /// SystemUsers.UserID has a right row. That department id is taken from b.DepartmentID
         /// through the database function Get_StrArrayStrOfIndex with the OU prefix removed.
         /// </summary>
         internal DataTable Summary(int year, string deID, int displayLayer, string ProcessStatusList)
        {
            string deStr = " and (1=0 ";
            if (!string.IsNullOrEmpty(deID))
            {
                string[] arDeID = deID.Split(',');
                foreach (string pID in arDeID)
                {
                    if (!string.IsNullOrEmpty(pID))
                    {
                        deStr += " or b.DepartmentID like  'ObtelixOU://" + EscapeSql(pID) + "-%'";
                    }
                }
                deStr += ")";
            }
            else
            {
                deStr = "";
            }

            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append(
                "select d.id,d.SubjectCode,d.SubjectName as SubjectCodeName,"
                + "SUM(a.M1RetainedMoney) as M1RetainedMoney,SUM(a.M1MoneyPre)as M1MoneyPre,SUM(isnull(a.M1ReportingFreeze,0))as M1ReportingFreeze,SUM(a.M1MoneyReal) as M1MoneyReal"
                );
            sqlStr.Append(" ,SUM(a.M2RetainedMoney) as M2RetainedMoney,SUM(a.M2MoneyPre) as M2MoneyPre,SUM(isnull(a.M2ReportingFreeze,0))as M2ReportingFreeze,SUM(a.M2MoneyReal) as M2MoneyReal"
                );
            sqlStr.Append(",SUM(a.M3RetainedMoney) as M3RetainedMoney,SUM(a.M3MoneyPre) as M3MoneyPre,SUM(isnull(a.M3ReportingFreeze,0))as M3ReportingFreeze,SUM(a.M3MoneyReal) as M3MoneyReal"
                );
            sqlStr.Append(",SUM(a.M4RetainedMoney) as M4RetainedMoney,SUM(a.M4MoneyPre) as M4MoneyPre,SUM(isnull(a.M4ReportingFreeze,0))as M4ReportingFreeze,SUM(a.M4MoneyReal) as M4MoneyReal "
                );
            sqlStr.Append(",SUM(a.M5RetainedMoney) as M5RetainedMoney,SUM(a.M5MoneyPre) as M5MoneyPre,SUM(isnull(a.M5ReportingFreeze,0))as M5ReportingFreeze,SUM(a.M5MoneyReal) "
                + " as M5MoneyReal"
                );
            sqlStr.Append(",SUM(a.M6RetainedMoney) as M6RetainedMoney,SUM(a.M6MoneyPre) as M6MoneyPre,SUM(isnull(a.M6ReportingFreeze,0))as M6ReportingFreeze,SUM(a.M6MoneyReal) "
                + " as M6MoneyReal"
                );
            sqlStr.Append(",SUM(a.M7RetainedMoney) as M7RetainedMoney,SUM(a.M7MoneyPre) as M7MoneyPre,SUM(isnull(a.M7ReportingFreeze,0))as M7ReportingFreeze,SUM(a.M7MoneyReal) as M7MoneyReal "
                );
            sqlStr.Append(",SUM(a.M8RetainedMoney) as M8RetainedMoney,SUM(a.M8MoneyPre) as M8MoneyPre,SUM(isnull(a.M8ReportingFreeze,0))as M8ReportingFreeze,SUM(a.M8MoneyReal) as M8MoneyReal"
                );
            sqlStr.Append(",SUM(a.M9RetainedMoney) as M9RetainedMoney,SUM(a.M9MoneyPre) as M9MoneyPre,SUM(isnull(a.M9ReportingFreeze,0))as M9ReportingFreeze,SUM(a.M9MoneyReal) as M9MoneyReal "
                );
            sqlStr.Append(",SUM(a.M10RetainedMoney) as M10RetainedMoney,SUM(a.M10MoneyPre) as M10MoneyPre,SUM(isnull(a.M10ReportingFreeze,0))as M10ReportingFreeze,SUM(a.M10MoneyReal) as M10MoneyReal"
                );
            sqlStr.Append(",SUM(a.M11RetainedMoney) as M11RetainedMoney,SUM(a.M11MoneyPre) as M11MoneyPre,SUM(isnull(a.M11ReportingFreeze,0))as M11ReportingFreeze,SUM(a.M11MoneyReal) as M11MoneyReal"
                );
            sqlStr.Append(",SUM(a.M12RetainedMoney) as M12RetainedMoney,SUM(a.M12MoneyPre) as M12MoneyPre,SUM(isnull(a.M12ReportingFreeze,0))as M12ReportingFreeze,SUM(a.M12MoneyReal) as M12MoneyReal"
                );
            // The yearly frozen total is built as the sum of the twelve monthly sums, each wrapped
            // in isnull, instead of reading a stored MonthAll column.
            sqlStr.Append(",SUM(a.MonthAllRetained) as MonthAllRetained,SUM(a.MonthAllPre) as MonthAllPre,SUM(isnull(a.M1ReportingFreeze,0))+SUM(isnull(a.M2ReportingFreeze,0))+SUM(isnull(a.M3ReportingFreeze,0))+SUM(isnull(a.M4ReportingFreeze,0))+SUM(isnull(a.M5ReportingFreeze,0))+SUM(isnull(a.M6ReportingFreeze,0))++SUM(isnull(a.M7ReportingFreeze,0))+SUM(isnull(a.M8ReportingFreeze,0))+SUM(isnull(a.M9ReportingFreeze,0))+SUM(isnull(a.M10ReportingFreeze,0))+SUM(isnull(a.M11ReportingFreeze,0))+SUM(isnull(a.M12ReportingFreeze,0)) as MonthAllReportingFreeze"
                );
            // The yearly actual total is built the same way but without isnull, so a single month
            // whose SUM is NULL makes the year total NULL.
            sqlStr.Append(",SUM(a.M1MoneyReal)+SUM(a.M2MoneyReal)+SUM(a.M3MoneyReal)+SUM(a.M4MoneyReal)+SUM(a.M5MoneyReal)+SUM(a.M6MoneyReal)+SUM(a.M7MoneyReal)+SUM(a.M8MoneyReal)+SUM(a.M9MoneyReal)+SUM(a.M10MoneyReal)+SUM(a.M11MoneyReal)+SUM(a.M12MoneyReal) as MonthAllMoneyReal "
                );
            sqlStr.Append(" from " + DbName + "..Budget_BudgetDetail a");
            sqlStr.Append(" Right join Wygl_Charge_UfidaSubject d on a.SubjectCode=d.SubjectCode and d.OnYear = '" + year + "' ");
            sqlStr.Append(" inner join " + DbName + "..Budget_BudgetPlan b on a.BudgetPlanID=b.TaskID");
            sqlStr.Append(" inner join " + DbName + "..BPMInstTasks c on c.TaskID=b.TaskID");
            sqlStr.Append(" inner join System_UserDepartmentRight e on e.UserID=" + SystemUsers.UserID + " and e.DepartmentID=REPLACE(dbo.Get_StrArrayStrOfIndex(b.DepartmentID,'-',1),'ObtelixOU://','')");
            sqlStr.Append(" where 1=1");
            // ProcessStatusList "Approved" or "Running" selects that state alone; any other value,
            // null included, selects both.
            if (ProcessStatusList == "Approved")
            {
                sqlStr.Append(" and c.State in ('Approved')");
            }
            else if (ProcessStatusList == "Running")
            {
                sqlStr.Append(" and c.State in ('Running')");
            }
            else
            {
                sqlStr.Append(" and c.State in ('Approved','Running')");
            }
            sqlStr.Append(" and b.BudgetYear=@Year " + deStr);
            // Written as (d.Layer<=@DisplayLayer or @DisplayLayer=4) so the SQL text stays fixed
            // and the value 4 lifts the layer limit inside the query.
            sqlStr.Append(" and (d.Layer<=@DisplayLayer or @DisplayLayer=4)");

            sqlStr.Append(" group by d.SubjectCode,d.SubjectName,d.id order by d.id");

            ParameterList paras = new ParameterList();
            paras.addParameter("@Year", SqlDbType.Int, 0, year);
            paras.addParameter("@DisplayLayer", SqlDbType.Int, 0, displayLayer);
            DataTable dt = new DataTable();
            DataSource.Query(sqlStr.ToString(), paras, dt);
            return dt;
        }

         /// <summary>
         /// 按部门查询预算汇总和执行情况
         /// </summary>
         /// <param name="year"></param>
         /// <param name="deID"></param>
         /// <param name="startmonth"></param>
         /// <param name="endmonth"></param>
         /// <param name="displayLayer"></param>
         /// <param name="ProcessStatusList"></param>
         /// <returns></returns>
         internal DataTable SummaryByDepartment(int year, string deID, string startmonth, string endmonth, int displayLayer, string ProcessStatusList)
         {
             // Totals per subject and department of retained, planned and actual amounts over a
             // month range of one year. Department and status filters work as in the four-argument
             // Summary, without the user-right join. The subject join uses the year as OnYear, and
             // the comma joins with where a.BudgetPlanID = b.TaskID keep only subjects that have
             // detail rows.
             string deStr = " and (1=0 ";
             if (!string.IsNullOrEmpty(deID))
             {
                 string[] arDeID = deID.Split(',');
                 foreach (string pID in arDeID)
                 {
                     if (!string.IsNullOrEmpty(pID))
                     {
                         deStr += " or b.DepartmentID like  'ObtelixOU://" + EscapeSql(pID) + "-%'";
                     }
                 }
                 deStr += ")";
             }
             else
             {
                 deStr = "";
             }

             //循环起始月和结束月进行预算数的计算
             string numRetainedMoney = "";
             string numMoneyPre = ""; //预算数
             string numMoneyReal = "";//累计执行数
             int sM = PublicFuction.CNullToInt(startmonth);
             int eM = PublicFuction.CNullToInt(endmonth);

             // The month range is inclusive and expands into column sums: startmonth "3" and
             // endmonth "5" produce a.M3MoneyPre + a.M4MoneyPre + a.M5MoneyPre, and likewise for
             // RetainedMoney and MoneyReal. Both must be whole numbers from 1 to 12 with start not
             // above end, since only M1 to M12 columns exist and each SUM needs at least one month
             // inside it.
             for (int i = sM; i <= eM; i++)
             {
                 if (i == sM)
                 {
                     numRetainedMoney = numRetainedMoney + "a.M" + i + "RetainedMoney"; //设定期初结存数
                     numMoneyPre = numMoneyPre + "a.M" + i + "MoneyPre"; //预算数
                     numMoneyReal = numMoneyReal + "a.M" + i + "MoneyReal";//累计执行数
                 }
                 else
                 {
                     numRetainedMoney = numRetainedMoney + " + a.M" + i + "RetainedMoney"; //设定期初结存数
                     numMoneyPre = numMoneyPre + " + a.M" + i + "MoneyPre"; //预算数
                     numMoneyReal = numMoneyReal + " + a.M" + i + "MoneyReal";//累计执行数
                 }
             }

             StringBuilder sqlStr = new StringBuilder();
             sqlStr.Append(" select d.id,d.SubjectCode,d.SubjectName as SubjectCodeName,b.DepartmentID,b.DepartmentName, ");
             // The month expression is added up per row before SUM, so a NULL month in a row makes
             // that row's value NULL and SUM then leaves the row out.
             sqlStr.AppendFormat(" SUM({0}) as RetainedMoney,SUM({1})as MoneyPre,SUM({2}) as MoneyReal ", numRetainedMoney, numMoneyPre, numMoneyReal);
             sqlStr.Append(" from " + DbName + "..Budget_BudgetDetail a");
             sqlStr.Append(" Right join Wygl_Charge_UfidaSubject d on a.SubjectCode=d.SubjectCode and d.OnYear = '" + year + "' ");
             sqlStr.Append(" ," + DbName + "..Budget_BudgetPlan b," + DbName + "..BPMInstTasks c");
             sqlStr.Append(" where a.BudgetPlanID = b.TaskID and b.TaskID = c.TaskID  ");

             if (ProcessStatusList == "Approved")
             {
                 sqlStr.Append(" and c.State in ('Approved')");
             }
             else if (ProcessStatusList == "Running")
             {
                 sqlStr.Append(" and c.State in ('Running')");
             }
             else
             {
                 sqlStr.Append(" and c.State in ('Approved','Running')");
             }
             sqlStr.Append(" and b.BudgetYear=@Year " + deStr);
             sqlStr.Append(" and (d.Layer<=@DisplayLayer or @DisplayLayer=4)");

             // Grouping by department as well as subject gives one row per subject and department
             // pair.
             sqlStr.Append(" group by d.SubjectCode,d.SubjectName,d.id,b.DepartmentName,b.DepartmentID order by d.id");

             ParameterList paras = new ParameterList();
             paras.addParameter("@Year", SqlDbType.Int, 0, year);
             paras.addParameter("@DisplayLayer", SqlDbType.Int, 0, displayLayer);
             DataTable dt = new DataTable();
             DataSource.Query(sqlStr.ToString(), paras, dt);
             return dt;
         }

         /// <summary>
         /// Same per-department rows as SummaryByDepartment, but with subjects joined on an empty
         /// OnYear, followed by one total row per subject across the selected departments, labelled
         /// 合计 with an empty DepartmentID. The second query repeats every filter and only drops the
         /// departments from the grouping.
         /// </summary>
         internal DataTable SummaryByDepartmentV(int year, string deID, string startmonth, string endmonth, int displayLayer, string ProcessStatusList)
        {
            string deStr = " and (1=0 ";
            if (!string.IsNullOrEmpty(deID))
            {
                string[] arDeID = deID.Split(',');
                foreach (string pID in arDeID)
                {
                    if (!string.IsNullOrEmpty(pID))
                    {
                        deStr += " or b.DepartmentID like  'ObtelixOU://" + EscapeSql(pID) + "-%'";
                    }
                }
                deStr += ")";
            }
            else
            {
                deStr = "";
            }

            //循环起始月和结束月进行预算数的计算
            string numRetainedMoney = "";
            string numMoneyPre = ""; //预算数
            string numMoneyReal = "";//累计执行数
            int sM = PublicFuction.CNullToInt(startmonth);
            int eM = PublicFuction.CNullToInt(endmonth);

            for (int i = sM; i <= eM; i++)
            {
                if (i == sM)
                {
                    numRetainedMoney = numRetainedMoney + "a.M" + i + "RetainedMoney"; //设定期初结存数
                    numMoneyPre = numMoneyPre + "a.M" + i + "MoneyPre"; //预算数
                    numMoneyReal = numMoneyReal + "a.M" + i + "MoneyReal";//累计执行数
                }
                else
                {
                    numRetainedMoney = numRetainedMoney + " + a.M" + i + "RetainedMoney"; //设定期初结存数
                    numMoneyPre = numMoneyPre + " + a.M" + i + "MoneyPre"; //预算数
                    numMoneyReal = numMoneyReal + " + a.M" + i + "MoneyReal";//累计执行数
                }
            }

            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append(" select d.id,d.SubjectCode,d.SubjectName as SubjectCodeName,b.DepartmentID,b.DepartmentName, ");
            sqlStr.AppendFormat(" SUM({0}) as RetainedMoney,SUM({1})as MoneyPre,SUM({2}) as MoneyReal ", numRetainedMoney, numMoneyPre, numMoneyReal);
            sqlStr.Append(" from " + DbName + "..Budget_BudgetDetail a");
            sqlStr.Append(" Right join Wygl_Charge_UfidaSubject d on a.SubjectCode=d.SubjectCode and d.OnYear = '' ");
            sqlStr.Append(" ," + DbName + "..Budget_BudgetPlan b," + DbName + "..BPMInstTasks c");
            sqlStr.Append(" where a.BudgetPlanID = b.TaskID and b.TaskID = c.TaskID  ");

            if (ProcessStatusList == "Approved")
            {
                sqlStr.Append(" and c.State in ('Approved')");
            }
            else if (ProcessStatusList == "Running")
            {
                sqlStr.Append(" and c.State in ('Running')");
            }
            else
            {
                sqlStr.Append(" and c.State in ('Approved','Running')");
            }
            sqlStr.Append(" and b.BudgetYear=@Year " + deStr);
            sqlStr.Append(" and (d.Layer<=@DisplayLayer or @DisplayLayer=4)");

            sqlStr.Append(" group by d.SubjectCode,d.SubjectName,d.id,b.DepartmentName,b.DepartmentID order by d.id");

            ParameterList paras = new ParameterList();
            paras.addParameter("@Year", SqlDbType.Int, 0, year);
            paras.addParameter("@DisplayLayer", SqlDbType.Int, 0, displayLayer);
            DataTable tab1 = new DataTable();
            DataSource.Query(sqlStr.ToString(), paras, tab1);

            // The builder is cleared and reused; the month expressions and deStr built above feed
            // both queries, so both cover the same months and departments.
            sqlStr.Clear();
            sqlStr.Append(" select d.id,d.SubjectCode,d.SubjectName as SubjectCodeName,'' as DepartmentID,'合计' as DepartmentName, ");
            sqlStr.AppendFormat(" SUM({0}) as RetainedMoney,SUM({1})as MoneyPre,SUM({2}) as MoneyReal ", numRetainedMoney, numMoneyPre, numMoneyReal);
            sqlStr.Append(" from " + DbName + "..Budget_BudgetDetail a");
            sqlStr.Append(" Right join Wygl_Charge_UfidaSubject d on a.SubjectCode=d.SubjectCode and d.OnYear = '' ");
            sqlStr.Append(" ," + DbName + "..Budget_BudgetPlan b," + DbName + "..BPMInstTasks c");
            sqlStr.Append(" where a.BudgetPlanID = b.TaskID and b.TaskID = c.TaskID  ");

            if (ProcessStatusList == "Approved")
            {
                sqlStr.Append(" and c.State in ('Approved')");
            }
            else if (ProcessStatusList == "Running")
            {
                sqlStr.Append(" and c.State in ('Running')");
            }
            else
            {
                sqlStr.Append(" and c.State in ('Approved','Running')");
            }
            sqlStr.Append(" and b.BudgetYear=@Year " + deStr);
            sqlStr.Append(" and (d.Layer<=@DisplayLayer or @DisplayLayer=4)");
            sqlStr.Append(" group by d.SubjectCode,d.SubjectName,d.id order by d.id");

            // A fresh ParameterList is built for the second query with the same values.
            ParameterList paras2 = new ParameterList();
            paras2.addParameter("@Year", SqlDbType.Int, 0, year);
            paras2.addParameter("@DisplayLayer", SqlDbType.Int, 0, displayLayer);
            DataTable tab2 = new DataTable();
            DataSource.Query(sqlStr.ToString(), paras2, tab2);

            // Merge adds the 合计 rows from tab2 to tab1, so the caller receives department rows and
            // total rows in one table.
            tab1.Merge(tab2);
            return tab1;
        }

        /// <summary>
        /// Writes planned values for a plan while freezing, creating missing rows. For each record
        /// an if not exists block first inserts an empty row (SubjectCodeID 0, empty name), so the
        /// update that follows always finds one. Keys containing AdjustMoney are added to their
        /// column and every other key overwrites its column: { SubjectCode 6601, M4AdjustMoney 50,
        /// M4BudgetingFreeze 1 } gives [M4AdjustMoney]+=50, [M4BudgetingFreeze]=1.
        /// </summary>
        internal ReturnCode FreezeBudgetDetail(List<Hashtable> recordList, int planID, bool fromBPM)
        {
            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append("set xact_abort on begin transaction \n");
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable dis = recordList[i];
                string subjectCode = dis["SubjectCode"].ToString();
                // Only SubjectCode is removed here; any other key, a BudgetPlanID one included, is
                // treated as a column and written.
                dis.Remove("SubjectCode");

                System.Collections.IDictionaryEnumerator kEnu = dis.GetEnumerator();
                sqlStr.Append("if not exists(select 1 from " + DbName + "..Budget_BudgetDetail where BudgetPlanID=" + planID);
                sqlStr.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("')");
                sqlStr.Append(" begin\n");
                sqlStr.Append(" insert into " + DbName + "..Budget_BudgetDetail(BudgetPlanID,SubjectCode,SubjectCodeID,SubjectCodeName)");
                sqlStr.Append("values(" + planID + ",'" + EscapeSql(subjectCode) + "',0,'')\n");
                sqlStr.Append("end \n");

                sqlStr.Append("update " + DbName + "..").Append(this.TableName).Append(" set");
                while (kEnu.MoveNext())
                {
                    // IndexOf is case-sensitive, so only keys spelled with AdjustMoney exactly
                    // take the += path.
                    if (kEnu.Key.ToString().IndexOf("AdjustMoney") > -1)
                    {
                        sqlStr.Append(" " + QuoteColumn(kEnu.Key.ToString()) + "+=");
                        sqlStr.Append(SqlNumber(kEnu.Value) + ",");
                    }
                    else
                    {
                        sqlStr.Append(" " + QuoteColumn(kEnu.Key.ToString()) + "=");
                        sqlStr.Append(SqlNumber(kEnu.Value) + ",");
                    }
                }
                sqlStr.Append(" [UpdateDate]=getdate() ");
                sqlStr.Append(" where BudgetPlanID=").Append(planID);
                sqlStr.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("'\n");
            }
            sqlStr.Append(" commit transaction");
            // Note the inverted test: fromBPM false uses DataSource, true uses BPMDataSource.
            if (!fromBPM)
            {
                return (DataSource.Execute(sqlStr.ToString()));
            }
            else
            {
                return (BPMDataSource.Execute(sqlStr.ToString()));
            }
        }
        /// <summary>
        /// Releases a freeze and applies the change in one pass: keys containing BudgetingFreeze
        /// are overwritten, keys containing AdjustMoney are subtracted and every other key is
        /// added. { M6BudgetingFreeze 0, M6AdjustMoney 50, M6MoneyPre 50 } gives
        /// [M6BudgetingFreeze]=0, [M6AdjustMoney]-=50, [M6MoneyPre]+=50. No rows are inserted, so a
        /// subject without a row for the plan stays unchanged.
        /// </summary>
        public ReturnCode UnFreezeAndModifyBudgetDetail(List<Hashtable> recordList, int planID, bool fromBPM)
        {
            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append("set xact_abort on begin transaction \n");
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable dis = recordList[i];
                string subjectCode = dis["SubjectCode"].ToString();
                dis.Remove("SubjectCode");

                System.Collections.IDictionaryEnumerator kEnu = dis.GetEnumerator();
                sqlStr.Append("update " + DbName + "..").Append(this.TableName).Append(" set");

                while (kEnu.MoveNext())
                {
                    // BudgetingFreeze is tested first, so a key containing both names takes the
                    // overwrite path.
                    if (kEnu.Key.ToString().IndexOf("BudgetingFreeze") > -1)
                    {
                        sqlStr.Append(" " + QuoteColumn(kEnu.Key.ToString()) + "=");
                        sqlStr.Append(SqlNumber(kEnu.Value) + ",");
                    }
                    else if (kEnu.Key.ToString().IndexOf("AdjustMoney") > -1)
                    {
                        sqlStr.Append(" " + QuoteColumn(kEnu.Key.ToString()) + "-=");
                        sqlStr.Append(SqlNumber(kEnu.Value) + ",");
                    }
                    else
                    {
                        sqlStr.Append(" " + QuoteColumn(kEnu.Key.ToString()) + "+=");
                        sqlStr.Append(SqlNumber(kEnu.Value) + ",");
                    }
                }
                sqlStr.Append(" [UpdateDate]=getdate() ");
                sqlStr.Append(" where BudgetPlanID=").Append(planID);
                sqlStr.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("'\n");
            }
            sqlStr.Append("commit transaction");
            if (!fromBPM)
            {
                return (DataSource.Execute(sqlStr.ToString()));
            }
            else
            {
                return (BPMDataSource.Execute(sqlStr.ToString()));
            }
        }

        /// <summary>
        /// 脱冻
        /// </summary>
        /// <param name="recordList"></param>
        /// <param name="planID"></param>
        /// <param name="fromBPM"></param>
        /// <returns></returns>
        internal ReturnCode UnFreezeBudgetDetail(List<Hashtable> recordList, int planID, bool fromBPM)
        {
            // Drops a freeze without applying it: AdjustMoney keys are subtracted, undoing the +=
            // of FreezeBudgetDetail for the same amounts, and all other keys overwrite their
            // columns, for example resetting a BudgetingFreeze value.
            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append("set xact_abort on begin transaction \n");
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable dis = recordList[i];
                string subjectCode = dis["SubjectCode"].ToString();
                dis.Remove("SubjectCode");

                System.Collections.IDictionaryEnumerator kEnu = dis.GetEnumerator();
                sqlStr.Append("update " + DbName + "..").Append(this.TableName).Append(" set");

                while (kEnu.MoveNext())
                {
                    if (kEnu.Key.ToString().IndexOf("AdjustMoney") > -1)
                    {
                        sqlStr.Append(" " + QuoteColumn(kEnu.Key.ToString()) + "-=");
                        sqlStr.Append(SqlNumber(kEnu.Value) + ",");
                    }
                    else
                    {
                        sqlStr.Append(" " + QuoteColumn(kEnu.Key.ToString()) + "=");
                        sqlStr.Append(SqlNumber(kEnu.Value) + ",");
                    }
                }
                sqlStr.Append(" [UpdateDate]=getdate() ");
                sqlStr.Append(" where BudgetPlanID=").Append(planID);
                sqlStr.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("'\n");
            }
            sqlStr.Append("commit transaction");
            if (!fromBPM)
            {
                return (DataSource.Execute(sqlStr.ToString()));
            }
            else
            {
                return (BPMDataSource.Execute(sqlStr.ToString()));
            }
        }

        /// <summary>
        /// Subtracts every key's amount from its own column, with no renaming and no special keys:
        /// { M1MoneyPre 100 } writes [M1MoneyPre]-=100 on the plan's row for that subject.
        /// </summary>
        internal ReturnCode UndoModifyBudgetDetail(List<Hashtable> recordList, int planID, bool fromBPM)
        {
            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append("set xact_abort on begin transaction \n");
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable dis = recordList[i];
                string subjectCode = dis["SubjectCode"].ToString();
                dis.Remove("SubjectCode");

                System.Collections.IDictionaryEnumerator kEnu = dis.GetEnumerator();
                sqlStr.Append("update " + DbName + "..").Append(this.TableName).Append(" set");

                while (kEnu.MoveNext())
                {
                    sqlStr.Append(" " + QuoteColumn(kEnu.Key.ToString()) + "-=");
                    sqlStr.Append(SqlNumber(kEnu.Value) + ",");
                }
                sqlStr.Append(" [UpdateDate]=getdate() ");
                sqlStr.Append(" where BudgetPlanID=").Append(planID);
                sqlStr.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("'\n");
            }
            sqlStr.Append("commit transaction");
            if (!fromBPM)
            {
                return (DataSource.Execute(sqlStr.ToString()));
            }
            else
            {
                return (BPMDataSource.Execute(sqlStr.ToString()));
            }
        }

        /// <summary>
        /// Returns the subject with exactly this code in the plan's year, left-joined with the
        /// plan's detail row for it.
        /// </summary>
        internal DataTable FindByCodeAndBudgetPlan(int budgetPlanID, string subjectCode)
        {
            string condition = " And a.BudgetPlanID=" + budgetPlanID + " where s.SubjectCode = '" + EscapeSql(subjectCode) + "'";
            return Query(condition, budgetPlanID);
        }

        /// <summary>
        /// Direct children only: subjects whose ParentCode equals parentCode, not deeper
        /// descendants and not the parent itself.
        /// </summary>
        internal DataTable FindByParentCodeAndBudgetPlan(int budgetPlanID, string parentCode)
        {
            string condition = " And a.BudgetPlanID=" + budgetPlanID + " where s.ParentCode = '" + EscapeSql(parentCode) + "'";
            return Query(condition, budgetPlanID);
        }

        internal DataTable FindByParentCodeAndBudgetPlanIsContailSelf(int budgetPlanID, string parentCode)
        {
            // Both tests sit in one parenthesised OR, so the year filter Query appends with and
            // applies to the children and to the parent alike.
            string condition = " And a.BudgetPlanID=" + budgetPlanID + " where (s.ParentCode = '" + EscapeSql(parentCode) + "' " 
                + "or s.SubjectCode = '" + EscapeSql(parentCode) + "') " ;
            return Query(condition, budgetPlanID);
        }

        /// <summary>
        /// Filters by code prefix using the most specific of three levels: parentCode3 when set,
        /// else parentCode2, else parentCode, with "" and "0" meaning unset. ("66", "6601", "0")
        /// filters SubjectCode like '6601%'; when none is set every subject of the plan's year is
        /// returned.
        /// </summary>
        internal DataTable FindByParentCodeAndBudgetPlanIsContailSelf(int budgetPlanID, string parentCode,string parentCode2,string parentCode3)
        {
            string condition = " And a.BudgetPlanID=" + budgetPlanID + " where 1=1 " ;

            if (parentCode3 != "" && parentCode3 != "0")
            {
                condition = condition + " and s.SubjectCode like '" + EscapeSql(parentCode3) + "%' " ;
            }
            else if  (parentCode2 != "" && parentCode2 != "0")
            {
                condition = condition + " and s.SubjectCode like '" + EscapeSql(parentCode2) + "%' " ;
            }
            else if  (parentCode != "" && parentCode != "0")
            {
                condition = condition + " and s.SubjectCode like '" + EscapeSql(parentCode) + "%' " ;
            }

            return Query(condition, budgetPlanID);
        }

        /// <summary>
        /// Runs Budget_DepartIncomePaySummary and adds three ratio columns to each row, rounded to
        /// four places by Math.Round's default to-even rule; a zero planned value gives 0 instead
        /// of dividing. BudgetYear is sent as VarChar(10).
        /// </summary>
        public DataTable GetDepartIncomeAndPay(string departmentID, int budgetYear)
        {
            ParameterList sqlPara = new ParameterList();
            sqlPara.addParameter("@DepartmentID", SqlDbType.VarChar, 1000, departmentID);
            sqlPara.addParameter("@BudgetYear", SqlDbType.VarChar, 10, budgetYear);
            DataTable dt = new DataTable();
            DataSource.RunProc("Budget_DepartIncomePaySummary", sqlPara, dt);

            // Columns are added before the loop, so they exist even when the procedure returns no
            // rows.
            if (dt != null)
            {
                dt.Columns.Add("IncomePercent", typeof(decimal));
                dt.Columns.Add("PayPercent", typeof(decimal));
                dt.Columns.Add("ProfitPercent", typeof(decimal));

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    decimal TotalIncomePre = PublicFuction.CNullToDec(dt.Rows[i]["TotalIncomePre"]);
                    // IncomePercent is TotalIncomeReal divided by TotalIncomePre: 80 actual
                    // against 200 planned gives 0.4000. PayPercent below follows the same rule
                    // with the pay columns.
                    if (TotalIncomePre == 0)
                        dt.Rows[i]["IncomePercent"] = 0.00M;
                    else
                        dt.Rows[i]["IncomePercent"] = Math.Round(PublicFuction.CNullToDec(dt.Rows[i]["TotalIncomeReal"]) / TotalIncomePre, 4);

                    decimal TotalPayPre = PublicFuction.CNullToDec(dt.Rows[i]["TotalPayPre"]);
                    if (TotalPayPre == 0)
                        dt.Rows[i]["PayPercent"] = 0.00M;
                    else
                        dt.Rows[i]["PayPercent"] = Math.Round(PublicFuction.CNullToDec(dt.Rows[i]["TotalPayReal"]) / TotalPayPre, 4);

                    decimal TotalProfitPre = PublicFuction.CNullToDec(dt.Rows[i]["TotalProfitPre"]);
                    if (TotalProfitPre == 0)
                        dt.Rows[i]["ProfitPercent"] = 0.00M;
                    else
                    {
                        decimal TotalProfitReal = PublicFuction.CNullToDec(dt.Rows[i]["TotalProfitReal"]);
                        // ProfitPercent subtracts pre minus |pre|, which is 0 for a positive plan
                        // and twice the plan for a negative one, then divides by |pre|. Plan 100
                        // with actual 60 gives 0.6. Plan -100 with actual -50 gives (-50 + 200) /
                        // 100 = 1.5, and actual -100 gives 1.0, so meeting a negative plan exactly
                        // still scores 1.
                        dt.Rows[i]["ProfitPercent"] = Math.Round((TotalProfitReal - (TotalProfitPre - Math.Abs(TotalProfitPre))) / Math.Abs(TotalProfitPre), 4);
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Runs Budget_SummaryTotalMoneyBySubjectCode for a department and year and returns its
        /// table unchanged.
        /// </summary>
        public DataTable GetSubjectTotalDetail(string departmentID, int budgetYear)
        {
            ParameterList sqlPara = new ParameterList();
            sqlPara.addParameter("@DepartmentID", SqlDbType.VarChar, 1000, departmentID);
            sqlPara.addParameter("@BudgetYear", SqlDbType.VarChar, 10, budgetYear);
            DataTable dt = new DataTable();
            DataSource.RunProc("Budget_SummaryTotalMoneyBySubjectCode", sqlPara, dt);

            return dt;
        }

        /// <summary>
        /// 按照选择的声明计划对预算科目总金额进行
        /// </summary>
        /// <param name="departmentID"></param>
        /// <param name="budgetYear"></param>
        /// <param name="BudgetPlanList"></param>
        /// <returns></returns>
        public DataTable GetSubjectTotalDetail(string departmentID, int budgetYear,string BudgetPlanList)
        {
            // Same procedure with an extra @BudgetPlanList of up to 4000 characters; the shorter
            // overload does not send that parameter at all.
            ParameterList sqlPara = new ParameterList();
            sqlPara.addParameter("@DepartmentID", SqlDbType.VarChar, 1000, departmentID);
            sqlPara.addParameter("@BudgetYear", SqlDbType.VarChar, 10, budgetYear);
            sqlPara.addParameter ("@BudgetPlanList" , SqlDbType.VarChar, 4000, BudgetPlanList);
            DataTable dt = new DataTable();
            DataSource.RunProc("Budget_SummaryTotalMoneyBySubjectCode", sqlPara, dt);

            return dt;
        }

        /// <summary>
        /// Planned against applied amounts per subject of approved plans in one year, read from the
        /// BPMDBSetting.DBName database rather than DbName, with subjects of an empty OnYear.
        /// Thirteen PreApplyedDiff columns are then computed in C# as planned minus applied, one
        /// per month and one for the year.
        /// </summary>
        public DataTable ApplyedMoenySummary(int year, string bpmDeID, int displayLayer)
        {
            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append("select d.id,d.SubjectCode,d.SubjectName ,SUM(a.M1MoneyPre)as M1MoneyPre,SUM(a.M1ApplyedMoney) as M1ApplyedMoney");
            sqlStr.Append(" ,SUM(a.M2MoneyPre)as M2MoneyPre,SUM(a.M2ApplyedMoney) as M2ApplyedMoney");
            sqlStr.Append(",SUM(a.M3MoneyPre)as M3MoneyPre,SUM(a.M3ApplyedMoney) as M3ApplyedMoney");
            sqlStr.Append(",SUM(a.M4MoneyPre) as M4MoneyPre,SUM(a.M4ApplyedMoney) as M4ApplyedMoney ");
            sqlStr.Append(",SUM(a.M5MoneyPre) as M5MoneyPre,SUM(a.M5ApplyedMoney)  as M5ApplyedMoney");
            sqlStr.Append(",SUM(a.M6MoneyPre) as M6MoneyPre,SUM(a.M6ApplyedMoney)  as M6ApplyedMoney");
            sqlStr.Append(",SUM(a.M7MoneyPre) as M7MoneyPre,SUM(a.M7ApplyedMoney) as M7ApplyedMoney ");
            sqlStr.Append(",SUM(a.M8MoneyPre) as M8MoneyPre,SUM(a.M8ApplyedMoney) as M8ApplyedMoney");
            sqlStr.Append(",SUM(a.M9MoneyPre) as M9MoneyPre,SUM(a.M9ApplyedMoney) as M9ApplyedMoney ");
            sqlStr.Append(",SUM(a.M10MoneyPre) as M10MoneyPre,SUM(a.M10ApplyedMoney) as M10ApplyedMoney");
            sqlStr.Append(",SUM(a.M11MoneyPre) as M11MoneyPre,SUM(a.M11ApplyedMoney) as M11ApplyedMoney");
            sqlStr.Append(",SUM(a.M12MoneyPre) as M12MoneyPre,SUM(a.M12ApplyedMoney) as M12ApplyedMoney");
            sqlStr.Append(",SUM(a.MonthAllPre) as MonthAllMoneyPre,SUM(a.MonthAllApplyedMoney) as MonthAllApplyedMoney ");
            sqlStr.Append(" from " + BPMDBSetting.DBName + "..Budget_BudgetDetail a");
            sqlStr.Append(" Right join Wygl_Charge_UfidaSubject d on a.SubjectCode=d.SubjectCode and d.OnYear = '' ");
            sqlStr.Append(" ," + BPMDBSetting.DBName + "..Budget_BudgetPlan b," + BPMDBSetting.DBName + "..BPMInstTasks c");
            sqlStr.Append(" where a.BudgetPlanID = b.TaskID and b.TaskID = c.TaskID and c.State='Approved'");
            // An empty @DepartmentID matches every plan through @DepartmentID=''; otherwise
            // DepartmentID must start with the parameter.
            sqlStr.Append(" and b.BudgetYear=@Year and (b.DepartmentID like  @DepartmentID + '%' or @DepartmentID='')");
            sqlStr.Append(" and (d.Layer<=@DisplayLayer or @DisplayLayer=4)");
            sqlStr.Append(" group by d.SubjectCode,d.SubjectName,d.id order by d.id");
            // A bare department id such as 12 becomes '<OU prefix>12-', so the LIKE above matches
            // that department's ids; an id that already starts with the prefix is used as given.
            // bpmDeID must not be null, and the parameter size follows its adjusted length.
            if (bpmDeID != "" && bpmDeID.IndexOf("ObtelixOU") != 0)
            {
                bpmDeID = "ObtelixOU://" + bpmDeID + "-";
            }

            ParameterList paras = new ParameterList();
            paras.addParameter("@Year", SqlDbType.Int, 0, year);
            paras.addParameter("@DepartmentID", SqlDbType.VarChar, bpmDeID.Length + 1, bpmDeID);
            paras.addParameter("@DisplayLayer", SqlDbType.Int, 0, displayLayer);
            DataTable dt = new DataTable();
            DataSource.Query(sqlStr.ToString(), paras, dt);
            // The difference columns are added after the query, so they exist even when no rows
            // come back.
            dt.Columns.Add("M1PreApplyedDiff", typeof(decimal));
            dt.Columns.Add("M2PreApplyedDiff", typeof(decimal));
            dt.Columns.Add("M3PreApplyedDiff", typeof(decimal));
            dt.Columns.Add("M4PreApplyedDiff", typeof(decimal));
            dt.Columns.Add("M5PreApplyedDiff", typeof(decimal));
            dt.Columns.Add("M6PreApplyedDiff", typeof(decimal));
            dt.Columns.Add("M7PreApplyedDiff", typeof(decimal));
            dt.Columns.Add("M8PreApplyedDiff", typeof(decimal));
            dt.Columns.Add("M9PreApplyedDiff", typeof(decimal));
            dt.Columns.Add("M10PreApplyedDiff", typeof(decimal));
            dt.Columns.Add("M11PreApplyedDiff", typeof(decimal));
            dt.Columns.Add("M12PreApplyedDiff", typeof(decimal));
            dt.Columns.Add("MonthAllPreApplyedDiff", typeof(decimal));
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // M1MoneyPre 500 and M1ApplyedMoney 320 give M1PreApplyedDiff 180; NULL sums pass
                // through CNullToDec before the subtraction.
                dt.Rows[i]["M1PreApplyedDiff"] = PublicFuction.CNullToDec(dt.Rows[i]["M1MoneyPre"]) - PublicFuction.CNullToDec(dt.Rows[i]["M1ApplyedMoney"]);
                dt.Rows[i]["M2PreApplyedDiff"] = PublicFuction.CNullToDec(dt.Rows[i]["M2MoneyPre"]) - PublicFuction.CNullToDec(dt.Rows[i]["M2ApplyedMoney"]);
                dt.Rows[i]["M3PreApplyedDiff"] = PublicFuction.CNullToDec(dt.Rows[i]["M3MoneyPre"]) - PublicFuction.CNullToDec(dt.Rows[i]["M3ApplyedMoney"]);
                dt.Rows[i]["M4PreApplyedDiff"] = PublicFuction.CNullToDec(dt.Rows[i]["M4MoneyPre"]) - PublicFuction.CNullToDec(dt.Rows[i]["M4ApplyedMoney"]);
                dt.Rows[i]["M5PreApplyedDiff"] = PublicFuction.CNullToDec(dt.Rows[i]["M5MoneyPre"]) - PublicFuction.CNullToDec(dt.Rows[i]["M5ApplyedMoney"]);
                dt.Rows[i]["M6PreApplyedDiff"] = PublicFuction.CNullToDec(dt.Rows[i]["M6MoneyPre"]) - PublicFuction.CNullToDec(dt.Rows[i]["M6ApplyedMoney"]);
                dt.Rows[i]["M7PreApplyedDiff"] = PublicFuction.CNullToDec(dt.Rows[i]["M7MoneyPre"]) - PublicFuction.CNullToDec(dt.Rows[i]["M7ApplyedMoney"]);
                dt.Rows[i]["M8PreApplyedDiff"] = PublicFuction.CNullToDec(dt.Rows[i]["M8MoneyPre"]) - PublicFuction.CNullToDec(dt.Rows[i]["M8ApplyedMoney"]);
                dt.Rows[i]["M9PreApplyedDiff"] = PublicFuction.CNullToDec(dt.Rows[i]["M9MoneyPre"]) - PublicFuction.CNullToDec(dt.Rows[i]["M9ApplyedMoney"]);
                dt.Rows[i]["M10PreApplyedDiff"] = PublicFuction.CNullToDec(dt.Rows[i]["M10MoneyPre"]) - PublicFuction.CNullToDec(dt.Rows[i]["M10ApplyedMoney"]);
                dt.Rows[i]["M11PreApplyedDiff"] = PublicFuction.CNullToDec(dt.Rows[i]["M11MoneyPre"]) - PublicFuction.CNullToDec(dt.Rows[i]["M11ApplyedMoney"]);
                dt.Rows[i]["M12PreApplyedDiff"] = PublicFuction.CNullToDec(dt.Rows[i]["M12MoneyPre"]) - PublicFuction.CNullToDec(dt.Rows[i]["M12ApplyedMoney"]);
                dt.Rows[i]["MonthAllPreApplyedDiff"] = PublicFuction.CNullToDec(dt.Rows[i]["MonthAllMoneyPre"]) - PublicFuction.CNullToDec(dt.Rows[i]["MonthAllApplyedMoney"]);
            }
            return dt;
        }

        /// <summary>
        /// Totals per subject, monthly and for the year, of one plan, with the id bound as BIGINT.
        /// The where on a.BudgetPlanID removes subjects without detail in that plan despite the
        /// right join.
        /// </summary>
        internal DataTable Summary(long budgetPlanID)
        {
            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append("select d.id,d.SubjectCode,d.SubjectName as SubjectCodeName,SUM(a.M1RetainedMoney) as M1RetainedMoney,SUM(a.M1MoneyPre)as M1MoneyPre,SUM(a.M1MoneyReal) as M1MoneyReal");
            sqlStr.Append(" ,SUM(a.M2RetainedMoney) as M2RetainedMoney,SUM(a.M2MoneyPre) as M2MoneyPre,SUM(a.M2MoneyReal) as M2MoneyReal");
            sqlStr.Append(",SUM(a.M3RetainedMoney) as M3RetainedMoney,SUM(a.M3MoneyPre) as M3MoneyPre,SUM(a.M3MoneyReal) as M3MoneyReal");
            sqlStr.Append(",SUM(a.M4RetainedMoney) as M4RetainedMoney,SUM(a.M4MoneyPre) as M4MoneyPre,SUM(a.M4MoneyReal) as M4MoneyReal ");
            sqlStr.Append(",SUM(a.M5RetainedMoney) as M5RetainedMoney,SUM(a.M5MoneyPre) as M5MoneyPre,SUM(a.M5MoneyReal)  as M5MoneyReal");
            sqlStr.Append(",SUM(a.M6RetainedMoney) as M6RetainedMoney,SUM(a.M6MoneyPre) as M6MoneyPre,SUM(a.M6MoneyReal)  as M6MoneyReal");
            sqlStr.Append(",SUM(a.M7RetainedMoney) as M7RetainedMoney,SUM(a.M7MoneyPre) as M7MoneyPre,SUM(a.M7MoneyReal) as M7MoneyReal ");
            sqlStr.Append(",SUM(a.M8RetainedMoney) as M8RetainedMoney,SUM(a.M8MoneyPre) as M8MoneyPre,SUM(a.M8MoneyReal) as M8MoneyReal");
            sqlStr.Append(",SUM(a.M9RetainedMoney) as M9RetainedMoney,SUM(a.M9MoneyPre) as M9MoneyPre,SUM(a.M9MoneyReal) as M9MoneyReal ");
            sqlStr.Append(",SUM(a.M10RetainedMoney) as M10RetainedMoney,SUM(a.M10MoneyPre) as M10MoneyPre,SUM(a.M10MoneyReal) as M10MoneyReal");
            sqlStr.Append(",SUM(a.M11RetainedMoney) as M11RetainedMoney,SUM(a.M11MoneyPre) as M11MoneyPre,SUM(a.M11MoneyReal) as M11MoneyReal");
            sqlStr.Append(",SUM(a.M12RetainedMoney) as M12RetainedMoney,SUM(a.M12MoneyPre) as M12MoneyPre,SUM(a.M12MoneyReal) as M12MoneyReal");
            sqlStr.Append(",SUM(a.MonthAllRetained) as MonthAllRetained,SUM(a.MonthAllPre) as MonthAllPre,SUM(a.MonthAllMoneyReal) as MonthAllMoneyReal ");
            sqlStr.Append(" from " + (DbName + "..Budget_BudgetDetail") + " a");
            sqlStr.Append(" Right join Wygl_Charge_UfidaSubject d on a.SubjectCode=d.SubjectCode and d.OnYear = '' ");
            sqlStr.Append(" where a.BudgetPlanID = @budgetPlanID  ");
            sqlStr.Append(" group by d.SubjectCode,d.SubjectName,d.id order by d.id");

            ParameterList paras = new ParameterList();
            paras.addParameter("@budgetPlanID ", SqlDbType.BigInt, 8, budgetPlanID);
            DataTable dt = new DataTable();
            DataSource.Query(sqlStr.ToString(), paras, dt);
            return dt;
        }

        /// <summary>
        /// Deletes every Budget_ExpenseReportDetail row in the DbName database whose SubjectCode is
        /// NULL or empty, across all tasks; the ReturnCode is discarded.
        /// </summary>
        public void DeleteNull()
        {
            string sql = " DELETE from " + (DbName + "..Budget_ExpenseReportDetail") + " WHERE  ISNULL(SubjectCode,'')='' ";
            DataSource.Execute(sql);
        }
        #region 借支功能
        /// <summary>
        /// Loan counterpart of ExpenseReportStart without the parameter switch or detail lines:
        /// each record's ReportMoney keys are added to ReportingFreeze on the row's plan, then the
        /// loan detail rows of obj.TaskID still at BudgetPlanID 0 take planID, all in one
        /// transaction run through DataSource.
        /// </summary>
        internal ReturnCode ExpenseReportStart(List<Hashtable> recordList, int planID, BudgetLoanDto obj)
        {
            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append("set xact_abort on begin transaction ");
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable dis = recordList[i];
                string subjectCode = dis["SubjectCode"].ToString();
                dis.Remove("SubjectCode");

                // As in the expense-report methods, SubjectCode and a non-empty BudgetPlanID are
                // removed from the caller's Hashtable, and only a value other than "0" redirects
                // the row to another plan.
                string planID_old = PublicFuction.CNullToStr(dis["BudgetPlanID"]);
                if (planID_old != "")
                {
                    dis.Remove("BudgetPlanID");
                }
                int planID_curr = planID;
                if (planID_old != "" && planID_old != "0")
                {
                    planID_curr = Convert.ToInt32(planID_old);
                }

                System.Collections.IDictionaryEnumerator kEnu = dis.GetEnumerator();
                sqlStr.Append("update " + DbName + "..").Append(this.TableName).Append(" set");

                while (kEnu.MoveNext())
                {
                    string filedName = kEnu.Key.ToString().Replace("ReportMoney", "ReportingFreeze");
                    sqlStr.Append("\n " + QuoteColumn(filedName) + "+=");
                    sqlStr.Append(SqlNumber(kEnu.Value) + ",");
                }
                sqlStr.Append(" UpdateDate=getdate() ");
                sqlStr.Append(" where BudgetPlanID=").Append(planID_curr);
                sqlStr.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("' ");
            }
            // Loan detail rows that already carry a plan keep it; only rows at 0 are assigned
            // planID.
            sqlStr.Append("  update " + BPMDBSetting.DBName + "..Budget_LoanDetail set BudgetPlanID=").Append(planID);
            sqlStr.Append(" where TaskID=").Append(obj.TaskID);
            sqlStr.Append(" and BudgetPlanID=0 ");
            sqlStr.Append("commit transaction ");

            return DataSource.Execute(sqlStr.ToString());
        }
        /// <summary>
        /// Undoes the loan freeze with the same ReportMoney-to-ReportingFreeze renaming but -=, so
        /// passing the records given to the loan ExpenseReportStart returns those columns to their
        /// earlier values. fromBPM picks BPMDataSource or DataSource for the single script.
        /// </summary>
        internal ReturnCode UnFreezeExpenseReportData(List<Hashtable> recordList, int planID, int taskID, bool fromBPM, BudgetLoanDto obj)
        {
            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append("set xact_abort on begin transaction ");
            for (int i = 0; i < recordList.Count; i++)
            {
                Hashtable dis = recordList[i];
                string subjectCode = dis["SubjectCode"].ToString();
                dis.Remove("SubjectCode");

                string planID_old = PublicFuction.CNullToStr(dis["BudgetPlanID"]);
                if (planID_old != "")
                {
                    dis.Remove("BudgetPlanID");
                }
                int planID_curr = planID;
                if (planID_old != "" && planID_old != "0")
                {
                    planID_curr = Convert.ToInt32(planID_old);
                }

                System.Collections.IDictionaryEnumerator kEnu = dis.GetEnumerator();
                sqlStr.Append("update " + DbName + "..").Append(this.TableName).Append(" set");
                while (kEnu.MoveNext())
                {
                    string filedNameReport = kEnu.Key.ToString().Replace("ReportMoney", "ReportingFreeze");
                    sqlStr.Append("\n " + QuoteColumn(filedNameReport) + "-=");
                    sqlStr.Append(SqlNumber(kEnu.Value) + ",");
                }
                sqlStr.Append(" UpdateDate=getdate() ");
                sqlStr.Append(" where BudgetPlanID=").Append(planID_curr);
                sqlStr.Append(" and SubjectCode='").Append(EscapeSql(subjectCode)).Append("' ");
            }
            sqlStr.Append("commit transaction ");

            ReturnCode rc;
            if (fromBPM)
            {
                rc = BPMDataSource.Execute(sqlStr.ToString());
            }
            else
            {
                rc = DataSource.Execute(sqlStr.ToString());
            }
            return rc;
        }
        #endregion
    }
}
