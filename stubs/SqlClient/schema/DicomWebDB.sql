-- Schema of the PACS database DicomWebDB as far as the tools read and write it (SQL Server stand-in).
create table Patient (PatientKey int primary key, PatientID varchar(64), IssuerOfPatientID varchar(64), PatientName varchar(324), PatientBirthDate datetime, PatientSex varchar(16), Insertion datetime);
create table Study (StudyKey integer primary key, PatientKey int, StudyInstanceUID varchar(64), StudyDate int, AccessionNumber varchar(16));
create table Image (SOPInstanceKey bigint primary key, SeriesKey int, StudyKey int, SOPInstanceUID varchar(64), FilePath varchar(256), Suffix varchar(16), VolumeID int, ArchiveLocator bigint);
create table ImageCompressionLevel (SOPInstanceKey bigint, CompressionLevel int);
create table StorageVolumes (VolumeID int primary key, LocalName varchar(256));
create table RoutingObject (RoutingObjectKey integer primary key, RuleId int, SopInstanceKey bigint, SeriesKey int, StudyKey int, FilePath varchar(256), DestAET varchar(32), PartnerID int, DeleteJobKey int, Status int, RetriesLeft int, NextRetry datetime, Insertion datetime, Modified datetime);
create table DicomReportQueryRetrieve (ReportQueryRetrieveID integer primary key, RemoteAppEntity varchar(16), Mark int, Enable bit);
