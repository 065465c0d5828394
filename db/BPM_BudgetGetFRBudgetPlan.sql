-- BudgetManageLib: BPM_BudgetGetFRBudgetPlan, a department's FR budget rows of a year and edition (BPM_FR_预算明细表), T-SQL for SQL Server.
-- The rows of the subjects of that year's chart, in chart order; before 2022 FR kept no editions. @departID is
-- 'ObtelixOU://<id>-<name>' (or the bare id). Columns: 科目代码, 科目名称, JanMoney..DecMoney, 预算合计.
create procedure BPM_BudgetGetFRBudgetPlan @departID varchar(200), @year int, @Edition varchar(50)
as
begin
    declare @dept nvarchar(50)
    set @dept = dbo.Get_StrArrayStrOfIndex(replace(@departID, 'ObtelixOU://', ''), '-', 1)
    select a.* from BPM_FR_预算明细表 a
    inner join Wygl_Charge_UfidaSubject s on s.SubjectCode = a.科目代码 and s.OnYear = convert(varchar(4), @year) and (a.版本号 = @Edition or @year < 2022)
    where a.填报年份 = @year and a.DepartmentID = @dept
    order by s.ID
end
GO
