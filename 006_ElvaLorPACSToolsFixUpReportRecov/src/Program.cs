/*
 * Entry point whose parameters DragonFruit binds from the command line. It runs a ReportRecovery
 * over the date range and prints any exception instead of rethrowing it.
 */
using System;
using System.CommandLine.DragonFruit;

namespace ElvaLor.PACS.Tools.FixUp.ReportRecovery
{
    class Program
    {
        private static void Main(int startDate, int stopDate = -1, string db = ".", bool dryrun = false)
        {
            try
            {
                // A stopDate of -1 (the default) limits the run to the single day startDate.
                ReportRecovery recovery = new ReportRecovery(db) {StartDate = startDate, StopDate = stopDate == -1 ? startDate : stopDate, mDryRun = dryrun};
                recovery.run();
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error during execution of tool. Exception was:");
                Console.WriteLine(exception.ToString());
            }
        }
    }
}
