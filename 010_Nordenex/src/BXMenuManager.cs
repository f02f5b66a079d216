/*
 * Obsolete helpers for site menus: they list a site's menu types as MenuPair items, turn those
 * into list items or component parameter values, look up a type's title and load a BXMenu. Load
 * also stores each menu it builds in the per-request memory cache.
 */
namespace Nordenex
{
	using System;
	using System.Web;
	using System.Web.UI.WebControls;	// ListItem
	using System.Collections.Generic;
	using Nordenex.IO;
	using Nordenex.DataLayer;

	using Nordenex.Services;
	using System.Security.Principal;
	using Nordenex.Security;
	using Nordenex.Components;

	[System.Obsolete("use BXPublicMenu")]
	public static class BXMenuManager
	{
		/// <summary>
		/// Prefix of every cache key built in Load.
		/// </summary>
		static string menuTypeName = typeof(BXMenu).FullName;

		public class MenuPair
		{
			public string Id;
			public string Text;
			
			public MenuPair(string id, string text)
			{
				// The id is stored lower-cased, so comparisons against it elsewhere must ignore
				// case.
				Id = id.ToLowerInvariant();
				Text = text;
			}

			public ListItem ToListItem()
			{
				return new ListItem(string.Format("[{0}] {1}", Id.ToLowerInvariant(), Text), Id.ToLowerInvariant());
			}

			public Nordenex.Components.BXParamValue ToBXParamValue()
			{
				return new Nordenex.Components.BXParamValue(string.Format("{0} ({1})", Id.ToLowerInvariant(), Text), Id.ToLowerInvariant());
			}
		}

		public static MenuPair[] GetMenuTypes(string siteId)
		{
			List<MenuPair> menuTypes = new List<MenuPair>();

			foreach(KeyValuePair<string, string> types in BXPublicMenu.GetMenuTypes(siteId))
				menuTypes.Add(new MenuPair(types.Key, types.Value));

			return menuTypes.ToArray();
		}

		public static BXMenu Load(string virtualPath, string menuName)
		{
			return Load(virtualPath, menuName, 1);
		}

		public static BXMenu Load(string virtualPath, string menuName, int depth)
		{
			// Slashes in the absolute path become dots, so a path whose absolute form is /about/
			// contributes .about. to the key, followed by the menu name and the depth.
			string key = string.Format("{0}.{1}.{2}.{3}", menuTypeName, Nordenex.IO.BXPath.ToVirtualAbsolutePath(virtualPath).Replace("/", "."), menuName, depth);
			BXMenu menu = null;
			// menu is still null at this point, so every call builds and loads a fresh menu and
			// overwrites the cache entry under this key.
			if (menu == null)
			{
				menu = new BXMenu(depth);
				menu.Load(virtualPath, menuName);
				Nordenex.Services.BXCacheManager.MemoryCache.Request.Insert(key, menu);
			}
			return menu;
		}

		public static string GetMenuTitle(string siteId, string typeId)
		{
			MenuPair[] _types = GetMenuTypes(siteId);
			// Matching ignores case, and an unknown type id is returned unchanged as its own
			// title.
			int _ind = Array.FindIndex(_types, delegate(MenuPair item) { return String.Equals(item.Id, typeId, StringComparison.InvariantCultureIgnoreCase); });
			return _ind < 0 ? typeId : _types[_ind].Text;
		}
	}
}
