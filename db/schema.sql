-- BudgetManageLib: the budget module's tables (Budget_*, Wygl_Charge_UfidaSubject, BPM_* form tables), T-SQL for SQL Server.
create table Budget_BudgetDetail (
    ID int identity(1,1) primary key,
    BudgetPlanID int not null,
    SubjectCodeID int,
    SubjectCode nvarchar(50) not null,
    SubjectCodeName nvarchar(200),
    M1MoneyPre decimal(18,2) default 0, M1RetainedMoney decimal(18,2) default 0, M1MoneyReal decimal(18,2) default 0, M1ReportingFreeze decimal(18,2) default 0, M1AdjustMoney decimal(18,2) default 0, M1ApplyedMoney decimal(18,2) default 0, M1ApplyFreeze decimal(18,2) default 0, M1BudgetingFreeze int default 0, M1CallBrotherMoney decimal(18,2) default 0,
    M2MoneyPre decimal(18,2) default 0, M2RetainedMoney decimal(18,2) default 0, M2MoneyReal decimal(18,2) default 0, M2ReportingFreeze decimal(18,2) default 0, M2AdjustMoney decimal(18,2) default 0, M2ApplyedMoney decimal(18,2) default 0, M2ApplyFreeze decimal(18,2) default 0, M2BudgetingFreeze int default 0, M2CallBrotherMoney decimal(18,2) default 0,
    M3MoneyPre decimal(18,2) default 0, M3RetainedMoney decimal(18,2) default 0, M3MoneyReal decimal(18,2) default 0, M3ReportingFreeze decimal(18,2) default 0, M3AdjustMoney decimal(18,2) default 0, M3ApplyedMoney decimal(18,2) default 0, M3ApplyFreeze decimal(18,2) default 0, M3BudgetingFreeze int default 0, M3CallBrotherMoney decimal(18,2) default 0,
    M4MoneyPre decimal(18,2) default 0, M4RetainedMoney decimal(18,2) default 0, M4MoneyReal decimal(18,2) default 0, M4ReportingFreeze decimal(18,2) default 0, M4AdjustMoney decimal(18,2) default 0, M4ApplyedMoney decimal(18,2) default 0, M4ApplyFreeze decimal(18,2) default 0, M4BudgetingFreeze int default 0, M4CallBrotherMoney decimal(18,2) default 0,
    M5MoneyPre decimal(18,2) default 0, M5RetainedMoney decimal(18,2) default 0, M5MoneyReal decimal(18,2) default 0, M5ReportingFreeze decimal(18,2) default 0, M5AdjustMoney decimal(18,2) default 0, M5ApplyedMoney decimal(18,2) default 0, M5ApplyFreeze decimal(18,2) default 0, M5BudgetingFreeze int default 0, M5CallBrotherMoney decimal(18,2) default 0,
    M6MoneyPre decimal(18,2) default 0, M6RetainedMoney decimal(18,2) default 0, M6MoneyReal decimal(18,2) default 0, M6ReportingFreeze decimal(18,2) default 0, M6AdjustMoney decimal(18,2) default 0, M6ApplyedMoney decimal(18,2) default 0, M6ApplyFreeze decimal(18,2) default 0, M6BudgetingFreeze int default 0, M6CallBrotherMoney decimal(18,2) default 0,
    M7MoneyPre decimal(18,2) default 0, M7RetainedMoney decimal(18,2) default 0, M7MoneyReal decimal(18,2) default 0, M7ReportingFreeze decimal(18,2) default 0, M7AdjustMoney decimal(18,2) default 0, M7ApplyedMoney decimal(18,2) default 0, M7ApplyFreeze decimal(18,2) default 0, M7BudgetingFreeze int default 0, M7CallBrotherMoney decimal(18,2) default 0,
    M8MoneyPre decimal(18,2) default 0, M8RetainedMoney decimal(18,2) default 0, M8MoneyReal decimal(18,2) default 0, M8ReportingFreeze decimal(18,2) default 0, M8AdjustMoney decimal(18,2) default 0, M8ApplyedMoney decimal(18,2) default 0, M8ApplyFreeze decimal(18,2) default 0, M8BudgetingFreeze int default 0, M8CallBrotherMoney decimal(18,2) default 0,
    M9MoneyPre decimal(18,2) default 0, M9RetainedMoney decimal(18,2) default 0, M9MoneyReal decimal(18,2) default 0, M9ReportingFreeze decimal(18,2) default 0, M9AdjustMoney decimal(18,2) default 0, M9ApplyedMoney decimal(18,2) default 0, M9ApplyFreeze decimal(18,2) default 0, M9BudgetingFreeze int default 0, M9CallBrotherMoney decimal(18,2) default 0,
    M10MoneyPre decimal(18,2) default 0, M10RetainedMoney decimal(18,2) default 0, M10MoneyReal decimal(18,2) default 0, M10ReportingFreeze decimal(18,2) default 0, M10AdjustMoney decimal(18,2) default 0, M10ApplyedMoney decimal(18,2) default 0, M10ApplyFreeze decimal(18,2) default 0, M10BudgetingFreeze int default 0, M10CallBrotherMoney decimal(18,2) default 0,
    M11MoneyPre decimal(18,2) default 0, M11RetainedMoney decimal(18,2) default 0, M11MoneyReal decimal(18,2) default 0, M11ReportingFreeze decimal(18,2) default 0, M11AdjustMoney decimal(18,2) default 0, M11ApplyedMoney decimal(18,2) default 0, M11ApplyFreeze decimal(18,2) default 0, M11BudgetingFreeze int default 0, M11CallBrotherMoney decimal(18,2) default 0,
    M12MoneyPre decimal(18,2) default 0, M12RetainedMoney decimal(18,2) default 0, M12MoneyReal decimal(18,2) default 0, M12ReportingFreeze decimal(18,2) default 0, M12AdjustMoney decimal(18,2) default 0, M12ApplyedMoney decimal(18,2) default 0, M12ApplyFreeze decimal(18,2) default 0, M12BudgetingFreeze int default 0, M12CallBrotherMoney decimal(18,2) default 0,
    MonthAllPre decimal(18,2) default 0, MonthAllRetained decimal(18,2) default 0, MonthAllMoneyReal decimal(18,2) default 0,
    MonthAllReportingFreeze decimal(18,2) default 0, MonthAllAdjustMoney decimal(18,2) default 0, MonthAllApplyedMoney decimal(18,2) default 0,
    MonthAllApplyFreeze decimal(18,2) default 0, MonthAllBudgetingFreeze int default 0, MonthAllCallBrotherMoney decimal(18,2) default 0,
    Remark nvarchar(max),
    PrevYearValue decimal(18,2) default 0,
    CompareToPrevYear decimal(18,2) default 0,
    UpdateDate datetime
)
GO
create table Budget_BudgetPlan (
    TaskID int primary key,
    BudgetYear int,
    DepartmentID nvarchar(200),
    DepartmentName nvarchar(200),
    BudgetTitle nvarchar(200),
    BudgetType int,
    BudgetTypeName nvarchar(100),
    Description nvarchar(max),
    HandleAccount nvarchar(50),
    HandleUserID int,
    HandleUserName nvarchar(50),
    HandleDate datetime,
    BudgetDetailData nvarchar(max),
    ReportFileData nvarchar(max),
    UnWork int default 0,
    PrecinctID int default 0
)
GO
-- the plan summary (预算计划汇总审批流程) form: the year and the member plans chosen (TaskIDs, comma list);
-- SumState 0 editing, 1 in approval, 2 approved
create table Budget_BudgetPlanSum (
    TaskID int primary key,
    BudgetYear int,
    SumTitle nvarchar(200),
    BudgetPlanIDs nvarchar(max),
    SumState int default 0,
    LastUserID bigint
)
GO
-- the summary's business data: one row per member plan, cleared on reject, abort and delete, rebuilt on restart
create table Budget_BudgetPlanSumDetail (
    ID int identity(1,1) primary key,
    TaskID int,
    BudgetPlanID int
)
GO
-- FRStatus: the adjustment's FR (freeze) status, set by BPM_BudgetUpdateAdjustFRStatus (1 cancelled, 2 frozen, 3 approved)
create table Budget_BudgetAdjust (
    TaskID int primary key,
    BudgetPlanID int,
    BudgetPlanTitle nvarchar(200),
    DepartmentID nvarchar(200),
    NSDepartmentID int,
    DepartmentName nvarchar(200),
    BudgetAdjustNum nvarchar(50),
    ApplyUserID int,
    ApplyUserName nvarchar(50),
    ApplyAccount nvarchar(50),
    ApplyDate datetime,
    AdjustReason nvarchar(max),
    AdjustType int,
    AdjustTypeName nvarchar(100),
    BudgetType int,
    BudgetTypeName nvarchar(100),
    ModifyData nvarchar(max),
    DetailData nvarchar(max),
    LastCommitDateTime datetime,
    PrecinctID int default 0,
    OtherMatterTaskID int,
    FRStatus int
)
GO
create table Budget_BudgetAdjustDetail (
    TermID int identity(1,1) primary key,
    TaskID int,
    SubjectCode nvarchar(50),
    SubjectName nvarchar(200),
    Month int,
    BeforeMoney decimal(18,2),
    ModifyMoney decimal(18,2),
    AfterMoney decimal(18,2),
    Remark nvarchar(max),
    SubjectDiretion int
)
GO
create table Budget_ExpenseReport (
    TaskID int primary key,
    BudgetPlanID int,
    DepartmentID nvarchar(200),
    NSDepartmentID int,
    DepartmentName nvarchar(200),
    ExpenseReportNum nvarchar(50),
    ExpenseType int,
    ExpenseTypeName nvarchar(100),
    HandleAccount nvarchar(50),
    HandlePerson nvarchar(50),
    ReportAccount nvarchar(50),
    ReportUserID int,
    ReportUserName nvarchar(50),
    ReportDate nvarchar(30),
    ReportReason nvarchar(max),
    ReportType int,
    ReportTypeName nvarchar(100),
    ReportData nvarchar(max),
    DetailData nvarchar(max),
    TotalMoney decimal(18,2),
    PayType nvarchar(10),
    PayDate datetime,
    Payee nvarchar(100),
    BankAccount nvarchar(100),
    BankName nvarchar(200),
    PurchasePlanID int,
    LastCommitDateTime datetime,
    CGSn bigint,
    OrderSn bigint,
    -- what BPM_Budget_ExpenseReport froze (its ReportData at start) and what BPM_BudgetJt_ExpenseReport froze at group level
    FrozenReportData nvarchar(max),
    JtReportData nvarchar(max)
)
GO
-- no DepartmentName here: FindByExpenseReportID selects a.* before the header's DepartmentName, and the first column of a name wins
create table Budget_ExpenseReportDetail (
    TermID int identity(1,1) primary key,
    TaskID int,
    BudgetPlanID int default 0,
    BudgetTitle nvarchar(200),
    SubjectCode nvarchar(50),
    SubjectName nvarchar(200),
    Name nvarchar(200),
    Unit nvarchar(50),
    CanPrice decimal(18,2),
    CanReportCountNum decimal(18,2),
    CanReportMoney decimal(18,2),
    ReportPrice decimal(18,2),
    ReportCountNum decimal(18,2),
    ReportMoney decimal(18,2),
    ExpenseDetail nvarchar(max)
)
GO
create table Budget_Loan (
    TaskID int primary key,
    BudgetPlanID int,
    DepartmentID nvarchar(200),
    NSDepartmentID int,
    DepartmentName nvarchar(200),
    ExpenseReportNum nvarchar(50),
    SerialNum nvarchar(50),
    ExpenseType int,
    ExpenseTypeName nvarchar(100),
    HandleAccount nvarchar(50),
    HandlePerson nvarchar(50),
    ReportAccount nvarchar(50),
    ReportUserID int,
    ReportUserName nvarchar(50),
    ReportDate nvarchar(30),
    ReportReason nvarchar(max),
    ReportType int,
    ReportTypeName nvarchar(100),
    ReportData nvarchar(max),
    DetailData nvarchar(max),
    Description nvarchar(max),
    TotalMoney decimal(18,2),
    PayType nvarchar(10),
    Payee nvarchar(100),
    BankAccount nvarchar(100),
    BankName nvarchar(200),
    PurchasePlanID int,
    LastCommitDateTime datetime
)
GO
-- filled by the loan form (no insert in src): TermID is the form's row number; columns as Budget_ExpenseReportDetail (BudgetLoanDetailDto)
create table Budget_LoanDetail (
    TaskID int,
    TermID int,
    BudgetPlanID int default 0,
    BudgetTitle nvarchar(200),
    DepartmentName nvarchar(200),
    SubjectCode nvarchar(50),
    SubjectName nvarchar(200),
    Name nvarchar(200),
    Unit nvarchar(50),
    CanPrice decimal(18,2),
    CanReportCountNum decimal(18,2),
    CanReportMoney decimal(18,2),
    ReportPrice decimal(18,2),
    ReportCountNum decimal(18,2),
    ReportMoney decimal(18,2),
    ExpenseDetail nvarchar(max)
)
GO
create table Budget_LoanMonthDetail (
    TaskID int,
    SubjectCode nvarchar(50),
    ReportMonth nvarchar(50),
    ReportMoney decimal(18,2) default 0,
    LoanMoney decimal(18,2) default 0
)
GO
create table Budget_ExpenseApply (
    TaskID int primary key,
    BudgetPlanID int,
    DepartmentID nvarchar(200),
    DepartmentLevel int,
    DepartmentLevelName nvarchar(100),
    ApplyPerson nvarchar(50),
    ApplyAccount nvarchar(50),
    ApplyMonth nvarchar(30),
    ApplyData nvarchar(max),
    DetailData nvarchar(max),
    TotalApplyMoney decimal(18,2),
    Remark nvarchar(max),
    UpdateFlag int,
    LastCommitDateTime datetime
)
GO
-- filled by insert ... values(...) without a column list: exactly these columns, in this order
create table Budget_ExpenseApplyDetail (
    TaskID int,
    SubjectCode nvarchar(50),
    SubjectName nvarchar(200),
    CurrMonthMoneyPre decimal(18,2),
    CanApplyMoney decimal(18,2),
    ApplyMoney decimal(18,2),
    IsOtherSubject int
)
GO
create table Budget_IncomeApply (
    TaskID int primary key,
    BudgetPlanID int,
    DepartmentLevel int,
    DepartmentLevelName nvarchar(100),
    ApplyPerson nvarchar(50),
    ApplyAccount nvarchar(50),
    ApplyMonth nvarchar(30),
    ApplyData nvarchar(max),
    DetailData nvarchar(max),
    TotalApplyMoney decimal(18,2),
    Remark nvarchar(max),
    UpdateFlag int,
    LastCommitDateTime datetime
)
GO
-- filled by insert ... values(...) without a column list: exactly these columns, in this order
create table Budget_IncomeApplyDetail (
    TaskID int,
    SubjectCode nvarchar(50),
    SubjectName nvarchar(200),
    CurrMonthMoneyPre decimal(18,2),
    ApplyMoney decimal(18,2),
    IsOtherSubject int
)
GO
create table Budget_PurchasePlan (
    TaskID int primary key,
    BudgetPlanID int,
    DepartmentLevel int,
    DepartmentLevelName nvarchar(100),
    ApplyPerson nvarchar(50),
    ApplyAccount nvarchar(50),
    ApplyMonth nvarchar(30),
    ApplyData nvarchar(max),
    DetailData nvarchar(max),
    TotalApplyMoney decimal(18,2),
    Remark nvarchar(max),
    UpdateFlag int,
    LastCommitDateTime datetime
)
GO
create table Budget_PurchasePlanDetail (
    TaskID int,
    SubjectCode nvarchar(50),
    SubjectName nvarchar(200),
    CurrMonthMoneyPre decimal(18,2),
    CanApplyMoney decimal(18,2),
    Name nvarchar(200),
    Unit nvarchar(50),
    Price decimal(18,2),
    CountNum decimal(18,2),
    ApplyMoney decimal(18,2),
    ApplyRemark nvarchar(max),
    ReportFreezeCountNum decimal(18,2) default 0,
    ReportFreezeMoney decimal(18,2) default 0,
    ReportMoney decimal(18,2) default 0,
    ReportCountNum decimal(18,2) default 0
)
GO
create table Budget_FinalAccount (
    ID int identity(1,1) primary key,
    Title nvarchar(500),
    FinalAccountMonth varchar(10),
    FinalAccountUserID int,
    FinalAccountUserName nvarchar(100),
    OpUserId int,
    OpUserName nvarchar(100),
    OpDate datetime,
    Remark nvarchar(1000)
)
GO
create table Budget_FinalAccountDetail (
    ID int identity(1,1) primary key,
    FinalAccountID int,
    BudgetPlanID int,
    BudgetTitle nvarchar(200),
    FinalAccountMonth varchar(10),
    DepartmentID nvarchar(200),
    NSDepartmentID int,
    DepartmentName nvarchar(200),
    OpUserId int,
    OpUserName nvarchar(100),
    IsClosing int default 0,
    IsCheck int default 0,
    IsNeedAccount int default 0
)
GO
-- written only by the procedure Budget_FinalAccount_CalcEnd: the fields of its @SubjectStr rows
create table Budget_FinalAccountDetailSubject (
    ID int identity(1,1) primary key,
    FinalAccountDetailID int,
    SubjectCode nvarchar(50),
    SubjectName nvarchar(200),
    IsOnMonth int,
    M1PreMoney decimal(18,2), M2PreMoney decimal(18,2), M3PreMoney decimal(18,2), M4PreMoney decimal(18,2), M5PreMoney decimal(18,2), M6PreMoney decimal(18,2), M7PreMoney decimal(18,2), M8PreMoney decimal(18,2), M9PreMoney decimal(18,2), M10PreMoney decimal(18,2), M11PreMoney decimal(18,2), M12PreMoney decimal(18,2),
    M1RealMoney decimal(18,2), M2RealMoney decimal(18,2), M3RealMoney decimal(18,2), M4RealMoney decimal(18,2), M5RealMoney decimal(18,2), M6RealMoney decimal(18,2), M7RealMoney decimal(18,2), M8RealMoney decimal(18,2), M9RealMoney decimal(18,2), M10RealMoney decimal(18,2), M11RealMoney decimal(18,2), M12RealMoney decimal(18,2),
    ChargeItemIDList nvarchar(max),
    ChargeInYear nvarchar(50),
    IsDiscountSubject int,
    IsPreChargeSubject int
)
GO
create table Budget_FinalAccountDetailPrecinct (
    ID int identity(1,1) primary key,
    FinalAccountDetailID int,
    PrecinctID int
)
GO
create table Wygl_Charge_UfidaSubject (
    ID int identity(1,1) primary key,
    SubjectCode nvarchar(50) not null,
    SubjectName nvarchar(200),
    Direction int,
    Layer int,
    ParentCode nvarchar(50),
    CostTypes int,
    ImportDate datetime,
    UserID bigint,
    IsLeaf int default 0,
    AncestorCode nvarchar(500),
    AncestorName nvarchar(1000),
    ChargeItemIDList nvarchar(max),
    ChargeInYear nvarchar(50),
    IsDiscountSubject int default 0,
    IsPreChargeSubject int default 0,
    IndexType nvarchar(50),
    IsHide int default 0,
    ReportSlidingPercent decimal(18,2) default 0,
    IsSonCanCall int default 0,
    IsExpenses int default 0,
    IsPurchaseSubject int default 0,
    IsPaymentSubject int default 0,
    IsUnlimitedBudget int default 0,
    OnYear nvarchar(4) not null default '',
    ChargeType int default 0
)
GO
create table BPM_OtherMatterFlow (
    TaskID int primary key,
    BudgetTaskID int
)
GO
create table BPM_采购审批单 (
    TaskID int primary key,
    CGStrNo bigint
)
GO
create table BPM_服务收入确认流程 (
    TaskID int primary key,
    BudgetPlanID int
)
GO
create table BPM_服务收入流程子表 (
    TaskID int,
    科目编码 nvarchar(50),
    科目名称 nvarchar(200),
    收入金额 decimal(18,2),
    月份 int
)
GO
-- 科目名称, the monthly amounts and the total: the result columns of BPM_BudgetGetFRBudgetPlan / BPM_BudgetGetFR2BudgetPlan
create table BPM_FR_预算明细表 (
    DepartmentID nvarchar(50),
    填报年份 int,
    版本号 nvarchar(50),
    科目代码 nvarchar(50),
    科目名称 nvarchar(200),
    JanMoney decimal(18,2), FebMoney decimal(18,2), MarMoney decimal(18,2), AprMoney decimal(18,2), MayMoney decimal(18,2), JunMoney decimal(18,2),
    JulMoney decimal(18,2), AugMoney decimal(18,2), SepMoney decimal(18,2), OctMoney decimal(18,2), NovMoney decimal(18,2), DecMoney decimal(18,2),
    预算合计 decimal(18,2)
)
GO
create table BPM_FR_城市公司预算明细表 (
    DepartmentID nvarchar(50),
    填报年份 int,
    版本号 nvarchar(50),
    科目代码 nvarchar(50),
    科目名称 nvarchar(200),
    JanMoney decimal(18,2), FebMoney decimal(18,2), MarMoney decimal(18,2), AprMoney decimal(18,2), MayMoney decimal(18,2), JunMoney decimal(18,2),
    JulMoney decimal(18,2), AugMoney decimal(18,2), SepMoney decimal(18,2), OctMoney decimal(18,2), NovMoney decimal(18,2), DecMoney decimal(18,2),
    SumMoney decimal(18,2)
)
GO
-- FR's view of each plan's preparation status (制作情况), kept by BPM_BudgetUpdateFRStatus: 1 editing, 2 submitted,
-- 3 approved, 4 finished or deleted; DepartmentID as in the FR tables (the id without 'ObtelixOU://' and the name)
create table BPM_FR_预算制作情况 (
    TaskID int primary key,
    DepartmentID nvarchar(50),
    填报年份 int,
    制作情况 int,
    UpdateDate datetime
)
GO
create table BPM_2018_流程表单步骤汇总表 (
    TaskID int primary key,
    自定义字段03_500 nvarchar(500),
    TenderingType nvarchar(50)
)
GO
