-- Ambassador service database (SQL Server). Dates are text: yyMMddHHmmssfff for members and
-- transactions, yyyyMMddHHmmssfff for service instances, yyMMddHHmmss for logs.

create table Ambassador_Logs (
    id int identity(1,1) primary key,
    ApplicationName varchar(100),
    FunctionName varchar(200),
    Description nvarchar(max),
    Date varchar(12)
)
GO

create table BO_Logs (
    id int identity(1,1) primary key,
    UserID varchar(20),
    EventType varchar(100),
    EventLog nvarchar(max),
    DateLog varchar(12)
)
GO

create table Modules_Notifications (
    id int identity(1,1) primary key,
    module_name varchar(100),
    subject nvarchar(200),
    body nvarchar(max),
    priority int,
    date varchar(17),
    isNotificationPopUp bit,
    isRead bit
)
GO

create table Ambassador_SrvDetails (
    id int identity(1,1) primary key,
    srv_name varchar(100) not null,
    srv_status varchar(3) not null,
    srv_dateCreated varchar(17),
    srv_dateProcessed varchar(17),
    srv_TreatedBy int,
    priority int not null
)
GO

create table Ambassador_Config (
    id int identity(1,1) primary key,
    srv_minutesToNotifyMaintenance int not null,
    srv_MsTimeDelay int not null,
    srv_autoSwitch bit not null,
    AmountPerWeek decimal(18,2) not null,
    NumberOfWeek int not null,
    CountPerWeek int not null,
    Datecreated varchar(15),
    NewInteraction int not null,
    NotificationHour int not null,
    SendNotifications bit not null
)
GO

create table DynamicText (
    ID int identity(1,1) primary key,
    ClientType tinyint not null default 0,
    Form varchar(100),
    Functions varchar(100),
    Event varchar(100),
    CurrentText nvarchar(max),
    IsLatin tinyint not null default 1
)
GO

create table users_Ambassador (
    UserID int primary key,
    Status varchar(20) not null,
    DateEnrolled varchar(15) not null,
    DateTreated varchar(15) not null,
    DateNotified varchar(15) not null default ''
)
GO

create table User_master (
    UserID int primary key,
    Fname nvarchar(100),
    Lname nvarchar(100),
    MobileNo varchar(20),
    Model varchar(100),
    Token varchar(400),
    isLatinText tinyint default 1
)
GO

create table user_lite (
    userid int primary key,
    gender varchar(10)
)
GO

create table Transactions (
    TranID int identity(1,1) primary key,
    TranSimID bigint not null,
    Type varchar(50) not null,
    Status varchar(20) not null,
    SenderID int not null,
    ReceiverID int not null,
    Amount decimal(18,2),
    TimeStampCreated varchar(15) not null
)
GO

create table Transactions_AdditionalInfo (
    TranSimID bigint primary key,
    AdditionalInfo nvarchar(max)
)
GO

create table Merchant_Customizations (
    MerchantID int primary key,
    ObjectFormat nvarchar(max),
    AmbassadorCustomizations nvarchar(max)
)
GO

-- One row per approved transaction sent by the member in the last @NumberofWeek weeks: the
-- counterpart (the transaction for an external merchant, else the receiver), its type and the
-- calendar days since it was made (today = 0).
create procedure GetPreviousAmbassadorList_Old20190314 @UserIDs int, @NumberofWeek int
as
begin
    set nocount on;
    select case when upper(Type) = 'MERCHANTEXTERNAL' then TranSimID else ReceiverID end as TotalTran,
        SenderID as UserID,
        Type as Description,
        datediff(day, convert(datetime, stuff(stuff(stuff(stuff(TimeStampCreated,7,0,' '),10,0,':'),13,0,':'),16,0,':')), getdate()) as Weekof
    from Transactions
    where SenderID = @UserIDs and upper(Status) = 'APPROVED'
        and datediff(day, convert(datetime, stuff(stuff(stuff(stuff(TimeStampCreated,7,0,' '),10,0,':'),13,0,':'),16,0,':')), getdate()) <= @NumberofWeek * 7
end
GO

-- This instance (srvName in App.config).
insert into Ambassador_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_dateProcessed, srv_TreatedBy, priority)
values ('Ambassador1', 'ON', '20260801000000000', '', null, 1)
GO

-- 4 weeks of at least 4 actions a week, 25 a week, 2 new counterparts, reminders from 9 o'clock.
insert into Ambassador_Config (srv_minutesToNotifyMaintenance, srv_MsTimeDelay, srv_autoSwitch, AmountPerWeek, NumberOfWeek, CountPerWeek, Datecreated, NewInteraction, NotificationHour, SendNotifications)
values (5, 60000, 1, 25, 4, 4, '260801000000000', 2, 9, 1)
GO

insert into DynamicText (ClientType, Form, Functions, Event, CurrentText, IsLatin) values
(0, 'AmbassadorProgram', 'Reward', 'send Push Notification', 'Congratulations {Gender}, you completed the Ambassador Programme and earned {Amount} EUR.', 1),
(0, 'AmbassadorProgram', 'Failed', 'send Push Notification', 'You did not reach the weekly target and are out of the Ambassador Programme.', 1),
(0, 'AmbassadorProgram', 'ActionReminder', 'send Push Notification', 'Yesterday {Yesterday}, this week {Week}, so far {Month} actions, {unique} new people. The programme ends on {Date}. ', 1),
(0, 'AmbassadorProgram', 'UnderPerforming', 'send Push Notification', 'You are behind this week; keep going to earn {SumOf} EUR.', 1),
(0, 'AmbassadorProgram', 'OnTrack', 'send Push Notification', 'You are on track to earn {SumOf} EUR.', 1),
(0, 'AmbassadorProgram', 'Keepitup', 'send Push Notification', 'Keep it up, you are heading for {SumOf} EUR.', 1),
(0, 'AmbassadorProgram', 'Keepituptoreach', 'send Push Notification', 'Keep it up: {Sum} EUR now, a little more for {SumOf} EUR.', 1),
(0, 'AmbassadorProgram', 'MissTheWeek', 'send Push Notification', 'This week {Week} actions, short of the target; {Month} so far.', 1),
(0, 'AmbassadorProgram', 'PassTheWeek', 'send Push Notification', 'Week done with {Week} actions, {Month} so far; you are heading for {Sumof} EUR.', 1),
(0, 'AmbassadorProgram', 'NewInterAction', 'send Push Notification', 'Only {UniqueUsers} new people so far; reach more by {Date} to qualify.', 1)
GO
