/*
 * Builds and finds the fixed public-panel menu sections and menus. GetMenuSectionInfo and
 * GetMenuInfo map an enum entry to a freshly built description that carries a constant ID. The
 * Create, Find and Ensure methods use those IDs to look items up in a caller-supplied section
 * list, which they may add to. Because every lookup matches on ID, the constant strings are what
 * tie repeated calls to the same list items.
 */
using System;
using System.Web;
using System.Collections.Generic;
using Nordenex.Configuration;
using Nordenex.Services;
using Nordenex.DataTypes;
using Nordenex.Security;

namespace Nordenex.UI
{
	#region Population routines

	/// <summary>
	/// Provides methods to populate public panel with presetted menu sections and menus.
	/// </summary>
	public static class BXPublicPanelPopulator
	{
		#region Summary of constant resources ids

		/// <summary>
		/// Section IDs, used both as the identity of a section and as the key for FindByID.
		/// </summary>
		private static readonly string
			srSectionIdEdit = "MainEditPublicMenuSection",
			srSectionIdComponentGeneral	= "ComponentGeneralPublicMenuSection",
			srSectionIdUser = "MainUserPublicMenuSection",
			srSectionIdMenuGeneral = "MenuGeneralPublicMenuSection",
			srSectionIdCacheGeneral = "MenuCacheGereralPublicMenuSection",
			srSectionIdSale = "SalePublicMenuSection";

		/// <summary>
		/// Menu IDs, which must stay unique within a section for lookups to find the right menu.
		/// </summary>
		private static readonly string
			srMenuEditCreate = "MainEditCreateMenu",
			srMenuEditModify = "MainEditModifyMenu",
			srMenuEditAccess = "MainEditAccessMenu",
			srMenuEditDelete = "MainEditDeleteMenu",
			srMenuUserAccount = "MainUserAccountMenu",
			srMenuUserLogout = "MainUserLogoutMenu",
			srMenuComponentGeneralComponent = "MainComponentGeneralComponentMenu",
			srMenuComponentGeneralTemplate = "MainComponentGeneralTemplateMenu",
			srMenuMenuGeneralMenu = "MenuGeneralMenuMenu",
			srMenuCacheGeneralCache = "MainCacheGeneralCacheMenu",
			srMenuDebug = "MainMenuItemDebug";

		#endregion

		/// <summary>
		/// Gets information about section in public panel menu.
		/// </summary>
		/// <param name="entry">Section entry.</param>
		/// <returns></returns>
		public static BXPublicPanelMenuSectionInfo GetMenuSectionInfo(BXPublicPanelMenuSectionEntry entry)
		{
			// Each call returns a new info object. The numeric second argument is fixed per
			// section, and only ComponentGenaral passes an extra true.
			switch (entry)
			{
				case BXPublicPanelMenuSectionEntry.Edit:
					{
						return new BXPublicPanelMenuSectionInfo(srSectionIdEdit, 0);
					}

				case BXPublicPanelMenuSectionEntry.ComponentGenaral:
					{
						return new BXPublicPanelMenuSectionInfo(srSectionIdComponentGeneral, 128, true);
					}

				case BXPublicPanelMenuSectionEntry.User:
					{
						return new BXPublicPanelMenuSectionInfo(srSectionIdUser, int.MaxValue);
					}

				case BXPublicPanelMenuSectionEntry.MenuGeneral:
					{
						return new BXPublicPanelMenuSectionInfo(srSectionIdMenuGeneral, 64);
					}

				case BXPublicPanelMenuSectionEntry.CacheGeneral:
					{
						return new BXPublicPanelMenuSectionInfo(srSectionIdCacheGeneral, 0x100);
					}

				case BXPublicPanelMenuSectionEntry.Sale:
					{
						return new BXPublicPanelMenuSectionInfo(srSectionIdSale, 0x200);
					}

				default:
					// An unknown value yields Enum.GetName returning null, so the message shows
					// empty quotes.
					throw new NotSupportedException(string.Format("'{0}' is not supported!", Enum.GetName(typeof(BXPublicPanelMenuSectionEntry), entry)));
			}
		}

		/// <summary>
		/// Creates new section in public panel menu.
		/// </summary>
		/// <param name="entry">Section entry.</param>
		/// <returns>BXPublicPanelMenuSection.</returns>
		public static BXPublicPanelMenuSection CreateMenuSection(BXPublicPanelMenuSectionEntry entry)
		{
			return new BXPublicPanelMenuSection(GetMenuSectionInfo(entry));
		}

