-- BudgetManageLib: Budget_ExpenseApply_FindAfterRelatedBudgetFlow, the running or approved expense reports and loans committed after this monthly fund application on its plan and subjects (ProcessNum, ProcessName).
create procedure Budget_ExpenseApply_FindAfterRelatedBudgetFlow @TaskID int
as
begin
    select c.TaskID, c.ExpenseReportNum as ProcessNum, t.ProcessName
    from Budget_ExpenseReport c
    inner join BPMInstTasks t on t.TaskID = c.TaskID
    inner join Budget_ExpenseApply a on a.TaskID = @TaskID and a.BudgetPlanID = c.BudgetPlanID
    where t.State in ('Running', 'Approved')
        and c.LastCommitDateTime > a.LastCommitDateTime
        and exists (select 1 from Budget_ExpenseReportDetail d inner join Budget_ExpenseApplyDetail e on e.SubjectCode = d.SubjectCode
                    where d.TaskID = c.TaskID and e.TaskID = @TaskID)
    union all
    select c.TaskID, c.ExpenseReportNum as ProcessNum, t.ProcessName
    from Budget_Loan c
    inner join BPMInstTasks t on t.TaskID = c.TaskID
    inner join Budget_ExpenseApply a on a.TaskID = @TaskID and a.BudgetPlanID = c.BudgetPlanID
    where t.State in ('Running', 'Approved')
        and c.LastCommitDateTime > a.LastCommitDateTime
        and exists (select 1 from Budget_LoanDetail d inner join Budget_ExpenseApplyDetail e on e.SubjectCode = d.SubjectCode
                    where d.TaskID = c.TaskID and e.TaskID = @TaskID)
end
GO
