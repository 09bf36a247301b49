/*
 * Loads the ADUserTemplateMapping table into read-only objects. Each row ties an AD group in one
 * domain to a template user ID with a priority. Instances are built only through ReadFromDatabase.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace ElvaLor.PACS.Tools.UserSync
{
    class ADUserTemplateMapping
    {
        #region Database Access

        /// <summary>
        /// Executes on the caller's already-open connection and leaves it open. An empty table
        /// gives an empty list. Rows keep whatever order the server returns, since the query has no
        /// ORDER BY.
        /// </summary>
        public static IList<ADUserTemplateMapping> ReadFromDatabase(SqlConnection db)
        {
            if (db == null)
            {
                throw new ArgumentNullException(nameof(db));
            }

            List<ADUserTemplateMapping> aDUserTemplateMappings = new List<ADUserTemplateMapping>();

            using (SqlCommand com = new SqlCommand("SELECT [ADGroup], [UserID], [Priority], [ADDomainKey] FROM [DicomWebDB].[dbo].[ADUserTemplateMapping]", db))
            {
                com.CommandType = CommandType.Text;

                using (SqlDataReader r = com.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // The group name is lowercased with the invariant culture, the same way
                        // ADDepartmentMapping stores its groups. The remaining ordinals follow the
                        // SELECT list.
                        aDUserTemplateMappings.Add(new ADUserTemplateMapping(r.GetString(0).ToLowerInvariant(), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3)));
                    }

                    return aDUserTemplateMappings;
                }
            }
        }
        #endregion

        #region Properties

        public string ADGroup { get; private set; }

        public int UserId { get; private set; }

        public int Priority { get; private set; }

        public int ADDomainKey { get; private set; }
        #endregion

        #region Constructors

        private ADUserTemplateMapping(string aDGroup,
            int userId,
            int priority,
            int aDDomainKey)
        {
            ADGroup = aDGroup ?? throw new ArgumentNullException(nameof(aDGroup));
            UserId = userId;
            Priority = priority;
            ADDomainKey = aDDomainKey;
        }
        #endregion
    }
}
