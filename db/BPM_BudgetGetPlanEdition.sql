-- BudgetManageLib: BPM_BudgetGetPlanEdition, a plan beside FR's latest edition of its department and year, T-SQL for SQL Server.
-- One row: 版本号, DepartmentID (FR's id), DepartmentName, BudgetYear, BudgetTitle (text), then PlanTotal (the plan's
-- year budget), FRTotal (FR's year total of that edition) and Difference (FRTotal - PlanTotal), summed over the leaf
-- subjects of the year's chart; FR's rows as dbo.Budget_FRRows chooses them. No row for no plan.
create procedure BPM_BudgetGetPlanEdition @BudgetPlanID bigint
as
begin
    declare @year int
    declare @dept nvarchar(50)
    declare @edition nvarchar(50)
    declare @planTotal decimal(18,2)
    declare @frTotal decimal(18,2)
    select @year = BudgetYear, @dept = dbo.Get_StrArrayStrOfIndex(replace(DepartmentID, 'ObtelixOU://', ''), '-', 1)
    from Budget_BudgetPlan where TaskID = @BudgetPlanID
    set @edition = dbo.Budget_FREdition(@dept, @year)
    select @planTotal = sum(d.MonthAllPre) from Budget_BudgetDetail d
    inner join Wygl_Charge_UfidaSubject s on s.SubjectCode = d.SubjectCode and s.OnYear = convert(varchar(4), @year) and s.IsLeaf = 1
    where d.BudgetPlanID = @BudgetPlanID
    select @frTotal = sum(a.预算合计) from dbo.Budget_FRRows(@dept, @year) a
    inner join Wygl_Charge_UfidaSubject s on s.SubjectCode = a.科目代码 and s.OnYear = convert(varchar(4), @year) and s.IsLeaf = 1
    select isnull(@edition, '') as 版本号, @dept as DepartmentID, p.DepartmentName, convert(varchar(4), p.BudgetYear) as BudgetYear, p.BudgetTitle,
        isnull(@planTotal, 0) as PlanTotal, isnull(@frTotal, 0) as FRTotal, isnull(@frTotal, 0) - isnull(@planTotal, 0) as Difference
    from Budget_BudgetPlan p where p.TaskID = @BudgetPlanID
end
GO
