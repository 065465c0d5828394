-- BudgetManageLib: Budget_BudgetPlanSum_BPM_CustomBusiness, on each save or post of a plan summary writes its member plans and state, answering 'code|message', T-SQL for SQL Server.
-- The member plans are the TaskIDs in Budget_BudgetPlanSum.BudgetPlanIDs: each must be an approved plan of the summary's
-- year that no other summary holds. Budget_BudgetPlanSumDetail is rewritten from them; SumState 0 while editing
-- (no step yet), 1 in approval, 2 when the flow finishes. A new form (TaskID -1) has nothing to write yet.
create procedure Budget_BudgetPlanSum_BPM_CustomBusiness @TaskID varchar(50), @StepID varchar(50), @IsSaved varchar(50), @IsFinished varchar(50), @UserID bigint
as
begin
    declare @id int
    declare @year int
    declare @ids nvarchar(max)
    declare @bad nvarchar(50)
    if isnull(@TaskID, '') = '' or @TaskID = '-1'
    begin
        select '100|'
        return
    end
    set @id = convert(int, @TaskID)
    select @year = BudgetYear, @ids = isnull(BudgetPlanIDs, '') from Budget_BudgetPlanSum where TaskID = @id
    if @year is null
    begin
        select '-1|预算计划汇总不存在!'
        return
    end
    select top 1 @bad = f.F1 from dbo.f_splitstr(@ids, ',') f
    where not exists (select 1 from Budget_BudgetPlan p inner join BPMInstTasks t on t.TaskID = p.TaskID
                      where convert(varchar(50), p.TaskID) = f.F1 and p.BudgetYear = @year and t.State = 'Approved')
       or exists (select 1 from Budget_BudgetPlanSumDetail o where o.TaskID <> @id and convert(varchar(50), o.BudgetPlanID) = f.F1)
    if @bad is not null
    begin
        select '-2|预算计划' + @bad + '不是本年度已审批的预算计划,或已在其他汇总中!'
        return
    end
    delete from Budget_BudgetPlanSumDetail where TaskID = @id
    insert into Budget_BudgetPlanSumDetail (TaskID, BudgetPlanID)
    select @id, p.TaskID from Budget_BudgetPlan p where convert(varchar(50), p.TaskID) in (select F1 from dbo.f_splitstr(@ids, ','))
    update Budget_BudgetPlanSum
    set SumState = case when @IsFinished = '1' then 2 when isnull(@StepID, '') = '' then 0 else 1 end, LastUserID = @UserID
    where TaskID = @id
    select '100|'
end
GO
