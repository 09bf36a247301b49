/*
 * Turns the command line into a Configuration object whose public option fields the rest of the
 * tool reads. Arguments are scanned left to right. Known switches set flags or consume the next
 * argument, any other token starting with "-" aborts parsing, and every remaining token becomes a
 * target server. Parsing errors print a message and return null instead of throwing.
 */
using System;
using System.Collections.Generic;
using ElvaLor.PACS.Tools.UserSync.MeetingAndLabel;


namespace ElvaLor.PACS.Tools.UserSync
{
    class Configuration
    {
		#region Properties

		#region Public
		/// <summary>
		/// Defaults to "." unless --db supplies another value.
		/// </summary>
		public ServerInfo databaseServer = new ServerInfo(".");
		public List<ServerInfo> servers = new List<ServerInfo>();
        public bool dryrun = false;
        public bool noDelete = false;
        public bool changehp = false;
        public bool copyGroups = false;
        public bool copyUserEntries = false;
        public bool copyUserLevels = false;
        /// <summary>
        /// Null means no meeting and label sync was requested. At most one of the three related
        /// switches may set it.
        /// </summary>
        public MeetingAndLabelSyncMode? meetingsAndLabelSyncMode = null;
        public bool syncAdMapping = false;
        /// <summary>
        /// Maps an existing hanging-protocol user level to one that should be added beside it. It
        /// is filled from --hpadduserlevel x:y.
        /// </summary>
        public Dictionary<string, string> hpAddUserLevel = new Dictionary<string, string>();
        public List<string> hpRemoveLevel = new List<string>();

        #endregion

        #endregion

        #region Public methods

        /// <summary>
        /// Options and server names may be interleaved in any order. Returns null on the first
        /// invalid or unknown argument, so callers must check for null before using the result.
        /// </summary>
        public static Configuration ParseCommandLineArguments(string[] args)
        {
            Configuration c = new Configuration();
            for (int ii = 0; ii < args.Length; ii++)
            {
                // Because of the bounds check, a trailing "--db" with no value is not consumed
                // here. It falls through to the unrecognized-option branch instead.
                if (args[ii] == "--db" && ii + 1 < args.Length)
                {
                    c.databaseServer = new ServerInfo(args[++ii]);
                }
                else if (args[ii] == "--dryrun")
                {
                    c.dryrun = true;
                }
                else if (args[ii] == "--nodelete")
                {
                    c.noDelete = true;
                }
                else if(args[ii] == "--changehp")
                {
                    c.changehp = true;
                }
                else if (args[ii] == "--copygroups")
                {
                    c.copyGroups = true;
                }
                else if (args[ii] == "--copyuserentries")
                {
                    c.copyUserEntries = true;
                }
                else if (args[ii] == "--copyuserlevels")
                {
                    c.copyUserLevels = true;
                }
                else if (args[ii] == "--sync-ad-mappings")
                {
                    c.syncAdMapping = true;
                }
                else if (args[ii] == "--add-labels-and-meetings")
                {
                    // A second mode switch, even a repeat of the same one, hits this check and
                    // rejects the whole command line.
                    if (c.meetingsAndLabelSyncMode.HasValue)
                    {
                        Console.WriteLine("Wrong argument: --add-labels-and-meetings, --replace-labels-and-meetings, and --hard-replace-meetings are mutual exclusive.");
                        return null;
                    }
                    c.meetingsAndLabelSyncMode = MeetingAndLabelSyncMode.AddLabelsAndMeetings;
                }
                else if (args[ii] == "--replace-labels-and-meetings")
                {
                    if (c.meetingsAndLabelSyncMode.HasValue)
                    {
                        Console.WriteLine("Wrong argument: --add-labels-and-meetings, --replace-labels-and-meetings, and --hard-replace-meetings are mutual exclusive.");
                        return null;
                    }
                    c.meetingsAndLabelSyncMode = MeetingAndLabelSyncMode.ReplaceLabelsAndMeeting;
                }
                else if (args[ii] == "--hard-replace-meetings")
                {
                    if (c.meetingsAndLabelSyncMode.HasValue)
                    {
                        Console.WriteLine("Wrong argument: --add-labels-and-meetings, --replace-labels-and-meetings, and --hard-replace-meetings are mutual exclusive.");
                        return null;
                    }
                    c.meetingsAndLabelSyncMode = MeetingAndLabelSyncMode.HardReplaceMeetings;
                }
                else if (args[ii] == "--hpadduserlevel" && ii + 1 < args.Length)
                {
                    
                    // "x:y" gives key "x" and value "y" after trimming. A bare "x", or "x:y:z"
                    // with three parts, is rejected. If the same x is given twice, the first
                    // mapping is kept and later ones are ignored.
                    string[] split = args[++ii].Split(':');
                    if(split.Length == 2)
                    {
                        String lvl = split[0].Trim();
                        String addLvl = split[1].Trim();
                        if (!c.hpAddUserLevel.ContainsKey(lvl))
                        {
                            c.hpAddUserLevel.Add(lvl, addLvl);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Wrong argument: " + args[ii]);
                        return null;
                    }
                }
                else if (args[ii] == "--hpremoveuserlevel" && ii + 1 < args.Length)
                {
                    string lvl = args[++ii];
                    // An empty value is rejected. A value made only of spaces passes this check
                    // and is stored, once trimmed, as an empty string.
                    if (!String.IsNullOrEmpty(lvl))
                    {
                        c.hpRemoveLevel.Add(lvl.Trim());
                    }
                    else
                    {
                        Console.WriteLine("Wrong argument: " + args[ii]);
                        return null;
                    }
                }
                else if (args[ii].StartsWith("-"))
                {
                    Console.WriteLine("Unrecognized option: " + args[ii]);
                    return null;
                }
                else
                {
                    // Any token that does not start with "-" is treated as a server name.
                    c.servers.Add(new ServerInfo(args[ii]));
                }
            }
            return c;
        }
        #endregion
    }
}
