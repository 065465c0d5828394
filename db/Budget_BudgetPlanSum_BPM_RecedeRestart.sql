-- BudgetManageLib: Budget_BudgetPlanSum_BPM_RecedeRestart, on a restart rebuilds a plan summary's member plans from its form, back in editing, answering 'code|message', T-SQL for SQL Server.
create procedure Budget_BudgetPlanSum_BPM_RecedeRestart @TaskID int, @UserID bigint
as
begin
    declare @id varchar(50)
    set @id = convert(varchar(50), @TaskID)
    exec Budget_BudgetPlanSum_BPM_CustomBusiness @TaskID = @id, @StepID = '', @IsSaved = '1', @IsFinished = '0', @UserID = @UserID
end
GO
