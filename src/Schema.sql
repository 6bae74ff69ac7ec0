-- ralteNex database schema (T-SQL): every table that the service reads and writes, and the
-- settings rows that a new install needs to do any work. Dates are text in the shapes the code
-- writes and parses (yyyyMMddHHmmss, yyyyMMddHHmmssfff, yyMMddHHmmss).

create table Contacts_Config (
    id int identity(1,1) primary key,
    srv_MsTimeDelay int not null,
    srv_autoSwitch bit not null,
    dateCreated nvarchar(14) null,
    dateTreated nvarchar(14) null,
    srv_minutesToNotifyMaintenance int not null,
    LastIDRead int null,
    LastUserIDRead int null
);

create table Contacts_SrvDetails (
    id int identity(1,1) primary key,
    srv_name nvarchar(100) not null,
    srv_status nvarchar(10) not null,
    srv_dateCreated nvarchar(17) null,
    srv_dateProcessed nvarchar(17) null,
    srv_TreatedBy int null,
    priority int not null
);

create table Modules_Notifications (
    id int identity(1,1) primary key,
    module_name nvarchar(100) not null,
    subject nvarchar(200) not null,
    body nvarchar(max) not null,
    priority int not null,
    date datetime not null,
    isNotificationPopUp bit not null,
    isRead bit not null,
    dateGenerated nvarchar(17) not null
);

create table Users_Contacts (
    ID int identity(1,1) primary key,
    UserID int not null,
    ContactJson nvarchar(max) not null
);

create table user_master (
    UserID int identity(1,1) primary key,
    MobileNo nvarchar(200) null
);

create table Users_Registered_Contacts (
    ID int identity(1,1) primary key,
    UserID int not null,
    Name nvarchar(200) null,
    MobileNo nvarchar(200) not null,
    FormattedMobileNo nvarchar(200) not null,
    Status nvarchar(20) not null,
    DateCreated nvarchar(12) not null
);

create table MobilesConfig (
    ID int identity(1,1) primary key,
    InternationalCode int not null,
    AreaCode int not null,
    MobileLength int not null
);

create table User_AllowList (
    ID int identity(1,1) primary key,
    MobileNo nvarchar(200) not null
);

create table Contacts_Logs (
    id int identity(1,1) primary key,
    srv_Name nvarchar(100) null,
    eventName nvarchar(200) null,
    eventType nvarchar(200) null,
    description nvarchar(max) null,
    date nvarchar(17) null
);

insert into Contacts_Config (srv_MsTimeDelay, srv_autoSwitch, dateCreated, srv_minutesToNotifyMaintenance, LastIDRead, LastUserIDRead)
values (10000, 0, '20260801000000', 10, 0, 0);

insert into Contacts_SrvDetails (srv_name, srv_status, srv_dateCreated, srv_TreatedBy, priority)
values ('ralteNex1', 'ON', '20260801000000000', 0, 1);

insert into MobilesConfig (InternationalCode, AreaCode, MobileLength)
values (961, 3, 6);
