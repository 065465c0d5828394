-- BudgetManageLib: BPM_BudgetProcess_Delete, called on TaskDestroy: deletes the destroyed task's business rows, T-SQL for SQL Server.
-- @process_type (BudgetSimulateAdjustDAO): 1 basic information only (the task's form header), 2 details only, 3 all.
-- The adjustment DAOs pass 1, the reimbursement and loan DAOs 2; the plan's DAO passes 0: a destroyed plan takes
-- its header and its ledger rows with it, as 3 does. Task ids are unique across processes, so each part is looked up in every table.
create procedure BPM_BudgetProcess_Delete @process_type int, @task_id int
as
begin
    if @process_type in (0, 2, 3)
    begin
        delete from Budget_BudgetDetail where BudgetPlanID = @task_id
        delete from Budget_BudgetAdjustDetail where TaskID = @task_id
        delete from Budget_ExpenseReportDetail where TaskID = @task_id
        delete from Budget_LoanDetail where TaskID = @task_id
        delete from Budget_LoanMonthDetail where TaskID = @task_id
    end
    if @process_type in (0, 1, 3)
    begin
        delete from Budget_BudgetPlan where TaskID = @task_id
        delete from Budget_BudgetAdjust where TaskID = @task_id
        delete from Budget_ExpenseReport where TaskID = @task_id
        delete from Budget_Loan where TaskID = @task_id
    end
end
GO