		/// <summary>
		/// Finds public panel menu section by entry in provided list.
		/// </summary>
		/// <param name="entry">Section entry.</param>
		/// <param name="sectionList">Sections list.</param>
		/// <param name="createIfNotFound">Create section and add to the list if not found?</param>
		/// <returns></returns>
		public static BXPublicPanelMenuSection FindMenuSection(BXPublicPanelMenuSectionEntry entry, BXPublicPanelMenuSectionList sectionList, bool createIfNotFound)
		{
			// Checked before any lookup so that a null list fails with a clear parameter name.
			if (sectionList == (BXPublicPanelMenuSectionList)null)
				throw new ArgumentNullException("sectionList");

			BXPublicPanelMenuSectionInfo info = GetMenuSectionInfo(entry);
			BXPublicPanelMenuSection menuSection = null; 
			// Matches on the section ID only, so a section added earlier by EnsureMenu is found
			// here too.
			if ((menuSection = sectionList.FindByID(info.ID)) == (BXPublicPanelMenuSection)null)
			{
				// When not found and creation is off, the method returns null.
				if (createIfNotFound)
				{
					menuSection = new BXPublicPanelMenuSection(info);
					sectionList.Add(menuSection);
				}
			}
			return menuSection;
		}

		/// <summary>
		/// Gets public panel menu information
		/// </summary>
		/// <param name="entry">Menu entry.</param>
		/// <param name="showMode">Desired show mode.</param>
		/// <returns>BXPublicPanelMenuInfo.</returns>
		public static BXPublicPanelMenuInfo GetMenuInfo(BXPublicPanelMenuEntry entry, BXShowMode showMode)
		{
			// Each case combines the menu ID, localized caption and hint, an icon CSS class and
			// its section's info, and stamps them with the requested show mode.
			switch (entry)
			{
				case BXPublicPanelMenuEntry.EditCreate:
				{
					return new BXPublicPanelMenuInfo(srMenuEditCreate, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.Create"), 
						BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.Create"), "icon-create",
						GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.Edit), showMode);
				}
				case BXPublicPanelMenuEntry.EditModify:
				{
					return new BXPublicPanelMenuInfo(srMenuEditModify, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.Modify"), 
						BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.Modify"), "icon-edit", 
						GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.Edit), showMode);
				}
				case BXPublicPanelMenuEntry.EditAccess:
				{
					return new BXPublicPanelMenuInfo(srMenuEditAccess, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.Access"), 
						BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.Access"), "icon-access",
						GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.Edit), showMode);
				}

