-- BudgetManageLib: the user functions the module's SQL calls (dbo.Get_StrArrayStrOfIndex, dbo.f_splitstr) and those its procedures share, T-SQL for SQL Server.
-- The @index-th (1-based) piece of @str split at @split; null when there are fewer pieces. len(x + 'x') - 1 counts trailing blanks.
create function dbo.Get_StrArrayStrOfIndex(@str nvarchar(max), @split nvarchar(100), @index int)
returns nvarchar(4000)
as
begin
    declare @splitLen int
    declare @start int
    declare @pos int
    declare @n int
    if @str is null or @split is null or @index is null or @index < 1 return null
    set @splitLen = len(@split + 'x') - 1
    if @splitLen = 0
    begin
        if @index = 1 return @str
        return null
    end
    set @start = 1
    set @n = 1
    set @pos = charindex(@split, @str)
    while @n < @index
    begin
        if @pos = 0 return null
        set @start = @pos + @splitLen
        set @pos = charindex(@split, @str, @start)
        set @n = @n + 1
    end
    if @pos = 0 set @pos = len(@str + 'x')
    return substring(@str, @start, @pos - @start)
end
GO
-- The pieces of @str split at @split, one row each, trimmed; an empty piece after a final separator is left out.
create function dbo.f_splitstr(@str nvarchar(max), @split nvarchar(100))
returns @t table (F1 nvarchar(4000))
as
begin
    declare @splitLen int
    declare @start int
    declare @pos int
    if @str is null or @split is null return
    set @splitLen = len(@split + 'x') - 1
    if @splitLen = 0
    begin
        insert into @t (F1) values (ltrim(rtrim(@str)))
        return
    end
    set @start = 1
    set @pos = charindex(@split, @str)
    while @pos > 0
    begin
        insert into @t (F1) values (ltrim(rtrim(substring(@str, @start, @pos - @start))))
        set @start = @pos + @splitLen
        set @pos = charindex(@split, @str, @start)
    end
    if @start < len(@str + 'x')
        insert into @t (F1) values (ltrim(rtrim(substring(@str, @start, len(@str + 'x') - @start))))
    return
end
GO
-- The OnYear of the subject chart (Wygl_Charge_UfidaSubject) for budget year @year: the year when the chart has subjects of that year,
-- else '' (the year-less chart), as BudgetDetailDAO.GetOnYearByBudgetPlanID chooses it.
create function dbo.Budget_SubjectChartYear(@year nvarchar(10))
returns nvarchar(10)
as
begin
    if exists (select 1 from Wygl_Charge_UfidaSubject where OnYear = @year) return @year
    return ''
end
GO
-- FR's latest edition (版本号) of a department's budget for a year, over the department table BPM_FR_预算明细表 and the city-company
-- table BPM_FR_城市公司预算明细表; null when FR has none. @dept is FR's department id (the id without 'ObtelixOU://' and the name).
create function dbo.Budget_FREdition(@dept nvarchar(50), @year int)
returns nvarchar(50)
as
begin
    declare @edition nvarchar(50)
    select @edition = max(e.版本号) from (
        select 版本号 from BPM_FR_预算明细表 where DepartmentID = @dept and 填报年份 = @year
        union
        select 版本号 from BPM_FR_城市公司预算明细表 where DepartmentID = @dept and 填报年份 = @year
    ) e
    return @edition
end
GO
-- FR's budget rows of a department and year in its latest edition (all editions before 2022, when FR kept none): the department
-- table's, else, when that has none, the city-company table's; 预算合计 is the year total (the city-company table's SumMoney).
create function dbo.Budget_FRRows(@dept nvarchar(50), @year int)
returns @t table (科目代码 nvarchar(50), JanMoney decimal(18,2), FebMoney decimal(18,2), MarMoney decimal(18,2), AprMoney decimal(18,2),
    MayMoney decimal(18,2), JunMoney decimal(18,2), JulMoney decimal(18,2), AugMoney decimal(18,2), SepMoney decimal(18,2),
    OctMoney decimal(18,2), NovMoney decimal(18,2), DecMoney decimal(18,2), 预算合计 decimal(18,2))
as
begin
    declare @edition nvarchar(50)
    set @edition = dbo.Budget_FREdition(@dept, @year)
    insert into @t select 科目代码, JanMoney, FebMoney, MarMoney, AprMoney, MayMoney, JunMoney, JulMoney, AugMoney, SepMoney, OctMoney, NovMoney, DecMoney, 预算合计
    from BPM_FR_预算明细表 where DepartmentID = @dept and 填报年份 = @year and (版本号 = @edition or @year < 2022)
    if not exists (select 1 from @t)
        insert into @t select 科目代码, JanMoney, FebMoney, MarMoney, AprMoney, MayMoney, JunMoney, JulMoney, AugMoney, SepMoney, OctMoney, NovMoney, DecMoney, SumMoney
        from BPM_FR_城市公司预算明细表 where DepartmentID = @dept and 填报年份 = @year and (版本号 = @edition or @year < 2022)
    return
end
GO
