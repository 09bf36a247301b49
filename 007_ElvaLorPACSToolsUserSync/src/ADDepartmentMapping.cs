/*
 * Loads rows of the ADDepartmentMapping table into read-only objects that link an AD group name
 * within one domain key to a department ID. ReadFromDatabase is the only way to create instances,
 * because the constructor is private.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace ElvaLor.PACS.Tools.UserSync
{
    class ADDepartmentMapping
    {
        #region Database Access

        /// <summary>
        /// Runs the query on the caller's connection, which must already be open and is still open
        /// afterwards. Returns an empty list when the table has no rows.
        /// </summary>
        public static IList<ADDepartmentMapping> ReadFromDatabase(SqlConnection db)
        {
            if (db == null)
            {
                throw new ArgumentNullException(nameof(db));
            }

            List<ADDepartmentMapping> aDDepartmentMappings = new List<ADDepartmentMapping>();

            using (SqlCommand com = new SqlCommand("SELECT [ADGroup], [ADDomainKey], [DepartmentID] FROM [DicomWebDB].[dbo].[ADDepartmentMapping]", db))
            {
                com.CommandType = CommandType.Text;

                using (SqlDataReader r = com.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // The reader ordinals follow the SELECT column order. The group name is
                        // lowercased with the invariant culture, so a stored "Radiology" comes
                        // back as "radiology".
                        aDDepartmentMappings.Add(new ADDepartmentMapping(r.GetString(0).ToLowerInvariant(), r.GetInt32(1), r.GetInt32(2)));
                    }

                    return aDDepartmentMappings;
                }
            }
        }

        #endregion

        #region Properties

        public string ADGroup { get; private set; }

        public int ADDomainKey { get; private set; }

        public int DepartmentID { get; private set; }
        #endregion

        #region Constructors

        private ADDepartmentMapping(string aDGroup,
            int aDDomainKey,
            int departmentID)

        {
            ADGroup = aDGroup ?? throw new ArgumentNullException(nameof(aDGroup));
            ADDomainKey = aDDomainKey;
            DepartmentID = departmentID;
        }
        #endregion
    }
}
