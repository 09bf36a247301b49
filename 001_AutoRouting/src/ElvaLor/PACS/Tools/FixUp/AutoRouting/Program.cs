/*
 * Builds a RetryAutoRouting for the given database server, applies the job limit and dry-run flag,
 * runs it, and prints any exception instead of letting it escape.
 */
using System;

namespace ElvaLor.PACS.Tools.FixUp.AutoRouting
{
    class Program
    {
        static void Main(string db = ".", int max = 0, bool dryrun = false) {
            try {
                var retry = new RetryAutoRouting($@"{db}");
                // A non-positive max falls back to 500; for example, max 0 gives 500.
                retry.MaxNumJobs = max > 0 ? max : 500;
                retry.DryRun = dryrun;
                retry.run();
            } catch (Exception ex) {
                Console.WriteLine("Error during execution of tool. Exception was:");
                Console.WriteLine(ex.ToString());
            }
        }
    }
}
