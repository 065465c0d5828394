-- BudgetManageLib: Budget_BudgetPlanSum_BPM_StepApproved, after a step of a plan summary is approved puts the summary in approval, answering 'code|message', T-SQL for SQL Server.
create procedure Budget_BudgetPlanSum_BPM_StepApproved @StepID int, @UserID bigint
as
begin
    declare @TaskID int
    select @TaskID = TaskID from BPMInstProcSteps where StepID = @StepID
    if not exists (select 1 from Budget_BudgetPlanSum where TaskID = @TaskID)
    begin
        select '-1|预算计划汇总不存在!'
        return
    end
    update Budget_BudgetPlanSum set SumState = 1, LastUserID = @UserID where TaskID = @TaskID
    select '100|'
end
GO
