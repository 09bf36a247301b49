/*
 * Entry point that parses the command line and then runs one of two modes. Without --changehp it
 * runs user sync against the listed servers, followed by meeting and label sync when a mode was
 * chosen. With --changehp it runs the hanging protocol edit instead. Invalid arguments or a
 * missing server list print the usage and exit with code 1, an exception during the work is logged
 * and also exits with 1, and success exits with 0.
 */
using System;
using ElvaLor.PACS.Tools.UserSync.MeetingAndLabel;

namespace ElvaLor.PACS.Tools.UserSync
{
    class Program
    {
        /// <summary>
        /// Prints both usage forms and ends the process with exit code 1, so no code after a call
        /// to it runs.
        /// </summary>
        private static void PrintUsage()
        {
            Console.WriteLine("Usage: UserSync [options] <server> [<server2> ...]");
            Console.WriteLine("Options:");
            Console.WriteLine("    --dryrun                        Only check but do not modify remote systems.");
            Console.WriteLine("    --nodelete                      Do not delete extra users on remote systems.");
            Console.WriteLine("    --copyuserentries               Copies user entries to remote system");
            Console.WriteLine("    --copyuserlevels                Copies user levels to remote system");
            Console.WriteLine("    --copygroups                    Copies user groups to remote system");
            Console.WriteLine("    --sync-ad-mappings              Sync AD mappings to remote system");
            Console.WriteLine("    --add-labels-and-meetings       Adds labels and meetings from local to remote system");
            Console.WriteLine("    --replace-labels-and-meetings   Replaces all labels and meetings on remote system by data from local server");
            Console.WriteLine("    --hard-replace-meetings         Deletes Meeting data from remote and inserts them with same key as on local");
            Console.WriteLine("Usage: UserSync [options]");            
            Console.WriteLine("    --changehp             Runs in hanging protocol change mode (rather than user sync mode).");
            Console.WriteLine("    --dryrun               Only check hanging protocol but do not modify them.");
            Console.WriteLine("    --copyuserentries      Copies user entries to remote system");
            Console.WriteLine("    --copyuserlevels       Copies user levels to remote system");
            Console.WriteLine("    --copygroups           Copies user groups to remote system");
            Console.WriteLine("    --hpadduserlevel x:y   Add to system hanging protocols user level y if it contains x.");
            Console.WriteLine("    --hpremoveuserlevel x  Remove from system hanging protocols user level x.");
            Environment.Exit(1);
        }

        static void Main(string[] args)
        {
            // Console output is encoded as Latin-1 (ISO-8859-1).
            Console.OutputEncoding = System.Text.Encoding.GetEncoding("ISO-8859-1");

            Configuration configuration = Configuration.ParseCommandLineArguments(args);
            if (configuration != null)
            {
                // Servers are required only in user sync mode. Hanging protocol mode works on the
                // local machine and needs none.
                if (!configuration.changehp&&configuration.servers.Count < 1)
                {
                    Console.WriteLine("Servers not defined.");
                    PrintUsage();
                }
                else
                {
                    // Created in both modes, because the catch block below logs through its
                    // WriteLine.
                    UserSync userSync = new UserSync(configuration);

                    try
                    {
                        if (!configuration.changehp)
                        {
                            userSync.PushUserData();

                            // Meeting and label sync runs only after PushUserData returns without
                            // an exception.
                            if(configuration.meetingsAndLabelSyncMode != null)
                            {
                                MeetingAndLabelSync meetingAndLabelSync = new MeetingAndLabelSync(configuration);
                                meetingAndLabelSync.Perform();
                            }
                        }
                        else
                        {
                            HPModify hpModify = new HPModify(configuration);
                            hpModify.ChangeProtocols();
                        }
					}
					catch (Exception ex)
                    {
                        // The full exception text, including the stack trace, is written before
                        // the process exits.
                        userSync.WriteLine("Error: " + ex.ToString());
                        Environment.Exit(1);
                    }
                }
            }
            else
            {
                PrintUsage();
                Environment.Exit(1);
            }

            // Reached only on success, because every failure path above exits first.
            Environment.Exit(0);
        }
    }
}
