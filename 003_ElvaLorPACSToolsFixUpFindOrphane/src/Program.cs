/*
 * Checks that a start date was given and is valid, then passes the database server name and the
 * parsed date to FindOrphanedKOS, which runs the search. A missing or badly formed date ends the
 * process with exit code 1. Exceptions thrown during the run are printed to standard output.
 */
using System;
using System.CommandLine;
using System.Globalization;

namespace ElvaLor.PACS.Tools.FixUp.FindOrphanedKOS
{
    class Program
    {
        /// <param name="db">Database server name</param>
        /// <param name="startdate">Start date for event log search (yyyyMMdd, required)</param>
        static void Main(string db = ".", string startdate = null)
        {
            if (string.IsNullOrEmpty(startdate))
            {
                Console.Error.WriteLine("Error: --startdate is required (format: yyyyMMdd).");
                Environment.Exit(1);
            }
            DateTime parsedStartDate;
            // Exactly eight digits in year, month, day order are accepted, with no separators; the
            // parsed value has a midnight time.
            if (!DateTime.TryParseExact(startdate, "yyyyMMdd", null, DateTimeStyles.None, out parsedStartDate))
            {
                Console.Error.WriteLine("Error: --startdate must be in yyyyMMdd format.");
                Environment.Exit(1);
            }
            
            try
            {
                FindOrphanedKOS fo = new FindOrphanedKOS(db);
                fo.Run(parsedStartDate);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error during execution of tool. Exception was:");
                Console.WriteLine(ex.ToString());
            }
        }
    }
}
