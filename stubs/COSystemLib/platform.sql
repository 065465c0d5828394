-- Stand-in for the BPM engine's and the platform's tables and the platform function the module uses, which are not here (T-SQL for SQL Server).
-- State is fixed-width in the engine ('Running  ', 'Approved  '): comparisons ignore trailing blanks.
create table BPMInstTasks (
    TaskID int primary key,
    ProcessName nvarchar(200),
    State nvarchar(20),
    OwnerAccount nvarchar(50),
    Description nvarchar(max),
    FinishAt datetime
)
GO
-- Memo: the step's state (Approved, Rejected, Aborted, Running), read by GetLastStepAndLastHumanStep
create table BPMInstProcSteps (
    StepID int primary key,
    TaskID int,
    ProcessName nvarchar(200),
    NodeName nvarchar(200),
    HumanStep int default 0,
    OwnerAccount nvarchar(50),
    HandlerAccount nvarchar(50),
    SelAction nvarchar(50),
    Comments nvarchar(max),
    FinishAt datetime,
    Memo nvarchar(50)
)
GO
create table BPMInstFormDataSetLinks (
    FormDataSetID int,
    TableName nvarchar(100),
    KeyValue nvarchar(50)
)
GO
create table System_Users (
    UserID bigint primary key,
    Account nvarchar(50),
    UserName nvarchar(100)
)
GO
create table System_OperationLog (
    ID int identity(1,1) primary key,
    UserID bigint,
    Summary varchar(500),
    OperatorDate datetime,
    IP varchar(50),
    TypeID int
)
GO
create table System_ParamValue (
    ParamTypeID varchar(20),
    ParamValueID varchar(20),
    ParamValueName nvarchar(200),
    ParamValue nvarchar(max)
)
GO
create table System_UserDepartmentRight (
    UserID bigint,
    DepartmentID int
)
GO
create table System_UserPermission (
    UserID bigint,
    ManageDepartmentsID varchar(max),
    DBAccessID int
)
GO
create table System_Department (
    ID int primary key,
    DepartmentID int,
    AncestorName nvarchar(1000),
    KindID int,
    TypeID int
)
GO
create table System_UserViewRight (
    UserID bigint,
    FunctionCode varchar(20),
    ViewRight int
)
GO
create table CRM_OperatorHouse (
    HouseID int,
    OperatorCode bigint
)
GO
-- DataServerID: the ParamValueID of the precinct's data server (System_ParamValue 90100585); null: this server
create table CRM_HouseInfo (
    ID int primary key,
    HouseName nvarchar(200),
    DepartmentID int,
    ResKind int,
    DataServerID varchar(20)
)
GO
create function dbo.Fn_System_UserDepartmentRight_GetDepartmentID(@UserID bigint)
returns table
as
return (select DepartmentID from System_UserDepartmentRight where UserID = @UserID)
GO
