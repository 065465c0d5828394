-- BudgetManageLib: BPM_BudgetUpdateAdjustFRStatus, records a budget adjustment's FR (freeze) status for the task, T-SQL for SQL Server.
-- @Status: 1 cancelled, the freeze released; 2 frozen when the flow starts; 3 approved, the change moved into the budget.
create procedure BPM_BudgetUpdateAdjustFRStatus @TaskID bigint, @Status int
as
begin
    update Budget_BudgetAdjust set FRStatus = @Status where TaskID = @TaskID
end
GO
