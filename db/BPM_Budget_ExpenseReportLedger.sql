-- BudgetManageLib: BPM_Budget_ExpenseReportLedger, the ledger work of a reimbursement's ReportData (as BudgetDetailDAO's ledger SQL does it), T-SQL for SQL Server.
-- @data: records split by '※', each {SubjectCode:'x',BudgetPlanID:n,M3ReportMoney:v,...} (key:value or key=value); a record's own
-- BudgetPlanID (not 0) wins over @plan_id; every other key is a ledger column once ReportMoney is replaced. Called by
-- BPM_Budget_ExpenseReport and BPM_BudgetJt_ExpenseReport. @op 0 freeze: [..ReportingFreeze] +=; 1 complete: [..ReportingFreeze] -=,
-- [..MoneyReal] += (CallBrotherMoney keys skipped); 2 release: [..ReportingFreeze] -=; 3 roll back: [..MoneyReal] -=.
create procedure BPM_Budget_ExpenseReportLedger @data nvarchar(max), @op int, @plan_id int
as
begin
    declare @rest nvarchar(max)
    declare @record nvarchar(max)
    declare @pair nvarchar(max)
    declare @pos int
    declare @sep int
    declare @key nvarchar(200)
    declare @value nvarchar(200)
    declare @amount nvarchar(50)
    declare @subject nvarchar(50)
    declare @record_plan nvarchar(50)
    declare @freeze nvarchar(300)
    declare @real nvarchar(300)
    declare @set nvarchar(max)
    declare @sql nvarchar(max)
    set @rest = isnull(@data, '')
    while len(@rest) > 0
    begin
        set @pos = charindex(N'※', @rest)
        if @pos = 0
        begin
            set @record = @rest
            set @rest = ''
        end
        else
        begin
            set @record = left(@rest, @pos - 1)
            set @rest = substring(@rest, @pos + 1, len(@rest))
        end
        set @record = ltrim(rtrim(@record))
        if left(@record, 1) = '{' set @record = substring(@record, 2, len(@record))
        if right(@record, 1) = '}' set @record = left(@record, len(@record) - 1)
        set @subject = null
        set @record_plan = null
        set @set = ''
        while len(@record) > 0
        begin
            set @pos = charindex(',', @record)
            if @pos = 0
            begin
                set @pair = @record
                set @record = ''
            end
            else
            begin
                set @pair = left(@record, @pos - 1)
                set @record = substring(@record, @pos + 1, len(@record))
            end
            set @sep = charindex(':', @pair)
            if @sep = 0 or (charindex('=', @pair) > 0 and charindex('=', @pair) < @sep) set @sep = charindex('=', @pair)
            if @sep > 0
            begin
                set @key = replace(replace(ltrim(rtrim(left(@pair, @sep - 1))), '''', ''), '"', '')
                set @value = replace(replace(ltrim(rtrim(substring(@pair, @sep + 1, len(@pair)))), '''', ''), '"', '')
                if @key = 'SubjectCode' set @subject = @value
                else if @key = 'BudgetPlanID' set @record_plan = @value
                else if @key <> ''
                begin
                    set @amount = convert(varchar(50), convert(decimal(18, 2), @value))
                    set @freeze = '[' + replace(replace(@key, 'ReportMoney', 'ReportingFreeze'), ']', ']]') + ']'
                    set @real = '[' + replace(replace(@key, 'ReportMoney', 'MoneyReal'), ']', ']]') + ']'
                    if @op = 0 set @set = @set + @freeze + ' += ' + @amount + ', '
                    else if @op = 1 and right(@key, 16) <> 'CallBrotherMoney' set @set = @set + @freeze + ' -= ' + @amount + ', ' + @real + ' += ' + @amount + ', '
                    else if @op = 2 set @set = @set + @freeze + ' -= ' + @amount + ', '
                    else if @op = 3 set @set = @set + @real + ' -= ' + @amount + ', '
                end
            end
        end
        if @subject is not null
        begin
            set @sql = 'update Budget_BudgetDetail set ' + @set + 'UpdateDate = getdate() where BudgetPlanID = '
                + convert(varchar(20), case when isnull(@record_plan, '') in ('', '0') then @plan_id else convert(int, @record_plan) end)
                + ' and SubjectCode = ''' + replace(@subject, '''', '''''') + ''''
            exec(@sql)
        end
    end
end
GO
