-- Budget_SummaryTotalMoneyBySubjectCode: each subject's year totals over the approved plans of a year and its departments, or of the listed plans only.
-- @DepartmentID: a comma list of department ids ('' all departments); @BudgetPlanList: a comma list of plan ids ('' all of them).
create procedure Budget_SummaryTotalMoneyBySubjectCode @DepartmentID varchar(1000), @BudgetYear varchar(10), @BudgetPlanList varchar(4000) = ''
as
begin
    declare @OnYear varchar(10)
    set @OnYear = dbo.Budget_SubjectChartYear(@BudgetYear)
    select s.ID, s.SubjectCode, s.SubjectName, s.ParentCode, s.Layer, s.IsLeaf, s.Direction,
        sum(isnull(a.M1MoneyPre, 0) + isnull(a.M2MoneyPre, 0) + isnull(a.M3MoneyPre, 0) + isnull(a.M4MoneyPre, 0) + isnull(a.M5MoneyPre, 0) + isnull(a.M6MoneyPre, 0) + isnull(a.M7MoneyPre, 0) + isnull(a.M8MoneyPre, 0) + isnull(a.M9MoneyPre, 0) + isnull(a.M10MoneyPre, 0) + isnull(a.M11MoneyPre, 0) + isnull(a.M12MoneyPre, 0)) as TotalMoneyPre,
        sum(isnull(a.M1MoneyReal, 0) + isnull(a.M2MoneyReal, 0) + isnull(a.M3MoneyReal, 0) + isnull(a.M4MoneyReal, 0) + isnull(a.M5MoneyReal, 0) + isnull(a.M6MoneyReal, 0) + isnull(a.M7MoneyReal, 0) + isnull(a.M8MoneyReal, 0) + isnull(a.M9MoneyReal, 0) + isnull(a.M10MoneyReal, 0) + isnull(a.M11MoneyReal, 0) + isnull(a.M12MoneyReal, 0)) as TotalMoneyReal,
        sum(isnull(a.M1ReportingFreeze, 0) + isnull(a.M2ReportingFreeze, 0) + isnull(a.M3ReportingFreeze, 0) + isnull(a.M4ReportingFreeze, 0) + isnull(a.M5ReportingFreeze, 0) + isnull(a.M6ReportingFreeze, 0) + isnull(a.M7ReportingFreeze, 0) + isnull(a.M8ReportingFreeze, 0) + isnull(a.M9ReportingFreeze, 0) + isnull(a.M10ReportingFreeze, 0) + isnull(a.M11ReportingFreeze, 0) + isnull(a.M12ReportingFreeze, 0)) as TotalReportingFreeze,
        sum(isnull(a.M1ApplyedMoney, 0) + isnull(a.M2ApplyedMoney, 0) + isnull(a.M3ApplyedMoney, 0) + isnull(a.M4ApplyedMoney, 0) + isnull(a.M5ApplyedMoney, 0) + isnull(a.M6ApplyedMoney, 0) + isnull(a.M7ApplyedMoney, 0) + isnull(a.M8ApplyedMoney, 0) + isnull(a.M9ApplyedMoney, 0) + isnull(a.M10ApplyedMoney, 0) + isnull(a.M11ApplyedMoney, 0) + isnull(a.M12ApplyedMoney, 0)) as TotalApplyedMoney,
        sum(isnull(a.M1ApplyFreeze, 0) + isnull(a.M2ApplyFreeze, 0) + isnull(a.M3ApplyFreeze, 0) + isnull(a.M4ApplyFreeze, 0) + isnull(a.M5ApplyFreeze, 0) + isnull(a.M6ApplyFreeze, 0) + isnull(a.M7ApplyFreeze, 0) + isnull(a.M8ApplyFreeze, 0) + isnull(a.M9ApplyFreeze, 0) + isnull(a.M10ApplyFreeze, 0) + isnull(a.M11ApplyFreeze, 0) + isnull(a.M12ApplyFreeze, 0)) as TotalApplyFreeze
    from Budget_BudgetDetail a
    inner join Budget_BudgetPlan p on p.TaskID = a.BudgetPlanID
    inner join BPMInstTasks t on t.TaskID = p.TaskID and t.State = 'Approved'
    inner join Wygl_Charge_UfidaSubject s on s.SubjectCode = a.SubjectCode and s.OnYear = @OnYear
    where p.BudgetYear = @BudgetYear
      and (isnull(@DepartmentID, '') = ''
        or exists (select 1 from dbo.f_splitstr(@DepartmentID, ',') d where d.F1 <> '' and p.DepartmentID like 'ObtelixOU://' + d.F1 + '-%'))
      and (isnull(@BudgetPlanList, '') = '' or p.TaskID in (select F1 from dbo.f_splitstr(@BudgetPlanList, ',') where F1 <> ''))
    group by s.ID, s.SubjectCode, s.SubjectName, s.ParentCode, s.Layer, s.IsLeaf, s.Direction
    order by s.ID
end
GO
