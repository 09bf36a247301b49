/*
 * Reads every row of the ADDomain table into read-only objects that each describe one domain: its
 * key, name, LDAP server and service account, and the login, default and authentication flags.
 * Instances come only from ReadFromDatabase, because the constructor is private. The caller
 * supplies the SQL connection and keeps ownership of it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace ElvaLor.PACS.Tools.UserSync
{
    class ADDomain
    {
        #region Database Access

        /// <summary>
        /// Requires an open connection. The command and reader are disposed before the method
        /// returns, but the connection is left open. An empty table yields an empty list.
        /// </summary>
        public static IList<ADDomain> ReadFromDatabase(SqlConnection db)
        {
            if (db == null)
            {
                throw new ArgumentNullException(nameof(db));
            }

            List<ADDomain> aDDomains = new List<ADDomain>();

            using (SqlCommand com = new SqlCommand("SELECT [ADDomainKey], [DomainName], [LDAPServer], [LDAPServiceUser], [LDAPServicePassword], [LoginEnabled], [Default], [AuthenticationMethod], [AuthenticationType] FROM [DicomWebDB].[dbo].[ADDomain]", db))
            {
                com.CommandType = CommandType.Text;

                using (SqlDataReader r = com.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // The getter ordinals must match the SELECT order. GetByte at ordinal 7
                        // expects a tinyint column, and GetBoolean expects bit columns. A NULL in
                        // any of the string columns makes GetString throw, which aborts the whole
                        // read.
                        aDDomains.Add(new ADDomain(r.GetInt32(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetBoolean(5), r.GetBoolean(6), r.GetByte(7), r.GetInt32(8)));
                    }

                    return aDDomains;
                }
            }
        }
        #endregion

        #region Properties

        public int ADDomainKey { get; private set; }

        public string DomainName { get; private set; }

        public string LDAPServer { get; private set; }

        public string LDAPServiceUser { get; private set; }

        public string LDAPServicePassword { get; private set; }

        public bool LoginEnabled { get; private set; }

        public bool Default { get; private set; }

        public byte AuthenticationMethod { get; private set; }

        public int AuthenticationType { get; private set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Throws ArgumentNullException if any of the four string arguments is null. The numeric
        /// and flag values are stored as given.
        /// </summary>
        private ADDomain(int aDDomainKey,
            string domainName,
            string lDAPServer,
            string lDAPServiceUser,
            string lDAPServicePassword,
            bool loginEnabled,
            bool @default,
            byte authenticationMethod,
            int authenticationType)
        {
            ADDomainKey = aDDomainKey;
            DomainName = domainName ?? throw new ArgumentNullException(nameof(domainName));
            LDAPServer = lDAPServer ?? throw new ArgumentNullException(nameof(lDAPServer));
            LDAPServiceUser = lDAPServiceUser ?? throw new ArgumentNullException(nameof(lDAPServiceUser));
            LDAPServicePassword = lDAPServicePassword ?? throw new ArgumentNullException(nameof(lDAPServicePassword));
            LoginEnabled = loginEnabled;
            Default = @default;
            AuthenticationMethod = authenticationMethod;
            AuthenticationType = authenticationType;
        }
        #endregion
    }
}
