-- BudgetManageLib: BPM_BudgetGetFREdition, the latest edition (版本号) of a department's FR budget for a year, T-SQL for SQL Server.
-- One row, one cell, from the department table BPM_FR_预算明细表 or the city-company table BPM_FR_城市公司预算明细表;
-- no row when FR has nothing. @BudgetDepartID is 'ObtelixOU://<id>-<name>' or the bare id.
create procedure BPM_BudgetGetFREdition @BudgetDepartID varchar(200), @BudgetYear bigint
as
begin
    declare @dept nvarchar(50)
    set @dept = dbo.Get_StrArrayStrOfIndex(replace(@BudgetDepartID, 'ObtelixOU://', ''), '-', 1)
    select top 1 e.版本号 from (
        select 版本号 from BPM_FR_预算明细表 where DepartmentID = @dept and 填报年份 = @BudgetYear
        union
        select 版本号 from BPM_FR_城市公司预算明细表 where DepartmentID = @dept and 填报年份 = @BudgetYear
    ) e
    order by e.版本号 desc
end
GO
