-- BudgetManageLib: Budget_ExpenseApply_GetByQuery, one page of monthly fund applications (@PageIndex from 0, as the module's paged report lists count) matching the caller's "and ..." condition, then their total count.
create procedure Budget_ExpenseApply_GetByQuery @PageIndex int, @PageSize int, @Condition nvarchar(max), @OrderBy nvarchar(250) = 'a.LastCommitDateTime desc'
as
begin
    declare @sql nvarchar(max)
    if isnull(@OrderBy, '') = '' set @OrderBy = 'a.LastCommitDateTime desc'
    set @sql = 'select * from (select row_number() over(order by ' + @OrderBy + ') as RowNum, a.* from Budget_ExpenseApply a where 1=1 ' + isnull(@Condition, '')
        + ') t where RowNum between ' + convert(varchar(20), @PageIndex * @PageSize + 1) + ' and ' + convert(varchar(20), (@PageIndex + 1) * @PageSize) + ' order by RowNum'
    exec(@sql)
    set @sql = 'select count(*) as TotalCount from Budget_ExpenseApply a where 1=1 ' + isnull(@Condition, '')
    exec(@sql)
end
GO
