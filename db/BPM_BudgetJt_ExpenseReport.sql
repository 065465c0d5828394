-- BudgetManageLib: BPM_BudgetJt_ExpenseReport, the group-level (集团) reporting freeze of a reimbursement (BudgetExpenseReport.UpdateJtReportingFreeze), T-SQL for SQL Server.
-- @Data: records as in ReportData ({SubjectCode:'x',BudgetPlanID:n,M3ReportMoney:v}※...), BudgetPlanID naming the group's plan (else the
-- report's plan). The task's group freeze becomes @Data: what the last call froze (JtReportData) is released, @Data frozen
-- (M{n}ReportingFreeze +=) and kept; "" releases it. Answers its message as one cell: '' when done, else what is wrong.
create procedure BPM_BudgetJt_ExpenseReport @task_id bigint, @Data nvarchar(max)
as
begin
    declare @plan_id int
    declare @frozen nvarchar(max)
    select @plan_id = BudgetPlanID, @frozen = JtReportData from Budget_ExpenseReport where TaskID = @task_id
    if @plan_id is null
    begin
        select '费用报销单不存在,taskid=' + convert(varchar(20), @task_id) as Message
        return
    end
    exec BPM_Budget_ExpenseReportLedger @data = @frozen, @op = 2, @plan_id = @plan_id
    exec BPM_Budget_ExpenseReportLedger @data = @Data, @op = 0, @plan_id = @plan_id
    update Budget_ExpenseReport set JtReportData = @Data where TaskID = @task_id
    select '' as Message
end
GO
