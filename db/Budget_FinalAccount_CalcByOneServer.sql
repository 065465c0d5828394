-- BudgetManageLib: Budget_FinalAccount_CalcByOneServer, adds one data server's figures to a monthly close's subject rows (BudgetFinalAccount.RealFinalAccount), T-SQL for SQL Server.
-- @SubjectStr: the subject rows so far, '#'-separated, each a list of SQL literals in the columns of #subject. The month's real money of the
-- approved plans of @PrecinctIDList's precincts is added to the rows' month (IsOnMonth 1). Answers 'code|message', then the updated rows.
create procedure Budget_FinalAccount_CalcByOneServer @FinalAccountMonth varchar(10), @PrecinctIDList varchar(4000), @SubjectStr nvarchar(max)
as
begin
    declare @Year int
    declare @Month varchar(2)
    declare @sql nvarchar(max)
    set @Year = convert(int, left(@FinalAccountMonth, 4))
    set @Month = convert(varchar(2), convert(int, substring(@FinalAccountMonth, 6, 2)))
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
    create table #real (SubjectCode nvarchar(50), RealMoney decimal(18,2))
    insert into #real(SubjectCode, RealMoney)
    select d.SubjectCode, sum(case @Month when '1' then d.M1MoneyReal when '2' then d.M2MoneyReal when '3' then d.M3MoneyReal when '4' then d.M4MoneyReal
        when '5' then d.M5MoneyReal when '6' then d.M6MoneyReal when '7' then d.M7MoneyReal when '8' then d.M8MoneyReal when '9' then d.M9MoneyReal
        when '10' then d.M10MoneyReal when '11' then d.M11MoneyReal when '12' then d.M12MoneyReal else 0 end)
    from Budget_BudgetDetail d
    inner join Budget_BudgetPlan p on d.BudgetPlanID = p.TaskID
    inner join BPMInstTasks t on t.TaskID = p.TaskID
    where t.State = 'Approved' and p.BudgetYear = @Year
        and p.PrecinctID in (select convert(int, F1) from dbo.f_splitstr(isnull(@PrecinctIDList, ''), ',') where F1 <> '')
    group by d.SubjectCode
    set @sql = 'update #subject set IsOnMonth = 1, M' + @Month + 'RealMoney = M' + @Month + 'RealMoney + isnull(r.RealMoney, 0) '
        + 'from #subject inner join #real r on #subject.SubjectCode = r.SubjectCode'
    exec(@sql)
    select '100|计算成功'
    select * from #subject order by SubjectCode
end
GO
