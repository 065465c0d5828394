-- BudgetManageLib: Budget_FinalAccount_CalcBegin, the first step of a plan's monthly close (BudgetFinalAccount.RealFinalAccount), T-SQL for SQL Server.
-- @ServerConnectStr: the data servers, 'ID∝Name∝ConnectStr∮...' (System_ParamValue 90100585, decoded). Answers 'code|message', then, when the
-- close can run: the batch's plan row (FinalAccountMonth); the servers holding the plan's precincts (ConnectStr, '' for this server, and
-- PrecinctIDList); the plan's subject rows with its budget per month (M1..M12PreMoney), the real money still 0, to be added by the servers.
create procedure Budget_FinalAccount_CalcBegin @FinalAccountDetailID bigint, @ServerConnectStr varchar(max)
as
begin
    declare @BudgetPlanID int
    declare @NSDepartmentID int
    declare @OnYear varchar(4)
    declare @PrecinctID int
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
    update Budget_FinalAccountDetail set IsNeedAccount = 0 where ID = @FinalAccountDetailID
    select @BudgetPlanID = BudgetPlanID, @NSDepartmentID = NSDepartmentID, @OnYear = dbo.Budget_SubjectChartYear(left(FinalAccountMonth, 4))
    from Budget_FinalAccountDetail where ID = @FinalAccountDetailID

    create table #server (ServerID varchar(20), ServerName nvarchar(200), ConnectStr nvarchar(max), PrecinctIDList varchar(4000))
    insert into #server(ServerID, ServerName, ConnectStr, PrecinctIDList)
    select dbo.Get_StrArrayStrOfIndex(F1, N'∝', 1), dbo.Get_StrArrayStrOfIndex(F1, N'∝', 2), isnull(dbo.Get_StrArrayStrOfIndex(F1, N'∝', 3), ''), ''
    from dbo.f_splitstr(isnull(@ServerConnectStr, ''), N'∮') where F1 <> ''
    -- the precincts of the plan's department, each on its data server; one not on a listed server is on this one
    create table #precinct (PrecinctID int, ServerID varchar(20))
    insert into #precinct(PrecinctID, ServerID)
    select h.ID, isnull(s.ServerID, '')
    from CRM_HouseInfo h
    inner join System_Department d on h.DepartmentID = d.ID
    left join #server s on s.ServerID = h.DataServerID
    where h.ResKind = 1 and d.DepartmentID = @NSDepartmentID
    if exists (select 1 from #precinct where ServerID = '')
        insert into #server(ServerID, ServerName, ConnectStr, PrecinctIDList) values('', '', '', '')
    set @PrecinctID = 0
    while 1 = 1
    begin
        set @PrecinctID = (select min(PrecinctID) from #precinct where PrecinctID > @PrecinctID)
        if @PrecinctID is null break
        update #server set PrecinctIDList = PrecinctIDList + case when PrecinctIDList = '' then '' else ',' end + convert(varchar(20), @PrecinctID)
        where ServerID = (select ServerID from #precinct where PrecinctID = @PrecinctID)
    end

    select '100|开始月结'
    select * from Budget_FinalAccountDetail where ID = @FinalAccountDetailID
    select ServerID, ServerName, ConnectStr, PrecinctIDList from #server where PrecinctIDList <> '' order by ServerID
    select b.SubjectCode, isnull(s.SubjectName, b.SubjectCodeName) SubjectName, 0 IsOnMonth,
        isnull(b.M1MoneyPre, 0) M1PreMoney, isnull(b.M2MoneyPre, 0) M2PreMoney, isnull(b.M3MoneyPre, 0) M3PreMoney, isnull(b.M4MoneyPre, 0) M4PreMoney,
        isnull(b.M5MoneyPre, 0) M5PreMoney, isnull(b.M6MoneyPre, 0) M6PreMoney, isnull(b.M7MoneyPre, 0) M7PreMoney, isnull(b.M8MoneyPre, 0) M8PreMoney,
        isnull(b.M9MoneyPre, 0) M9PreMoney, isnull(b.M10MoneyPre, 0) M10PreMoney, isnull(b.M11MoneyPre, 0) M11PreMoney, isnull(b.M12MoneyPre, 0) M12PreMoney,
        0 M1RealMoney, 0 M2RealMoney, 0 M3RealMoney, 0 M4RealMoney, 0 M5RealMoney, 0 M6RealMoney,
        0 M7RealMoney, 0 M8RealMoney, 0 M9RealMoney, 0 M10RealMoney, 0 M11RealMoney, 0 M12RealMoney,
        isnull(s.ChargeItemIDList, '') ChargeItemIDList, isnull(s.ChargeInYear, '') ChargeInYear,
        isnull(s.IsDiscountSubject, 0) IsDiscountSubject, isnull(s.IsPreChargeSubject, 0) IsPreChargeSubject
    from Budget_BudgetDetail b
    left join Wygl_Charge_UfidaSubject s on s.SubjectCode = b.SubjectCode and s.OnYear = @OnYear
    where b.BudgetPlanID = @BudgetPlanID
    order by b.SubjectCode
end
GO
