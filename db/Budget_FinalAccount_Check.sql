-- BudgetManageLib: Budget_FinalAccount_Check, approves (@IsCheck 1) or withdraws the approval (0) of a plan's monthly close (BudgetFinalAccount.CheckFinalAccountCalc), T-SQL for SQL Server.
create procedure Budget_FinalAccount_Check @FinalAccountDetailID bigint, @IsCheck tinyint
as
begin
    if not exists (select 1 from Budget_FinalAccountDetail where ID = @FinalAccountDetailID)
    begin
        select '-100|此预算计划在月结批次中不存在'
        return
    end
    if @IsCheck = 1 and exists (select 1 from Budget_FinalAccountDetail where ID = @FinalAccountDetailID and IsClosing = 0)
    begin
        select '-100|此预算计划未月结'
        return
    end
    update Budget_FinalAccountDetail set IsCheck = @IsCheck where ID = @FinalAccountDetailID
    if @IsCheck = 1
        select '100|审核成功'
    else
        select '100|取消审核成功'
end
GO
