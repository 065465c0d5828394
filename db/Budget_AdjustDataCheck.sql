-- BudgetManageLib: Budget_AdjustDataCheck, checks one row of a budget adjustment: RETURN -4 when a cut takes the month's budget below what is used, T-SQL for SQL Server.
-- What is used, as GetCanNotAdjustLowerMessage words it: applied + apply freeze when System_ParamValue 30320005/1 is 1 (apply first),
-- else real + report freeze; the budget may fall to that amount divided by (1 + the subject's ReportSlidingPercent %), no lower.
create procedure Budget_AdjustDataCheck @SubjectCode varchar(50), @Month int, @BudgetPlanID int, @ModifyValue decimal(18,2)
as
begin
    declare @pre decimal(18,2)
    declare @used decimal(18,2)
    declare @sliding decimal(18,2)
    declare @onYear nvarchar(4)
    if isnull(@ModifyValue, 0) >= 0 or @Month < 1 or @Month > 12 return

    select @pre = case @Month when 1 then M1MoneyPre when 2 then M2MoneyPre when 3 then M3MoneyPre when 4 then M4MoneyPre
            when 5 then M5MoneyPre when 6 then M6MoneyPre when 7 then M7MoneyPre when 8 then M8MoneyPre
            when 9 then M9MoneyPre when 10 then M10MoneyPre when 11 then M11MoneyPre else M12MoneyPre end,
        @used = case when (select top 1 ParamValue from System_ParamValue where ParamTypeID = '30320005' and ParamValueID = '1') = '1' then
            case @Month when 1 then M1ApplyedMoney + M1ApplyFreeze when 2 then M2ApplyedMoney + M2ApplyFreeze when 3 then M3ApplyedMoney + M3ApplyFreeze
                when 4 then M4ApplyedMoney + M4ApplyFreeze when 5 then M5ApplyedMoney + M5ApplyFreeze when 6 then M6ApplyedMoney + M6ApplyFreeze
                when 7 then M7ApplyedMoney + M7ApplyFreeze when 8 then M8ApplyedMoney + M8ApplyFreeze when 9 then M9ApplyedMoney + M9ApplyFreeze
                when 10 then M10ApplyedMoney + M10ApplyFreeze when 11 then M11ApplyedMoney + M11ApplyFreeze else M12ApplyedMoney + M12ApplyFreeze end
        else
            case @Month when 1 then M1MoneyReal + M1ReportingFreeze when 2 then M2MoneyReal + M2ReportingFreeze when 3 then M3MoneyReal + M3ReportingFreeze
                when 4 then M4MoneyReal + M4ReportingFreeze when 5 then M5MoneyReal + M5ReportingFreeze when 6 then M6MoneyReal + M6ReportingFreeze
                when 7 then M7MoneyReal + M7ReportingFreeze when 8 then M8MoneyReal + M8ReportingFreeze when 9 then M9MoneyReal + M9ReportingFreeze
                when 10 then M10MoneyReal + M10ReportingFreeze when 11 then M11MoneyReal + M11ReportingFreeze else M12MoneyReal + M12ReportingFreeze end
        end
    from Budget_BudgetDetail
    where BudgetPlanID = @BudgetPlanID and SubjectCode = @SubjectCode

    set @onYear = dbo.Budget_SubjectChartYear((select BudgetYear from Budget_BudgetPlan where TaskID = @BudgetPlanID))
    select @sliding = ReportSlidingPercent from Wygl_Charge_UfidaSubject where SubjectCode = @SubjectCode and OnYear = @onYear

    if isnull(@pre, 0) + @ModifyValue < round(isnull(@used, 0) / (1 + isnull(@sliding, 0) * 0.01), 2)
        return -4
end
GO
