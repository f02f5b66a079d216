using System;
using Nordenex.IO;

namespace Nordenex
{
	/// <summary>
	/// A menu of one folder, read from the "&lt;menuName&gt;.menu" file of the folder that holds
	/// the page.
	/// </summary>
	[Obsolete("use BXPublicMenu")]
	public class BXMenu : BXMenuFile
	{
		public BXMenu(int depth)
		{
		}

		/// <summary>
		/// Loads the menu file of the page's folder; the path of an existing folder is taken as it
		/// is.
		/// </summary>
		public void Load(string virtualPath, string menuName)
		{
			string folder = BXPath.IsDirectory(virtualPath) ? virtualPath : BXPath.GetDirectory(virtualPath);
			Load(BXPath.ToPhysicalPath(BXPath.Combine(folder, menuName + ".menu")));
		}
	}
}
