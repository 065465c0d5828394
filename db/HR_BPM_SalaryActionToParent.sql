-- BudgetManageLib: HR_BPM_SalaryActionToParent, after a subject's M{n}MoneyReal changed in a plan, sets each of its ancestor subjects' rows in that plan to the sum of its child subjects' rows.
create procedure HR_BPM_SalaryActionToParent @SubjectCode nvarchar(50), @BudgetPlanTaskID int
as
begin
    declare @onYear nvarchar(10)
    declare @code nvarchar(50)
    declare @parent nvarchar(50)
    set @onYear = dbo.Budget_SubjectChartYear((select BudgetYear from Budget_BudgetPlan where TaskID = @BudgetPlanTaskID))
    set @code = @SubjectCode
    while 1 = 1
    begin
        set @parent = null
        select @parent = ParentCode from Wygl_Charge_UfidaSubject where SubjectCode = @code and OnYear = @onYear
        if isnull(@parent, '') = '' or @parent = @code break
        update d set M1MoneyReal = s.M1, M2MoneyReal = s.M2, M3MoneyReal = s.M3, M4MoneyReal = s.M4, M5MoneyReal = s.M5, M6MoneyReal = s.M6, M7MoneyReal = s.M7,
            M8MoneyReal = s.M8, M9MoneyReal = s.M9, M10MoneyReal = s.M10, M11MoneyReal = s.M11, M12MoneyReal = s.M12,
            UpdateDate = getdate()
        from Budget_BudgetDetail d
        join (select isnull(sum(c.M1MoneyReal), 0) as M1, isnull(sum(c.M2MoneyReal), 0) as M2, isnull(sum(c.M3MoneyReal), 0) as M3, isnull(sum(c.M4MoneyReal), 0) as M4,
                isnull(sum(c.M5MoneyReal), 0) as M5, isnull(sum(c.M6MoneyReal), 0) as M6, isnull(sum(c.M7MoneyReal), 0) as M7, isnull(sum(c.M8MoneyReal), 0) as M8,
                isnull(sum(c.M9MoneyReal), 0) as M9, isnull(sum(c.M10MoneyReal), 0) as M10, isnull(sum(c.M11MoneyReal), 0) as M11, isnull(sum(c.M12MoneyReal), 0) as M12
            from Budget_BudgetDetail c
            join Wygl_Charge_UfidaSubject u on u.SubjectCode = c.SubjectCode and u.OnYear = @onYear and u.ParentCode = @parent
            where c.BudgetPlanID = @BudgetPlanTaskID) s on 1 = 1
        where d.BudgetPlanID = @BudgetPlanTaskID and d.SubjectCode = @parent
        set @code = @parent
    end
end
GO
