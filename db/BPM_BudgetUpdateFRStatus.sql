-- BudgetManageLib: BPM_BudgetUpdateFRStatus, sets a budget plan's preparation status (制作情况) for FR, T-SQL for SQL Server.
-- @Status: 1 back to editing, 2 submitted, 3 approved, 4 finished or deleted. The row outlives the plan (TaskDestroy
-- deletes the plan, then sets the status), so it is made from the plan header the first time and updated after that.
create procedure BPM_BudgetUpdateFRStatus @TaskID bigint, @Status int
as
begin
    if exists (select 1 from BPM_FR_预算制作情况 where TaskID = @TaskID)
        update BPM_FR_预算制作情况 set 制作情况 = @Status, UpdateDate = getdate() where TaskID = @TaskID
    else
        insert into BPM_FR_预算制作情况 (TaskID, DepartmentID, 填报年份, 制作情况, UpdateDate)
        select TaskID, dbo.Get_StrArrayStrOfIndex(replace(DepartmentID, 'ObtelixOU://', ''), '-', 1), BudgetYear, @Status, getdate()
        from Budget_BudgetPlan where TaskID = @TaskID
end
GO
