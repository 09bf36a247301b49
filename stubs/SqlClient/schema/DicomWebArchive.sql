-- Schema of the PACS archive database DicomWebArchive as far as the tools read it (SQL Server stand-in).
create table JBRaidDir (RaidDirID int primary key, RaidUNCPath varchar(256) collate nocase);
create table JBFileMappings (FileMappingID bigint primary key, RaidDirID int, FileName varchar(256) collate nocase);
