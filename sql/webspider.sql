CREATE DATABASE webspider
use webspider
create table datatable (
    id int identity(1,1) primary key,
    tablename nvarchar(50),
    host nvarchar(50),
    db nvarchar(50),
    username nvarchar(50),
    pass nvarchar(50),
    isa char(1) default 'u',
    lastfill datetime,
    mode nvarchar(4) default 'manu',
    tot int default 0,
    ltot int default 0,
    ord int default 0,
    dt datetime default getdate()
)
create table tasktable (
    tid int,
    host nvarchar(50),
    db nvarchar(50),
    username nvarchar(50),
    pass nvarchar(50),
    tb nvarchar(50),
    comm char(1) default 's',
    ismain nvarchar(4) default 'norm'
)
create table list (
    url nvarchar(255),
    tid int,
    le int
)