				case BXPublicPanelMenuEntry.EditDelete:
				{
					return new BXPublicPanelMenuInfo(srMenuEditDelete, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.Delete"), 
						BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.Delete"), "icon-delete", 
						GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.Edit), showMode);
				}
				case BXPublicPanelMenuEntry.UserAccount:
				{
					// Reads the signed-in user from the current request, so this entry needs an
					// HTTP context whose user is a BXPrincipal. Otherwise the cast throws.
					BXPrincipal principal = (BXPrincipal)HttpContext.Current.User;
					BXUser user = ((BXIdentity)principal.Identity).User;
					if (user == (BXUser)null)
						throw new InvalidOperationException("Could not find user!");

					// The caption is built as "FirstName LastName (UserName)", and two localized
					// strings follow it.
					return new BXPublicPanelMenuInfo(srMenuUserAccount, string.Format("{0} {1} ({2})", user.FirstName, 
						user.LastName, user.UserName), BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.ModifyCurrentUserProfile"), 
						BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.CurrentUserProfileInfo"), 
						"icon-user", 0, GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.User), showMode, false);
				}
				case BXPublicPanelMenuEntry.UserLogout:
				{
					return new BXPublicPanelMenuInfo(srMenuUserLogout, BXLoc.GetModuleMessage("main", "Kernel.TopPanel.Logout"), BXLoc.GetModuleMessage("main", "Kernel.TopPanel.LogoutTitle"), "icon-key", 0, 
						GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.User), showMode, false);
				}

				case BXPublicPanelMenuEntry.ComponentGeneralComponent:
				{
					return new BXPublicPanelMenuInfo(srMenuComponentGeneralComponent, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.Components"),
						BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.Components"), "icon-components", 0, GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.ComponentGenaral), showMode);
				}

				case BXPublicPanelMenuEntry.ComponentGeneralTemplate:
				{
					return new BXPublicPanelMenuInfo(srMenuComponentGeneralTemplate, 
						BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.ModifyTemplate"),
						BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.ModifyTemplate"), "icon-template", 2, GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.ComponentGenaral), showMode);
				}

				case BXPublicPanelMenuEntry.MenuGeneralMenu:
				{
					return new BXPublicPanelMenuInfo(srMenuMenuGeneralMenu, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.ModifyMenu"),
						BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.ModifyMenu"), "icon-menu",
						GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.MenuGeneral), showMode);
				}

				case BXPublicPanelMenuEntry.CacheGeneralCache:
				{
					return new BXPublicPanelMenuInfo(srMenuCacheGeneralCache, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.RefreshCache"),
						BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.RefreshCache"), "icon-cache", GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.CacheGeneral), showMode);
				}

				case BXPublicPanelMenuEntry.Debug:
				{
					// Debug is placed in the CacheGeneral section, so it shares a section with the
					// cache refresh menu.
					return new BXPublicPanelMenuInfo(srMenuDebug, BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoCaption.Debug"),
						BXLoc.GetModuleMessage("main", "PublicPanelPopulator.MenuInfoHint.Debug"), "icon-debug", GetMenuSectionInfo(BXPublicPanelMenuSectionEntry.CacheGeneral), showMode);
				}

				default:
					throw new NotSupportedException(string.Format("'{0}' is not supported!", Enum.GetName(typeof(BXPublicPanelMenuEntry), entry)));
			}
		}

		/// <summary>
		/// Creates new public panel menu.
		/// </summary>
		/// <param name="entry">Menu entry.</param>
		/// <param name="showMode">Desired show mode.</param>
		/// <returns>BXPublicPanelMenu.</returns>
		public static BXPublicPanelMenu CreateMenu(BXPublicPanelMenuEntry entry, BXShowMode showMode)
		{
			return new BXPublicPanelMenu(GetMenuInfo(entry, showMode));
		}

		/// <summary>
		/// Ensures that public panel menu, defined by provided entry is exists in the list. 
		/// </summary>
		/// <param name="entry">Menu entry.</param>
		/// <param name="showMode">Target show mode.</param>
		/// <param name="sectionList">Section list.</param>
		/// <returns>New or existing menu.</returns>
		public static BXPublicPanelMenu EnsureMenu(BXPublicPanelMenuEntry entry, BXShowMode showMode, BXPublicPanelMenuSectionList sectionList)
		{
 
			// Throws the same ArgumentNullException as FindMenuSection for a missing list.
			if (sectionList == (BXPublicPanelMenuSectionList)null)
				throw new ArgumentNullException("sectionList");

			// The info carries its own section info, so the right section is known before
			// searching.
			BXPublicPanelMenuInfo info = GetMenuInfo(entry, showMode);
			BXPublicPanelMenuSectionInfo sectionInfo = info.SectionInfo;
			if (sectionInfo == (BXPublicPanelMenuSectionInfo)null)
				throw new InvalidOperationException(string.Format("Could not find section for menu item {{ID:'{0}'}}!", info.ID));

			BXPublicPanelMenuSection menuSection = null; 
			// Creates and adds the section when absent, so a menu never ends up without its
			// section in the list.
			if ((menuSection = sectionList.FindByID(sectionInfo.ID)) == (BXPublicPanelMenuSection)null)
			{
				menuSection = new BXPublicPanelMenuSection(sectionInfo);
				sectionList.Add(menuSection);
			}

			BXPublicPanelMenu menu = null;
			if (menuSection != (BXPublicPanelMenuSection)null)
			{
				// An existing menu with the same ID is reused rather than duplicated.
				if ((menu = menuSection.FindByID(info.ID)) == (BXPublicPanelMenu)null)
				{
					menu = new BXPublicPanelMenu(info);
					menuSection.Add(menu);
				}
			}

			// Combines the requested mode with the modes already on the menu, so repeated calls
			// with different modes accumulate and never clear earlier ones.
			menu.ShowMode |= showMode;
			return menu;
		}

		/// <summary>
		/// Finds public panel menu by provided entry.
		/// </summary>
		/// <param name="entry">Menu entry.</param>
		/// <param name="sectionList">List for searching.</param>
		/// <returns>Menu or <c>null</c>.</returns>
		public static BXPublicPanelMenu FindMenu(BXPublicPanelMenuEntry entry, BXPublicPanelMenuSectionList sectionList)
		{
			if (sectionList == (BXPublicPanelMenuSectionList)null)
				throw new ArgumentNullException("sectionList");

			// The show mode has no effect on IDs, so None is enough for the lookup. For
			// UserAccount this still requires a signed-in user, because building the info reads
			// it.
			BXPublicPanelMenuInfo info = GetMenuInfo(entry, BXShowMode.None);
			BXPublicPanelMenuSectionInfo sectionInfo = info.SectionInfo;
			if (sectionInfo == (BXPublicPanelMenuSectionInfo)null)
				throw new InvalidOperationException(string.Format("Could not find section for menu item {{ID:'{0}'}}!", info.ID));

			BXPublicPanelMenuSection menuSection = sectionList.FindByID(sectionInfo.ID); 
			// Nothing is created here. A missing section or a missing menu both return null.
			if (menuSection == (BXPublicPanelMenuSection)null)
				return null;

			return menuSection.FindByID(info.ID);
		}
	}
	#endregion
}
