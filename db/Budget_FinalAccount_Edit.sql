-- BudgetManageLib: Budget_FinalAccount_Edit, changes a monthly closing batch's header (BudgetFinalAccount.EditFinalAccount), T-SQL for SQL Server.
create procedure Budget_FinalAccount_Edit @FinalAccountID bigint, @Title varchar(500), @FinalAccountMonth varchar(10), @FinalAccountUserName varchar(100),
    @FinalAccountUserID int, @Remark varchar(1000), @UserID bigint, @UserName varchar(100)
as
begin
    if not exists (select 1 from Budget_FinalAccount where ID = @FinalAccountID)
    begin
        select '-100|此月结批次不存在'
        return
    end
    -- the month of a batch that has closed plans stays
    if exists (select 1 from Budget_FinalAccountDetail where FinalAccountID = @FinalAccountID and IsClosing = 1 and FinalAccountMonth <> @FinalAccountMonth)
    begin
        select '-100|存在已月结的预算计划，不允许修改月结月份'
        return
    end
    begin tran
    update Budget_FinalAccount
    set Title = @Title, FinalAccountMonth = @FinalAccountMonth, FinalAccountUserName = @FinalAccountUserName, FinalAccountUserID = @FinalAccountUserID,
        Remark = @Remark, OpUserId = @UserID, OpUserName = @UserName, OpDate = getdate()
    where ID = @FinalAccountID
    update Budget_FinalAccountDetail set FinalAccountMonth = @FinalAccountMonth where FinalAccountID = @FinalAccountID
    commit tran
    select '100|修改成功'
end
GO
