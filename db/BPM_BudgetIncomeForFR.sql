-- BudgetManageLib: BPM_BudgetIncomeForFR, a department's two FR income totals of a year (B121, B122), T-SQL for SQL Server.
-- One row: B121 main business income (subject 6001, 主营业务收入) and B122 other business income (6051, 其他业务收入),
-- the year totals (预算合计 / SumMoney) of FR's latest edition, department table first, else the city-company table.
create procedure BPM_BudgetIncomeForFR @BudgetDepartID varchar(200), @BudgetYear bigint
as
begin
    declare @dept nvarchar(50)
    declare @edition nvarchar(50)
    declare @B121 decimal(18,2)
    declare @B122 decimal(18,2)
    set @dept = dbo.Get_StrArrayStrOfIndex(replace(@BudgetDepartID, 'ObtelixOU://', ''), '-', 1)
    set @edition = dbo.Budget_FREdition(@dept, @BudgetYear)
    if exists (select 1 from BPM_FR_预算明细表 where DepartmentID = @dept and 填报年份 = @BudgetYear and (版本号 = @edition or @BudgetYear < 2022))
    begin
        select @B121 = sum(case when 科目代码 = '6001' then 预算合计 else 0 end), @B122 = sum(case when 科目代码 = '6051' then 预算合计 else 0 end)
        from BPM_FR_预算明细表 where DepartmentID = @dept and 填报年份 = @BudgetYear and (版本号 = @edition or @BudgetYear < 2022)
    end
    else
    begin
        select @B121 = sum(case when 科目代码 = '6001' then SumMoney else 0 end), @B122 = sum(case when 科目代码 = '6051' then SumMoney else 0 end)
        from BPM_FR_城市公司预算明细表 where DepartmentID = @dept and 填报年份 = @BudgetYear and (版本号 = @edition or @BudgetYear < 2022)
    end
    select isnull(@B121, 0) as B121, isnull(@B122, 0) as B122
end
GO
