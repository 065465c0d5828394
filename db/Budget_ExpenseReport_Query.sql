-- BudgetManageLib: Budget_ExpenseReport_Query, rows @BeginIndex to @EndIndex (1-based, newest first) of the reimbursements matching the caller's "and ..." condition that the user may see, then their total count.
-- The user sees everything when @OpAccount is admin or @ViewRight is 3 (all); else the reports they filed or handled, and with @ViewRight 2 those of their departments.
create procedure Budget_ExpenseReport_Query @BeginIndex int, @EndIndex int, @Condition nvarchar(max), @OpUserID int, @OpAccount varchar(50), @ViewRight int
as
begin
    declare @from nvarchar(max)
    declare @sql nvarchar(max)
    declare @account nvarchar(100)
    set @account = '''' + replace(isnull(@OpAccount, ''), '''', '''''') + ''''
    set @from = ' from Budget_ExpenseReport a, BPMInstTasks t where a.TaskID = t.TaskID and t.State <> ''Deleted'' ' + isnull(@Condition, '')
    if isnull(@OpAccount, '') <> 'admin' and isnull(@ViewRight, 0) <> 3
    begin
        set @from = @from + ' and (a.ReportAccount = ' + @account
            + ' or a.TaskID in (select TaskID from BPMInstProcSteps where HandlerAccount = ' + @account + ')'
        if @ViewRight = 2
            set @from = @from + ' or a.NSDepartmentID in (select DepartmentID from System_UserDepartmentRight where UserID = ' + convert(varchar(20), isnull(@OpUserID, 0)) + ')'
        set @from = @from + ')'
    end
    set @sql = 'select * from (select row_number() over(order by a.TaskID desc) as RowNum, a.*, t.State, t.FinishAt' + @from
        + ') p where RowNum between ' + convert(varchar(20), @BeginIndex) + ' and ' + convert(varchar(20), @EndIndex) + ' order by RowNum'
    exec(@sql)
    set @sql = 'select count(*) as TotalCount' + @from
    exec(@sql)
end
GO
