/*
 * A list of public menu items that also carries the path of its menu file and a string ID that
 * starts empty. Both Clone overloads build a new collection, copy the file path and add each
 * item's own clone in order, leaving the ID at its empty default.
 */
namespace Nordenex
{
	#region using

	using System.Collections.Generic;
	using System.Web;
	#endregion

	public class BXPublicMenuItemCollection : List<BXPublicMenuItem>
	{
		private string menuFilePath;

		public string MenuFilePath
		{
			get { return this.menuFilePath; }
			set { this.menuFilePath = value; }
		}
		public BXPublicMenuItemCollection Clone()
		{
			BXPublicMenuItemCollection newMenuItems = new BXPublicMenuItemCollection();
			newMenuItems.menuFilePath = this.menuFilePath;
			foreach (BXPublicMenuItem item in this)
				newMenuItems.Add(item.Clone());
			return newMenuItems;
		}
		internal BXPublicMenuItemCollection Clone(bool allowCaching)
		{
			BXPublicMenuItemCollection newMenuItems = new BXPublicMenuItemCollection();
			newMenuItems.menuFilePath = this.menuFilePath;
			foreach (BXPublicMenuItem item in this)
				newMenuItems.Add(item.Clone(allowCaching));
			return newMenuItems;
		}

		/// <summary>
		/// Идентификатор коллекции
		/// </summary>
		public string ID
		{
			get { return id; }
			set { id = value; }
		}
		private string id = string.Empty;
	}
}
