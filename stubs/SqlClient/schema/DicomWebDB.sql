-- Schema of the PACS database DicomWebDB as far as the tools read and write it (SQL Server stand-in).
create table Patient (PatientKey int primary key, PatientID varchar(64), IssuerOfPatientID varchar(64), PatientName varchar(324), PatientBirthDate datetime, PatientSex varchar(16), Insertion datetime);
create table Study (StudyKey integer primary key, PatientKey int, StudyInstanceUID varchar(64), StudyDate int, AccessionNumber varchar(16));
create table Series (SeriesKey int primary key, StudyKey int);
create table Image (SOPInstanceKey bigint primary key, SeriesKey int, StudyKey int, SOPInstanceUID varchar(64), SOPClassUID varchar(64), SOPClassKey int, FilePath varchar(256), Suffix varchar(16), FileSizeKB int, VolumeID int, ArchiveLocator bigint);
create table ImageCompressionLevel (SOPInstanceKey bigint, CompressionLevel int);
create table SOPConfiguration (SOPConfigurationID int primary key, SOPClassUID varchar(64));
create table StorageVolumes (VolumeID int primary key, LocalName varchar(256), HostName varchar(64), ShareName varchar(64));
create table RoutingObject (RoutingObjectKey integer primary key, RuleId int, SopInstanceKey bigint, SeriesKey int, StudyKey int, FilePath varchar(256), DestAET varchar(32), PartnerID int, DeleteJobKey int, Status int, RetriesLeft int, NextRetry datetime, Insertion datetime, Modified datetime);
create table DicomReportQueryRetrieve (ReportQueryRetrieveID integer primary key, RemoteAppEntity varchar(16), Mark int, Enable bit);
create table Report (ReportID integer primary key, StudyKey int, VolumeID int, FilePath varchar(256), Status varchar(1), UserID int, UserName varchar(64), TimeStamp datetime, RISOrderKey int, StudyInstanceUID varchar(64), SOPInstanceKey bigint);
create table DICOMWebConfig (Domain varchar(64), Name varchar(64), Value varchar(1024));
create table RISPatient (RISPatientKey int primary key, PatientID varchar(64), IssuerOfPatientID varchar(64));
create table RISOrder (RISOrderKey int primary key, RISPatientKey int, AccessionNumber varchar(16));
create table ObjectManipJob (ObjectManipJobKey integer primary key, Status int);
create table UserEntries (UserID integer primary key, Login varchar(64), UserName varchar(64), ADUserType int);
create table ADDomain (ADDomainKey integer primary key, DomainName varchar(64), LDAPServer varchar(256), LDAPServiceUser varchar(256), LDAPServicePassword varchar(256), LoginEnabled bit, [Default] bit, AuthenticationMethod tinyint, AuthenticationType int);
