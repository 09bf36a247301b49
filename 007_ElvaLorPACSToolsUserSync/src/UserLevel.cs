/*
 * Mutable data holder for one user level: its number, its description and two password strings.
 */
namespace ElvaLor.PACS.Tools.UserSync
{
	class UserLevel
	{
		public int LevelNo
		{
			set; get;
		}
		public string Description
		{
			set; get;
		}
		public string OEMPassword
		{
			set; get;
		}
		public string LegacyPassword
		{
			set; get;
		}
	}
}
