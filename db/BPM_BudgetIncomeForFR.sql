-- BudgetManageLib: BPM_BudgetIncomeForFR, a department's two FR income totals of a year (B121, B122), T-SQL for SQL Server.
-- One row: B121 main business income (subject 6001, 主营业务收入) and B122 other business income (6051, 其他业务收入),
-- the year totals of FR's rows (dbo.Budget_FRRows: the latest edition, department table first, else the city-company table).
create procedure BPM_BudgetIncomeForFR @BudgetDepartID varchar(200), @BudgetYear bigint
as
begin
    declare @dept nvarchar(50)
    set @dept = dbo.Get_StrArrayStrOfIndex(replace(@BudgetDepartID, 'ObtelixOU://', ''), '-', 1)
    select isnull(sum(case when 科目代码 = '6001' then 预算合计 else 0 end), 0) as B121, isnull(sum(case when 科目代码 = '6051' then 预算合计 else 0 end), 0) as B122
    from dbo.Budget_FRRows(@dept, @BudgetYear)
end
GO
