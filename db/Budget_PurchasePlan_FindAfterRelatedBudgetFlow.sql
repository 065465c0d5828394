-- BudgetManageLib: Budget_PurchasePlan_FindAfterRelatedBudgetFlow, the running or approved expense reports and loans made against this monthly purchase plan (PurchasePlanID; ProcessNum, ProcessName).
create procedure Budget_PurchasePlan_FindAfterRelatedBudgetFlow @TaskID int
as
begin
    select c.TaskID, c.ExpenseReportNum as ProcessNum, t.ProcessName
    from Budget_ExpenseReport c
    inner join BPMInstTasks t on t.TaskID = c.TaskID
    where c.PurchasePlanID = @TaskID and t.State in ('Running', 'Approved')
    union all
    select c.TaskID, c.ExpenseReportNum as ProcessNum, t.ProcessName
    from Budget_Loan c
    inner join BPMInstTasks t on t.TaskID = c.TaskID
    where c.PurchasePlanID = @TaskID and t.State in ('Running', 'Approved')
end
GO
