-- BudgetManageLib: Budget_BudgetPlan_BPM_BeforeStepApproved, checks a budget plan step before batch approval and answers 'code|message' (100 = OK), T-SQL for SQL Server.
-- Refuses when the step or its plan is missing, when the plan has no budget rows, and when its department already has
-- another running or approved plan of that year. Reads only.
create procedure Budget_BudgetPlan_BPM_BeforeStepApproved @StepID int, @UserID bigint
as
begin
    declare @TaskID int
    declare @year int
    declare @DepartmentID nvarchar(200)
    declare @title nvarchar(200)
    select @TaskID = TaskID from BPMInstProcSteps where StepID = @StepID
    if @TaskID is null
    begin
        select '-1|审批步骤不存在!'
        return
    end
    select @year = BudgetYear, @DepartmentID = DepartmentID, @title = BudgetTitle from Budget_BudgetPlan where TaskID = @TaskID
    if @year is null
    begin
        select '-2|预算计划不存在!'
        return
    end
    if not exists (select 1 from Budget_BudgetDetail where BudgetPlanID = @TaskID)
    begin
        select '-3|预算计划【' + isnull(@title, '') + '】没有预算明细,不能批量审批!'
        return
    end
    if exists (select 1 from Budget_BudgetPlan a inner join BPMInstTasks t on t.TaskID = a.TaskID
               where a.TaskID <> @TaskID and a.BudgetYear = @year and a.DepartmentID = @DepartmentID and t.State in ('Running', 'Approved'))
    begin
        select '-4|预算计划【' + isnull(@title, '') + '】的部门本年度已有其他预算计划!'
        return
    end
    select '100|'
end
GO
