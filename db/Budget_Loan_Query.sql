-- BudgetManageLib: Budget_Loan_Query, one page of the expense loans the user may see, then their count (BudgetLoanDao.Query), T-SQL for SQL Server.
-- @Condition: a raw ' and ...' fragment over a (Budget_Loan) and t (BPMInstTasks); @BeginIndex/@EndIndex: 1-based rows, newest first.
-- Seen: all for 'admin' or @ViewRight 3 (all); else the user's own loans and those the user handled, with 2 (department) also
-- the loans of the user's departments (System_UserDepartmentRight).
create procedure Budget_Loan_Query @BeginIndex int, @EndIndex int, @Condition varchar(max), @OpUserID int, @OpAccount varchar(50), @ViewRight int
as
begin
    declare @account nvarchar(100)
    declare @from nvarchar(max)
    declare @sql nvarchar(max)
    set @account = replace(isnull(@OpAccount, ''), '''', '''''')
    set @from = ' from Budget_Loan a join BPMInstTasks t on t.TaskID = a.TaskID where t.State <> ''Deleted'' ' + isnull(@Condition, '')
    if isnull(@ViewRight, 0) <> 3 and @account <> 'admin'
    begin
        set @from = @from + ' and (a.ReportAccount = ''' + @account + ''' or a.TaskID in (select TaskID from BPMInstProcSteps'
            + ' where HandlerAccount = ''' + @account + ''' and ProcessName = N''费用借款审批流程'')'
        if @ViewRight = 2
            set @from = @from + ' or a.NSDepartmentID in (select DepartmentID from System_UserDepartmentRight where UserID = '
                + convert(varchar, @OpUserID) + ')'
        set @from = @from + ')'
    end
    set @sql = 'select * from (select a.*, t.State, t.FinishAt, row_number() over(order by a.TaskID desc) as RowNum' + @from
        + ') p where p.RowNum between ' + convert(varchar, @BeginIndex) + ' and ' + convert(varchar, @EndIndex) + ' order by p.RowNum'
        + ' select count(*)' + @from
    exec(@sql)
end
GO
