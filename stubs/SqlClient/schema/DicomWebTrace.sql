-- Schema of the PACS audit database DicomWebTrace as far as the tools read it (SQL Server stand-in).
create table Event (ID bigint primary key, Timestamp datetime, EventTypeID int, Content varchar(1024) collate nocase);
