/*
 * Static configuration values for the iblock module: fixed identifier strings for the module, its
 * upload directory and its custom entity types, plus a localized name.
 */
namespace Nordenex.IBlock
{
	public static class BXIBlockModuleConfiguration
	{
		#region Constants

		public static string ModuleId { get { return "iblock"; } }

		/// <summary>
		/// The name is looked up through the module's message lookup on every read and is not
		/// cached.
		/// </summary>
		public static string Name { get { return BXIBlockModule.GetMessage("Module.Name"); } }


		public static readonly string UploadDirectoryName = "iblock";

		public static string IBlockCustomEntityId { get { return "InfoBlock"; } }

		public static string IBlockElementCustomEntityId { get { return "InfoBlockElement"; } }

		public static string IBlockSectionCustomEntityId { get { return "InfoBlockSection"; } }

		#endregion



	}
}
