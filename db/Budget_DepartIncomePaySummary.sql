-- Budget_DepartIncomePaySummary: a year's budgeted and actual income, expense and profit of each department, from its approved plans' leaf subjects.
-- @DepartmentID: a comma list of department ids ('' all departments). A subject of Direction 1 is an expense (as in BudgetDetail.GetMoneyDetailByPlanID), any other an income.
create procedure Budget_DepartIncomePaySummary @DepartmentID varchar(1000), @BudgetYear varchar(10)
as
begin
    declare @OnYear varchar(10)
    set @OnYear = dbo.Budget_SubjectChartYear(@BudgetYear)
    select p.DepartmentID, p.DepartmentName,
        sum(case when s.Direction = 1 then 0 else a.PreMoney end) as TotalIncomePre,
        sum(case when s.Direction = 1 then 0 else a.RealMoney end) as TotalIncomeReal,
        sum(case when s.Direction = 1 then a.PreMoney else 0 end) as TotalPayPre,
        sum(case when s.Direction = 1 then a.RealMoney else 0 end) as TotalPayReal,
        sum(case when s.Direction = 1 then -a.PreMoney else a.PreMoney end) as TotalProfitPre,
        sum(case when s.Direction = 1 then -a.RealMoney else a.RealMoney end) as TotalProfitReal
    from (select a.BudgetPlanID, a.SubjectCode,
            isnull(a.M1MoneyPre, 0) + isnull(a.M2MoneyPre, 0) + isnull(a.M3MoneyPre, 0) + isnull(a.M4MoneyPre, 0) + isnull(a.M5MoneyPre, 0) + isnull(a.M6MoneyPre, 0) + isnull(a.M7MoneyPre, 0) + isnull(a.M8MoneyPre, 0) + isnull(a.M9MoneyPre, 0) + isnull(a.M10MoneyPre, 0) + isnull(a.M11MoneyPre, 0) + isnull(a.M12MoneyPre, 0) as PreMoney,
            isnull(a.M1MoneyReal, 0) + isnull(a.M2MoneyReal, 0) + isnull(a.M3MoneyReal, 0) + isnull(a.M4MoneyReal, 0) + isnull(a.M5MoneyReal, 0) + isnull(a.M6MoneyReal, 0) + isnull(a.M7MoneyReal, 0) + isnull(a.M8MoneyReal, 0) + isnull(a.M9MoneyReal, 0) + isnull(a.M10MoneyReal, 0) + isnull(a.M11MoneyReal, 0) + isnull(a.M12MoneyReal, 0) as RealMoney
        from Budget_BudgetDetail a) a
    inner join Budget_BudgetPlan p on p.TaskID = a.BudgetPlanID
    inner join BPMInstTasks t on t.TaskID = p.TaskID and t.State = 'Approved'
    inner join Wygl_Charge_UfidaSubject s on s.SubjectCode = a.SubjectCode and s.OnYear = @OnYear and s.IsLeaf = 1
    where p.BudgetYear = @BudgetYear
      and (isnull(@DepartmentID, '') = ''
        or exists (select 1 from dbo.f_splitstr(@DepartmentID, ',') d where d.F1 <> '' and p.DepartmentID like 'ObtelixOU://' + d.F1 + '-%'))
    group by p.DepartmentID, p.DepartmentName
    order by p.DepartmentID
end
GO
