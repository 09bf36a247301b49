using System;
using System.Data.SqlClient;

namespace ElvaLor.PACS.Tools.MeetingsAndLabels.Model
{
    public interface IByKeyIdentifiable
    {
        int Key { get; }
    }

    public interface IByGuidIdentifiable
    {
        Guid? Guid { get; }
    }

    public interface ITimestampable
    {
        DateTime? Timestamp { get; }
    }

    /// <summary>
    /// A meeting and its base tag. OriginDatabase is the connection the meeting was read from or
    /// written to; Guid and Timestamp are null before 7.1.14.
    /// </summary>
    public class Meeting : IByKeyIdentifiable, IByGuidIdentifiable, ITimestampable
    {
        public Meeting(SqlConnection originDatabase, int key, string baseTagName, int? baseTagUserID, DateTime startDate, int duration,
            string recurrence, DateTime? reccurenceEndDate, int color, Guid? guid, DateTime? timestamp)
        {
            OriginDatabase = originDatabase;
            Key = key;
            BaseTagName = baseTagName;
            BaseTagUserID = baseTagUserID;
            StartDate = startDate;
            Duration = duration;
            Recurrence = recurrence;
            ReccurenceEndDate = reccurenceEndDate;
            Color = color;
            Guid = guid;
            Timestamp = timestamp;
        }

        public SqlConnection OriginDatabase { get; }
        public int Key { get; }
        public string BaseTagName { get; }
        public int? BaseTagUserID { get; }
        public DateTime StartDate { get; }
        public int Duration { get; }
        public string Recurrence { get; }
        public DateTime? ReccurenceEndDate { get; }
        public int Color { get; }
        public Guid? Guid { get; }
        public DateTime? Timestamp { get; }
    }

    /// <summary>A label, owned by a user (UserID) or by nobody, and belonging to a meeting or not.</summary>
    public class Tag : IByKeyIdentifiable, IByGuidIdentifiable, ITimestampable
    {
        public Tag(SqlConnection originDatabase, int key, string tagName, int? userID, int? meetingKey, Guid? guid, DateTime? timestamp)
        {
            OriginDatabase = originDatabase;
            Key = key;
            TagName = tagName;
            UserID = userID;
            MeetingKey = meetingKey;
            Guid = guid;
            Timestamp = timestamp;
        }

        public SqlConnection OriginDatabase { get; }
        public int Key { get; }
        public string TagName { get; }
        public int? UserID { get; }
        public int? MeetingKey { get; }
        public Guid? Guid { get; }
        public DateTime? Timestamp { get; }
    }

    /// <summary>A tag put on a study of the database by the user Creator.</summary>
    public class TagAssignment
    {
        public TagAssignment(SqlConnection originDatabase, int studyKey, int tagKey, int creator, DateTime creationDate)
        {
            OriginDatabase = originDatabase;
            StudyKey = studyKey;
            TagKey = tagKey;
            Creator = creator;
            CreationDate = creationDate;
        }

        public SqlConnection OriginDatabase { get; }
        public int StudyKey { get; }
        public int TagKey { get; }
        public int Creator { get; }
        public DateTime CreationDate { get; }
    }

    /// <summary>A tag put on a study that the database does not hold, named by its UID.</summary>
    public class TagOffline
    {
        public TagOffline(SqlConnection originDatabase, string studyInstanceUID, int tagKey, int creator, DateTime creationDate)
        {
            OriginDatabase = originDatabase;
            StudyInstanceUID = studyInstanceUID;
            TagKey = tagKey;
            Creator = creator;
            CreationDate = creationDate;
        }

        public SqlConnection OriginDatabase { get; }
        public string StudyInstanceUID { get; }
        public int TagKey { get; }
        public int Creator { get; }
        public DateTime CreationDate { get; }
    }

    /// <summary>
    /// A tag (KeyType 'T') or meeting (KeyType 'M') shared with a user (Type 'U') or a
    /// department (any other Type); ID is the user's or department's ID.
    /// </summary>
    public class UserShare
    {
        public UserShare(SqlConnection originDatabase, char keyType, int key, char type, int id)
        {
            OriginDatabase = originDatabase;
            KeyType = keyType;
            Key = key;
            Type = type;
            ID = id;
        }

        public SqlConnection OriginDatabase { get; }
        public char KeyType { get; }
        public int Key { get; }
        public char Type { get; }
        public int ID { get; }
    }

    public class ShortUser
    {
        public int UserID { get; set; }
        public string Login { get; set; }
    }

    public class ShortDepartment
    {
        public int DepartmentID { get; set; }
        public string Department { get; set; }
    }
}
