-- BudgetManageLib: BPM_BudgetAdjustForFR, a plan's monthly budget beside FR's latest edition, per subject, for an adjustment from FR, T-SQL for SQL Server.
-- Rows: SubjectCode, AncestorName, M1MoneyPre..M12MoneyPre (the plan now) and JanMoney..DecMoney (FR; 0 where FR lacks
-- the subject). FR's rows come from the department table, or from the city-company table when that has none, as
-- FindFRPlanByDepartAndYear reads them. @RejectFlag 1 leaves out (剔除) the plan's subjects that FR does not have.
create procedure BPM_BudgetAdjustForFR @BudgetPlanID bigint, @RejectFlag bigint
as
begin
    declare @year int
    declare @dept nvarchar(50)
    declare @edition nvarchar(50)
    select @year = BudgetYear, @dept = dbo.Get_StrArrayStrOfIndex(replace(DepartmentID, 'ObtelixOU://', ''), '-', 1)
    from Budget_BudgetPlan where TaskID = @BudgetPlanID
    set @edition = dbo.Budget_FREdition(@dept, @year)

    create table #fr (科目代码 nvarchar(50), JanMoney decimal(18,2), FebMoney decimal(18,2), MarMoney decimal(18,2), AprMoney decimal(18,2),
        MayMoney decimal(18,2), JunMoney decimal(18,2), JulMoney decimal(18,2), AugMoney decimal(18,2), SepMoney decimal(18,2),
        OctMoney decimal(18,2), NovMoney decimal(18,2), DecMoney decimal(18,2))
    insert into #fr select 科目代码, JanMoney, FebMoney, MarMoney, AprMoney, MayMoney, JunMoney, JulMoney, AugMoney, SepMoney, OctMoney, NovMoney, DecMoney
    from BPM_FR_预算明细表 where DepartmentID = @dept and 填报年份 = @year and (版本号 = @edition or @year < 2022)
    if not exists (select 1 from #fr)
        insert into #fr select 科目代码, JanMoney, FebMoney, MarMoney, AprMoney, MayMoney, JunMoney, JulMoney, AugMoney, SepMoney, OctMoney, NovMoney, DecMoney
        from BPM_FR_城市公司预算明细表 where DepartmentID = @dept and 填报年份 = @year and (版本号 = @edition or @year < 2022)

    select d.SubjectCode, s.AncestorName,
        d.M1MoneyPre, d.M2MoneyPre, d.M3MoneyPre, d.M4MoneyPre, d.M5MoneyPre, d.M6MoneyPre,
        d.M7MoneyPre, d.M8MoneyPre, d.M9MoneyPre, d.M10MoneyPre, d.M11MoneyPre, d.M12MoneyPre,
        isnull(f.JanMoney, 0) as JanMoney, isnull(f.FebMoney, 0) as FebMoney, isnull(f.MarMoney, 0) as MarMoney,
        isnull(f.AprMoney, 0) as AprMoney, isnull(f.MayMoney, 0) as MayMoney, isnull(f.JunMoney, 0) as JunMoney,
        isnull(f.JulMoney, 0) as JulMoney, isnull(f.AugMoney, 0) as AugMoney, isnull(f.SepMoney, 0) as SepMoney,
        isnull(f.OctMoney, 0) as OctMoney, isnull(f.NovMoney, 0) as NovMoney, isnull(f.DecMoney, 0) as DecMoney
    from Budget_BudgetDetail d
    left join #fr f on f.科目代码 = d.SubjectCode
    left join Wygl_Charge_UfidaSubject s on s.SubjectCode = d.SubjectCode and s.OnYear = convert(varchar(4), @year)
    where d.BudgetPlanID = @BudgetPlanID and (@RejectFlag = 0 or f.科目代码 is not null)
    order by d.SubjectCode
    drop table #fr
end
GO
