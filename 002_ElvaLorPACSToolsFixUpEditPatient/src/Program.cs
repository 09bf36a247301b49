/*
 * Creates an EditPatient tool for the given database server, copies the table name, job limit,
 * report flag and start and stop times onto it, and runs it; any exception is printed to the
 * console instead of escaping.
 */
using System;

namespace ElvaLor.PACS.Tools.FixUp.EditPatient
{
    class Program
    {
        static void Main(string db = ".", string table = "Validation.dbo.EditPatient", int maxJobs = 5000, bool fixReports = false, TimeSpan startTime = default(TimeSpan), TimeSpan stopTime = default(TimeSpan))
        {
            try
            {
                EditPatient tool = new EditPatient(db);
                tool.Table = table;
                tool.MaxNumJobs = maxJobs;
                tool.FixReports = fixReports;

                tool.mStartTime = startTime;
                tool.mStopTime = stopTime;

                tool.run();
            }
            catch(Exception ex)
            {
                Console.WriteLine("Error during execution of tool. Exception was:");
                Console.WriteLine(ex.ToString());
            }
        }
    } // class
}
