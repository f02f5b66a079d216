using System.IO;

namespace Nordenex.IO
{
	/// <summary>
	/// Folder operations on physical paths that need no rights of the current user.
	/// </summary>
	public static class BXDirectory
	{
		/// <summary>
		/// Creates the folder at the physical path, with the missing folders above it.
		/// </summary>
		public static void EnsureDirectoryExists(string path)
		{
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
		}
	}
}
