-- Budget_ExpenseReport_List_Get: the budget execution report: each subject's budget, used and frozen money and balance from month @BudgetStartMonth to @BudgetEndMonth of a year's plans.
-- As BudgetDetailDAO.SummaryByDepartment: @DepartmentID a comma list of department ids ('' all), @ProcessStatusList the plans' state (Approved, Running, else both),
-- @DisplayLayer the deepest subject layer shown (4 all layers).
create procedure Budget_ExpenseReport_List_Get @Year int, @BudgetStartMonth varchar(8), @BudgetEndMonth varchar(8), @DisplayLayer int, @DepartmentID varchar(max), @ProcessStatusList varchar(max)
as
begin
    declare @StartMonth int
    declare @EndMonth int
    set @StartMonth = convert(int, isnull(nullif(@BudgetStartMonth, ''), '1'))
    set @EndMonth = convert(int, isnull(nullif(@BudgetEndMonth, ''), '12'))
    declare @OnYear varchar(10)
    set @OnYear = dbo.Budget_SubjectChartYear(@Year)
    ;with m as (
        select BudgetPlanID, SubjectCode, 1 as Month, M1MoneyPre as MoneyPre, M1MoneyReal as MoneyReal, M1ReportingFreeze as ReportingFreeze from Budget_BudgetDetail
        union all select BudgetPlanID, SubjectCode, 2, M2MoneyPre, M2MoneyReal, M2ReportingFreeze from Budget_BudgetDetail
        union all select BudgetPlanID, SubjectCode, 3, M3MoneyPre, M3MoneyReal, M3ReportingFreeze from Budget_BudgetDetail
        union all select BudgetPlanID, SubjectCode, 4, M4MoneyPre, M4MoneyReal, M4ReportingFreeze from Budget_BudgetDetail
        union all select BudgetPlanID, SubjectCode, 5, M5MoneyPre, M5MoneyReal, M5ReportingFreeze from Budget_BudgetDetail
        union all select BudgetPlanID, SubjectCode, 6, M6MoneyPre, M6MoneyReal, M6ReportingFreeze from Budget_BudgetDetail
        union all select BudgetPlanID, SubjectCode, 7, M7MoneyPre, M7MoneyReal, M7ReportingFreeze from Budget_BudgetDetail
        union all select BudgetPlanID, SubjectCode, 8, M8MoneyPre, M8MoneyReal, M8ReportingFreeze from Budget_BudgetDetail
        union all select BudgetPlanID, SubjectCode, 9, M9MoneyPre, M9MoneyReal, M9ReportingFreeze from Budget_BudgetDetail
        union all select BudgetPlanID, SubjectCode, 10, M10MoneyPre, M10MoneyReal, M10ReportingFreeze from Budget_BudgetDetail
        union all select BudgetPlanID, SubjectCode, 11, M11MoneyPre, M11MoneyReal, M11ReportingFreeze from Budget_BudgetDetail
        union all select BudgetPlanID, SubjectCode, 12, M12MoneyPre, M12MoneyReal, M12ReportingFreeze from Budget_BudgetDetail
    )
    select s.ID, s.SubjectCode, s.SubjectName as SubjectCodeName, s.ParentCode, s.Layer,
        sum(isnull(m.MoneyPre, 0)) as MoneyPre,
        sum(isnull(m.MoneyReal, 0)) as MoneyReal,
        sum(isnull(m.ReportingFreeze, 0)) as ReportingFreeze,
        sum(isnull(m.MoneyPre, 0) - isnull(m.MoneyReal, 0) - isnull(m.ReportingFreeze, 0)) as Balance
    from m
    inner join Budget_BudgetPlan p on p.TaskID = m.BudgetPlanID
    inner join BPMInstTasks t on t.TaskID = p.TaskID
    inner join Wygl_Charge_UfidaSubject s on s.SubjectCode = m.SubjectCode and s.OnYear = @OnYear
    where p.BudgetYear = @Year and m.Month between @StartMonth and @EndMonth
      and ((@ProcessStatusList = 'Approved' and t.State = 'Approved')
        or (@ProcessStatusList = 'Running' and t.State = 'Running')
        or (isnull(@ProcessStatusList, '') not in ('Approved', 'Running') and t.State in ('Approved', 'Running')))
      and (s.Layer <= @DisplayLayer or @DisplayLayer = 4)
      and (isnull(@DepartmentID, '') = ''
        or exists (select 1 from dbo.f_splitstr(@DepartmentID, ',') d where d.F1 <> '' and p.DepartmentID like 'ObtelixOU://' + d.F1 + '-%'))
    group by s.ID, s.SubjectCode, s.SubjectName, s.ParentCode, s.Layer
    order by s.ID
end
GO
