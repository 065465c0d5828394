-- BudgetManageLib: BPM_BudgetGetFR2BudgetPlan, a city company's FR budget rows of a year and edition (BPM_FR_城市公司预算明细表), T-SQL for SQL Server.
-- As BPM_BudgetGetFRBudgetPlan over the city-company table. Columns: 科目代码, 科目名称, JanMoney..DecMoney, SumMoney.
create procedure BPM_BudgetGetFR2BudgetPlan @departID varchar(200), @year int, @Edition varchar(50)
as
begin
    declare @dept nvarchar(50)
    set @dept = dbo.Get_StrArrayStrOfIndex(replace(@departID, 'ObtelixOU://', ''), '-', 1)
    select a.* from BPM_FR_城市公司预算明细表 a
    inner join Wygl_Charge_UfidaSubject s on s.SubjectCode = a.科目代码 and s.OnYear = convert(varchar(4), @year) and (a.版本号 = @Edition or @year < 2022)
    where a.填报年份 = @year and a.DepartmentID = @dept
    order by s.ID
end
GO
