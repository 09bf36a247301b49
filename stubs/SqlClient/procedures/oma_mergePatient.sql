-- Stand-in for the PACS's stored procedure oma_mergePatient(@SourcePatKey, @TargetPatKey):
-- moves the source patient's studies to the target patient and deletes the source patient.
update Study set PatientKey = @TargetPatKey where PatientKey = @SourcePatKey;
delete from Patient where PatientKey = @SourcePatKey;
