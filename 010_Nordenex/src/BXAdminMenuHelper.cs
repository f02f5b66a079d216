/*
 * Maps an admin menu item type to one of four fixed global menu ids and looks that id up in the
 * given collection. It returns the matching item, or null when the collection has no item with
 * that id.
 */
using System;
using System.Collections.Generic;
using Nordenex;
using Nordenex.Modules;

public static class BXAdminMenuHelper
{
	public static BXAdminMenuItem GetItemByType(BxAdminMenuItemType type, BXAdminMenuItemCollection col)
	{
		if (col == null)
		{
			throw new ArgumentNullException("col");
		}
		string menuId = sGlobalMenuIdContent;
		if (type == BxAdminMenuItemType.Settings)
		{
			menuId = sGlobalMenuIdSettings;
		}
		else if (type == BxAdminMenuItemType.Services)
		{
			menuId = sGlobalMenuIdServices;
		}
		else if (type == BxAdminMenuItemType.Store)
		{
			menuId = sGlobalMenuIdStore;
		}
		else if (type == BxAdminMenuItemType.Content)
		{
			menuId = sGlobalMenuIdContent;
		}
		else
		{
			throw new NotSupportedException(
				String.Format("'{0}' is not supported!", Enum.GetName(typeof(BxAdminMenuItemType), type)));
		}

		// A missing id gives null whether IndexOf reports it with a negative index or by throwing
		// KeyNotFoundException.
		int idx = 0;
		try
		{
			idx = col.IndexOf(menuId);
		}
		catch (KeyNotFoundException)
		{
			idx = -1;
		}
		if (idx < 0)
		{
			return null;
		}
		return col[idx];
	}

	private static readonly string sGlobalMenuIdContent = "global_menu_content";
	private static readonly string sGlobalMenuIdSettings = "global_menu_settings";
	private static readonly string sGlobalMenuIdServices = "global_menu_services";
	private static readonly string sGlobalMenuIdStore = "global_menu_store";
}
