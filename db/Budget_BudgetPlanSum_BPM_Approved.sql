-- BudgetManageLib: Budget_BudgetPlanSum_BPM_Approved, when a plan summary's flow ends marks it approved, answering 'code|message', T-SQL for SQL Server.
create procedure Budget_BudgetPlanSum_BPM_Approved @TaskID int, @UserID bigint
as
begin
    if not exists (select 1 from Budget_BudgetPlanSum where TaskID = @TaskID)
    begin
        select '-1|预算计划汇总不存在!'
        return
    end
    update Budget_BudgetPlanSum set SumState = 2, LastUserID = @UserID where TaskID = @TaskID
    select '100|'
end
GO
