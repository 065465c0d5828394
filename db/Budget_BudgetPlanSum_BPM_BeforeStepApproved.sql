-- BudgetManageLib: Budget_BudgetPlanSum_BPM_BeforeStepApproved, checks a plan summary step before batch approval, answering 'code|message' (100 = OK), T-SQL for SQL Server.
-- Refuses when the summary is missing, holds no plans, or holds a plan that is no longer approved. Reads only.
create procedure Budget_BudgetPlanSum_BPM_BeforeStepApproved @StepID int, @UserID bigint
as
begin
    declare @TaskID int
    declare @title nvarchar(200)
    select @TaskID = TaskID from BPMInstProcSteps where StepID = @StepID
    if not exists (select 1 from Budget_BudgetPlanSum where TaskID = @TaskID)
    begin
        select '-1|预算计划汇总不存在!'
        return
    end
    if not exists (select 1 from Budget_BudgetPlanSumDetail where TaskID = @TaskID)
    begin
        select '-2|预算计划汇总没有预算计划!'
        return
    end
    select top 1 @title = isnull(p.BudgetTitle, convert(varchar(50), d.BudgetPlanID)) from Budget_BudgetPlanSumDetail d
    left join Budget_BudgetPlan p on p.TaskID = d.BudgetPlanID
    left join BPMInstTasks t on t.TaskID = d.BudgetPlanID
    where d.TaskID = @TaskID and isnull(t.State, '') <> 'Approved'
    if @title is not null
    begin
        select '-3|预算计划【' + @title + '】不是已审批状态!'
        return
    end
    select '100|'
end
GO
