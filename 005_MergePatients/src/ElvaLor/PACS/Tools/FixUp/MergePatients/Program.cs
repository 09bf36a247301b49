using System;
using System.CommandLine.DragonFruit;

namespace ElvaLor.PACS.Tools.FixUp.MergePatients
{
	class Program
	{
		/// Arguments:
		/// <param name="db">optional name/address of database. Defaults to local</param>
		/// <param name="dryrun">optional switch saying not to make changes</param>
		/// <param name="birthDateMustMatch">optional switch to act as if birth dates differing between Patient entries means no merge - default false</param>
		/// <param name="fixMissingPID">switch to fix missing patient IDs</param>
		/// <param name="mergeSamePID">switch to merge duplicate PIDs (primary PID)</param>
		/// <param name="useMappingTable">switch to use table with mapping of old-new</param>
		static void Main(
				string db = ".",
				bool dryrun = false,
				bool birthDateMustMatch = false,
				bool fixMissingPID = false,
				bool mergeSamePID = false,
				bool useMappingTable = false
			)
		{
			// Failures, including a failed connection, are printed and swallowed, so the process
			// still exits normally.
			try
			{
				PatientMergeTool tool = new PatientMergeTool(db);
				tool.DryRun = dryrun;
				tool.BirthDateMustMatch = birthDateMustMatch;
				tool.FixMissingPID = fixMissingPID;
				tool.MergeSamePID = mergeSamePID;
				tool.UseMappingTable = useMappingTable;
				tool.run();
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error during execution of tool. Exception was:");
				Console.WriteLine(ex.ToString());
			}
		}
	}
}
