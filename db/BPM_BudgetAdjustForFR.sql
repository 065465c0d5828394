-- BudgetManageLib: BPM_BudgetAdjustForFR, a plan's monthly budget beside FR's latest edition, per subject, for an adjustment from FR, T-SQL for SQL Server.
-- Rows: SubjectCode, AncestorName, M1MoneyPre..M12MoneyPre (the plan now) and JanMoney..DecMoney (FR; 0 where FR lacks
-- the subject). FR's rows (dbo.Budget_FRRows) come from the department table, or from the city-company table when that
-- has none, as FindFRPlanByDepartAndYear reads them. @RejectFlag 1 leaves out (剔除) the plan's subjects that FR does not have.
create procedure BPM_BudgetAdjustForFR @BudgetPlanID bigint, @RejectFlag bigint
as
begin
    declare @year int
    declare @dept nvarchar(50)
    select @year = BudgetYear, @dept = dbo.Get_StrArrayStrOfIndex(replace(DepartmentID, 'ObtelixOU://', ''), '-', 1)
    from Budget_BudgetPlan where TaskID = @BudgetPlanID
    select d.SubjectCode, s.AncestorName,
        d.M1MoneyPre, d.M2MoneyPre, d.M3MoneyPre, d.M4MoneyPre, d.M5MoneyPre, d.M6MoneyPre,
        d.M7MoneyPre, d.M8MoneyPre, d.M9MoneyPre, d.M10MoneyPre, d.M11MoneyPre, d.M12MoneyPre,
        isnull(f.JanMoney, 0) as JanMoney, isnull(f.FebMoney, 0) as FebMoney, isnull(f.MarMoney, 0) as MarMoney,
        isnull(f.AprMoney, 0) as AprMoney, isnull(f.MayMoney, 0) as MayMoney, isnull(f.JunMoney, 0) as JunMoney,
        isnull(f.JulMoney, 0) as JulMoney, isnull(f.AugMoney, 0) as AugMoney, isnull(f.SepMoney, 0) as SepMoney,
        isnull(f.OctMoney, 0) as OctMoney, isnull(f.NovMoney, 0) as NovMoney, isnull(f.DecMoney, 0) as DecMoney
    from Budget_BudgetDetail d
    left join dbo.Budget_FRRows(@dept, @year) f on f.科目代码 = d.SubjectCode
    left join Wygl_Charge_UfidaSubject s on s.SubjectCode = d.SubjectCode and s.OnYear = convert(varchar(4), @year)
    where d.BudgetPlanID = @BudgetPlanID and (@RejectFlag = 0 or f.科目代码 is not null)
    order by d.SubjectCode
end
GO
