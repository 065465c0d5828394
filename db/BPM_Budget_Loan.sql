-- BudgetManageLib: BPM_Budget_Loan, the expense loan's amounts (Budget_LoanDetail) in the budget ledger (BudgetLoanDao), T-SQL for SQL Server.
-- The amounts go to the month of the loan's ReportDate, per plan and subject, as the reimbursement's ledger SQL (BudgetDetailDAO) does:
-- @action 0 start: MnReportingFreeze +=; details without a plan get the loan's; Budget_LoanMonthDetail rewritten
--   (ReportMonth 'MnReportMoney', LoanMoney 0, as BudgetLoanDao.QueryLoanMoney reads it);
-- 1 complete: MnReportingFreeze -=, MnMoneyReal +=;
-- 2 cancel: MnMoneyReal -= when the task's last step is Approved, else MnReportingFreeze -=; the month rows are removed.
create procedure BPM_Budget_Loan @action int, @task_id int
as
begin
    declare @plan_id int
    declare @month int
    declare @memo nvarchar(50)
    declare @set nvarchar(400)
    declare @sql nvarchar(max)
    select @plan_id = BudgetPlanID, @month = month(ReportDate) from Budget_Loan where TaskID = @task_id
    if @month is null return
    if @action = 0
    begin
        update Budget_LoanDetail set BudgetPlanID = @plan_id where TaskID = @task_id and isnull(BudgetPlanID, 0) = 0
        delete from Budget_LoanMonthDetail where TaskID = @task_id
        insert into Budget_LoanMonthDetail (TaskID, SubjectCode, ReportMonth, ReportMoney, LoanMoney)
            select @task_id, SubjectCode, 'M' + convert(varchar, @month) + 'ReportMoney', sum(ReportMoney), 0
            from Budget_LoanDetail where TaskID = @task_id group by SubjectCode
        set @set = 'M' + convert(varchar, @month) + 'ReportingFreeze += x.Money'
    end
    else if @action = 1
        set @set = 'M' + convert(varchar, @month) + 'ReportingFreeze -= x.Money, M' + convert(varchar, @month) + 'MoneyReal += x.Money'
    else if @action = 2
    begin
        select top 1 @memo = Memo from BPMInstProcSteps where TaskID = @task_id order by StepID desc
        if ltrim(rtrim(isnull(@memo, ''))) = 'Approved'
            set @set = 'M' + convert(varchar, @month) + 'MoneyReal -= x.Money'
        else
            set @set = 'M' + convert(varchar, @month) + 'ReportingFreeze -= x.Money'
        delete from Budget_LoanMonthDetail where TaskID = @task_id
    end
    else
        return
    set @sql = 'update d set ' + @set + ', UpdateDate = getdate() from Budget_BudgetDetail d'
        + ' join (select BudgetPlanID, SubjectCode, sum(ReportMoney) as Money from Budget_LoanDetail'
        + ' where TaskID = ' + convert(varchar, @task_id) + ' group by BudgetPlanID, SubjectCode) x'
        + ' on d.BudgetPlanID = x.BudgetPlanID and d.SubjectCode = x.SubjectCode'
    exec(@sql)
end
GO
