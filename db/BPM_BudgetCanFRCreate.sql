-- BudgetManageLib: BPM_BudgetCanFRCreate, the plans that keep a department from creating another plan of the year from FR, T-SQL for SQL Server.
-- Any row returned refuses: a plan of that department and year is submitted (2) or approved (3) in FR's preparation status.
-- @BudgetDepartID is 'ObtelixOU://<id>-<name>' or the bare id.
create procedure BPM_BudgetCanFRCreate @BudgetDepartID varchar(200), @BudgetYear bigint
as
begin
    declare @dept nvarchar(50)
    set @dept = dbo.Get_StrArrayStrOfIndex(replace(@BudgetDepartID, 'ObtelixOU://', ''), '-', 1)
    select TaskID, 制作情况 from BPM_FR_预算制作情况
    where DepartmentID = @dept and 填报年份 = @BudgetYear and 制作情况 in (2, 3)
end
GO
