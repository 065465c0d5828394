-- BudgetManageLib: BPM_BudgetGetFREdition, the latest edition (版本号) of a department's FR budget for a year, T-SQL for SQL Server.
-- One row, one cell (dbo.Budget_FREdition over the department and the city-company table), null when FR has nothing.
-- @BudgetDepartID is 'ObtelixOU://<id>-<name>' or the bare id.
create procedure BPM_BudgetGetFREdition @BudgetDepartID varchar(200), @BudgetYear bigint
as
begin
    declare @dept nvarchar(50)
    set @dept = dbo.Get_StrArrayStrOfIndex(replace(@BudgetDepartID, 'ObtelixOU://', ''), '-', 1)
    select dbo.Budget_FREdition(@dept, @BudgetYear) as 版本号
end
GO
