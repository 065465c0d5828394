-- BudgetManageLib: BPM_Budget_ExpenseReport, the reimbursement's ledger work when it runs via plan (param 30321505/1 = 1; BudgetExpenseReportDAO), T-SQL for SQL Server.
-- The same work as BudgetDetailDAO's ledger SQL, on the report's ReportData (BPM_Budget_ExpenseReportLedger). The purchase-plan rows of
-- ReportType 6 are moved by the caller. @action 0 start: freeze, details without a plan get the report's; -1 start again (a later step
-- posted, its amounts perhaps changed): release what start froze (FrozenReportData), freeze anew; 1 complete; 2 cancel: release;
-- 3 roll back: take MoneyReal back. FrozenReportData keeps what is frozen.
create procedure BPM_Budget_ExpenseReport @action int, @task_id int
as
begin
    declare @plan_id int
    declare @data nvarchar(max)
    declare @frozen nvarchar(max)
    select @plan_id = BudgetPlanID, @data = ReportData, @frozen = FrozenReportData from Budget_ExpenseReport where TaskID = @task_id
    if @plan_id is null return -1
    if @action = -1 exec BPM_Budget_ExpenseReportLedger @data = @frozen, @op = 2, @plan_id = @plan_id
    if @action in (0, -1)
    begin
        exec BPM_Budget_ExpenseReportLedger @data = @data, @op = 0, @plan_id = @plan_id
        update Budget_ExpenseReportDetail set BudgetPlanID = @plan_id where TaskID = @task_id and BudgetPlanID = 0
        update Budget_ExpenseReport set FrozenReportData = ReportData where TaskID = @task_id
    end
    else if @action in (1, 2, 3)
    begin
        exec BPM_Budget_ExpenseReportLedger @data = @data, @op = @action, @plan_id = @plan_id
        update Budget_ExpenseReport set FrozenReportData = null where TaskID = @task_id
    end
    else
        return -1
end
GO
