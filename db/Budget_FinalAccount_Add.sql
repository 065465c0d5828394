-- BudgetManageLib: Budget_FinalAccount_Add, a new monthly closing batch with its budget plans (BudgetFinalAccount.AddFinalAccount), T-SQL for SQL Server.
create procedure Budget_FinalAccount_Add @Title varchar(500), @FinalAccountMonth varchar(10), @FinalAccountUserName varchar(100), @FinalAccountUserID int,
    @Remark varchar(1000), @BudgetPlanIDs varchar(max), @UserID bigint, @UserName varchar(100)
as
begin
    declare @FinalAccountID int
    begin tran
    insert into Budget_FinalAccount(Title, FinalAccountMonth, FinalAccountUserID, FinalAccountUserName, OpUserId, OpUserName, OpDate, Remark)
    values(@Title, @FinalAccountMonth, @FinalAccountUserID, @FinalAccountUserName, @UserID, @UserName, getdate(), @Remark)
    set @FinalAccountID = scope_identity()
    -- the plans of the batch, as BudgetFinalAccountDAO.BudgetPlanInsert adds them: NSDepartmentID is the id in 'ObtelixOU://<id>-...'
    insert into Budget_FinalAccountDetail(FinalAccountID, BudgetPlanID, BudgetTitle, FinalAccountMonth, DepartmentID, NSDepartmentID, DepartmentName, OpUserId, OpUserName)
    select @FinalAccountID, TaskID, BudgetTitle, @FinalAccountMonth, DepartmentID, substring(DepartmentID, 13, charindex('-', DepartmentID) - 13), DepartmentName, @UserID, @UserName
    from Budget_BudgetPlan
    where TaskID in (select convert(int, F1) from dbo.f_splitstr(isnull(@BudgetPlanIDs, ''), ',') where F1 <> '')
    order by TaskID
    commit tran
    select '100|新增成功'
end
GO
