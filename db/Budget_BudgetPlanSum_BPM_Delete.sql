-- BudgetManageLib: Budget_BudgetPlanSum_BPM_Delete, on reject, abort or delete clears a plan summary's business data (its member plans), answering 'code|message', T-SQL for SQL Server.
-- The plans are free for another summary; the form keeps BudgetPlanIDs, from which a restart rebuilds them.
create procedure Budget_BudgetPlanSum_BPM_Delete @TaskID int, @UserID bigint
as
begin
    delete from Budget_BudgetPlanSumDetail where TaskID = @TaskID
    update Budget_BudgetPlanSum set SumState = 0, LastUserID = @UserID where TaskID = @TaskID
    select '100|'
end
GO
