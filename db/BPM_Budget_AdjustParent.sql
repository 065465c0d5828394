-- BudgetManageLib: BPM_Budget_AdjustParent, carries a budget adjustment into the parent subjects' rows of its plan, T-SQL for SQL Server.
-- "BPM走完更新父预算流程数据": each ancestor (in the subject chart of the plan's year) of a subject the task adjusts gets, deepest first,
-- the sums of its children's M1..M12MoneyPre and MonthAllPre; its ledger row is added when missing. Running it again changes nothing.
create procedure BPM_Budget_AdjustParent @task_id int
as
begin
    declare @planID int
    declare @onYear nvarchar(4)
    declare @code nvarchar(50)
    select @planID = BudgetPlanID from Budget_BudgetAdjust where TaskID = @task_id
    if @planID is null return

    set @onYear = dbo.Budget_SubjectChartYear((select BudgetYear from Budget_BudgetPlan where TaskID = @planID))

    create table #Parent (SubjectCode nvarchar(50), Layer int)
    insert into #Parent (SubjectCode, Layer)
    select distinct p.SubjectCode, p.Layer
    from Budget_BudgetAdjustDetail d
    inner join Wygl_Charge_UfidaSubject s on s.SubjectCode = d.SubjectCode and s.OnYear = @onYear
    inner join Wygl_Charge_UfidaSubject p on p.SubjectCode = s.ParentCode and p.OnYear = @onYear
    where d.TaskID = @task_id
    while exists(select 1 from #Parent c inner join Wygl_Charge_UfidaSubject s on s.SubjectCode = c.SubjectCode and s.OnYear = @onYear
                 inner join Wygl_Charge_UfidaSubject p on p.SubjectCode = s.ParentCode and p.OnYear = @onYear
                 where p.SubjectCode not in (select SubjectCode from #Parent))
        insert into #Parent (SubjectCode, Layer)
        select distinct p.SubjectCode, p.Layer
        from #Parent c
        inner join Wygl_Charge_UfidaSubject s on s.SubjectCode = c.SubjectCode and s.OnYear = @onYear
        inner join Wygl_Charge_UfidaSubject p on p.SubjectCode = s.ParentCode and p.OnYear = @onYear
        where p.SubjectCode not in (select SubjectCode from #Parent)

    while exists(select 1 from #Parent)
    begin
        select top 1 @code = SubjectCode from #Parent order by Layer desc
        delete from #Parent where SubjectCode = @code
        if not exists(select 1 from Budget_BudgetDetail where BudgetPlanID = @planID and SubjectCode = @code)
            insert into Budget_BudgetDetail (BudgetPlanID, SubjectCode, SubjectCodeID, SubjectCodeName)
            select @planID, @code, 0, SubjectName from Wygl_Charge_UfidaSubject where SubjectCode = @code and OnYear = @onYear
        update b set M1MoneyPre = x.M1, M2MoneyPre = x.M2, M3MoneyPre = x.M3, M4MoneyPre = x.M4, M5MoneyPre = x.M5, M6MoneyPre = x.M6,
            M7MoneyPre = x.M7, M8MoneyPre = x.M8, M9MoneyPre = x.M9, M10MoneyPre = x.M10, M11MoneyPre = x.M11, M12MoneyPre = x.M12,
            MonthAllPre = x.MAll, UpdateDate = getdate()
        from Budget_BudgetDetail b
        inner join (select isnull(sum(c.M1MoneyPre), 0) M1, isnull(sum(c.M2MoneyPre), 0) M2, isnull(sum(c.M3MoneyPre), 0) M3,
                isnull(sum(c.M4MoneyPre), 0) M4, isnull(sum(c.M5MoneyPre), 0) M5, isnull(sum(c.M6MoneyPre), 0) M6,
                isnull(sum(c.M7MoneyPre), 0) M7, isnull(sum(c.M8MoneyPre), 0) M8, isnull(sum(c.M9MoneyPre), 0) M9,
                isnull(sum(c.M10MoneyPre), 0) M10, isnull(sum(c.M11MoneyPre), 0) M11, isnull(sum(c.M12MoneyPre), 0) M12,
                isnull(sum(c.MonthAllPre), 0) MAll
            from Budget_BudgetDetail c
            inner join Wygl_Charge_UfidaSubject s on s.SubjectCode = c.SubjectCode and s.OnYear = @onYear
            where c.BudgetPlanID = @planID and s.ParentCode = @code) x on 1 = 1
        where b.BudgetPlanID = @planID and b.SubjectCode = @code
    end
    drop table #Parent
end
GO
