-- BudgetManageLib: Budget_FinalAccount_CalcEnd, the last step of a plan's monthly close (BudgetFinalAccount.RealFinalAccount), T-SQL for SQL Server.
-- Writes the subject rows of @SubjectStr (as Budget_FinalAccount_CalcByOneServer reads it) and the plan's precincts, and marks the plan closed;
-- BudgetFinalAccountDAO.UnDoFinalAccountCalc undoes it. Answers 'code|message'.
create procedure Budget_FinalAccount_CalcEnd @FinalAccountDetailID bigint, @SubjectStr nvarchar(max)
as
begin
    declare @NSDepartmentID int
    declare @sql nvarchar(max)
    if not exists (select 1 from Budget_FinalAccountDetail where ID = @FinalAccountDetailID)
    begin
        select '-100|此预算计划在月结批次中不存在'
        return
    end
    if exists (select 1 from Budget_FinalAccountDetail where ID = @FinalAccountDetailID and IsClosing = 1)
    begin
        select '-100|此预算计划已月结'
        return
    end
    select @NSDepartmentID = NSDepartmentID from Budget_FinalAccountDetail where ID = @FinalAccountDetailID
    create table #subject (SubjectCode nvarchar(50), SubjectName nvarchar(200), IsOnMonth int,
        M1PreMoney decimal(18,2), M2PreMoney decimal(18,2), M3PreMoney decimal(18,2), M4PreMoney decimal(18,2), M5PreMoney decimal(18,2), M6PreMoney decimal(18,2),
        M7PreMoney decimal(18,2), M8PreMoney decimal(18,2), M9PreMoney decimal(18,2), M10PreMoney decimal(18,2), M11PreMoney decimal(18,2), M12PreMoney decimal(18,2),
        M1RealMoney decimal(18,2), M2RealMoney decimal(18,2), M3RealMoney decimal(18,2), M4RealMoney decimal(18,2), M5RealMoney decimal(18,2), M6RealMoney decimal(18,2),
        M7RealMoney decimal(18,2), M8RealMoney decimal(18,2), M9RealMoney decimal(18,2), M10RealMoney decimal(18,2), M11RealMoney decimal(18,2), M12RealMoney decimal(18,2),
        ChargeItemIDList nvarchar(max), ChargeInYear nvarchar(50), IsDiscountSubject int, IsPreChargeSubject int)
    if isnull(@SubjectStr, '') <> ''
    begin
        set @sql = 'insert into #subject select ' + replace(@SubjectStr, '#', ' union all select ')
        exec(@sql)
    end
    begin tran
    delete from Budget_FinalAccountDetailSubject where FinalAccountDetailID = @FinalAccountDetailID
    delete from Budget_FinalAccountDetailPrecinct where FinalAccountDetailID = @FinalAccountDetailID
    insert into Budget_FinalAccountDetailSubject(FinalAccountDetailID, SubjectCode, SubjectName, IsOnMonth,
        M1PreMoney, M2PreMoney, M3PreMoney, M4PreMoney, M5PreMoney, M6PreMoney, M7PreMoney, M8PreMoney, M9PreMoney, M10PreMoney, M11PreMoney, M12PreMoney,
        M1RealMoney, M2RealMoney, M3RealMoney, M4RealMoney, M5RealMoney, M6RealMoney, M7RealMoney, M8RealMoney, M9RealMoney, M10RealMoney, M11RealMoney, M12RealMoney,
        ChargeItemIDList, ChargeInYear, IsDiscountSubject, IsPreChargeSubject)
    select @FinalAccountDetailID, SubjectCode, SubjectName, IsOnMonth,
        M1PreMoney, M2PreMoney, M3PreMoney, M4PreMoney, M5PreMoney, M6PreMoney, M7PreMoney, M8PreMoney, M9PreMoney, M10PreMoney, M11PreMoney, M12PreMoney,
        M1RealMoney, M2RealMoney, M3RealMoney, M4RealMoney, M5RealMoney, M6RealMoney, M7RealMoney, M8RealMoney, M9RealMoney, M10RealMoney, M11RealMoney, M12RealMoney,
        ChargeItemIDList, ChargeInYear, IsDiscountSubject, IsPreChargeSubject
    from #subject order by SubjectCode
    insert into Budget_FinalAccountDetailPrecinct(FinalAccountDetailID, PrecinctID)
    select @FinalAccountDetailID, h.ID
    from CRM_HouseInfo h inner join System_Department d on h.DepartmentID = d.ID
    where h.ResKind = 1 and d.DepartmentID = @NSDepartmentID
    order by h.ID
    update Budget_FinalAccountDetail set IsClosing = 1 where ID = @FinalAccountDetailID
    commit tran
    select '100|月结成功'
end
GO
