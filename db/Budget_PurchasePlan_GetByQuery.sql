-- BudgetManageLib: Budget_PurchasePlan_GetByQuery, one page of monthly purchase plans (@PageIndex from 0, as the module's paged report lists count) matching the caller's "and ..." condition, then their total count.
create procedure Budget_PurchasePlan_GetByQuery @PageIndex int, @PageSize int, @Condition nvarchar(1000), @OrderBy nvarchar(250) = 'a.LastCommitDateTime desc'
as
begin
    declare @sql nvarchar(max)
    if isnull(@OrderBy, '') = '' set @OrderBy = 'a.LastCommitDateTime desc'
    set @sql = 'select * from (select row_number() over(order by ' + @OrderBy + ') as RowNum, a.* from Budget_PurchasePlan a where 1=1 ' + isnull(@Condition, '')
        + ') t where RowNum between ' + convert(varchar(20), @PageIndex * @PageSize + 1) + ' and ' + convert(varchar(20), (@PageIndex + 1) * @PageSize) + ' order by RowNum'
    exec(@sql)
    set @sql = 'select count(*) as TotalCount from Budget_PurchasePlan a where 1=1 ' + isnull(@Condition, '')
    exec(@sql)
end
GO
