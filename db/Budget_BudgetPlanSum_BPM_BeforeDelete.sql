-- BudgetManageLib: Budget_BudgetPlanSum_BPM_BeforeDelete, refuses to delete an approved plan summary, answering 'code|message' (100 = OK), T-SQL for SQL Server.
create procedure Budget_BudgetPlanSum_BPM_BeforeDelete @TaskID int, @UserID bigint
as
begin
    if exists (select 1 from Budget_BudgetPlanSum where TaskID = @TaskID and SumState = 2)
       or exists (select 1 from BPMInstTasks where TaskID = @TaskID and State = 'Approved')
    begin
        select '-1|预算计划汇总已审批通过,不能删除!'
        return
    end
    select '100|'
end
GO
