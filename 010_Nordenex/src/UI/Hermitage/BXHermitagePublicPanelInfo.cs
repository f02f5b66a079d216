/*
 * Holds the list of sections shown on the public panel and builds the standard ones on demand.
 * StandardSections keeps one shared template per standard section id. EnsureStandardSection
 * returns the panel's own section with that id and adds a clone of the template when it is
 * missing. EnsureStandardMenuCreated maps a fixed set of menu ids to a section and a menu and
 * creates each only when absent, so repeated calls return the same objects. Sections and menus are
 * appended in call order, and their Sort values carry the intended order.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;

using Nordenex;
using Nordenex.IO;
using Nordenex.Main;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.UI;
using BXConfigurationUtility = Nordenex.Configuration.BXConfigurationUtility;

	
namespace Nordenex.UI.Hermitage
{
	public class BXHermitagePublicPanelInfo
	{
		/// <summary>
		/// Templates for the six standard sections, with Id equal to Name and Sort rising by 100
		/// from Create to Wizards. These static instances are shared by every panel, so
		/// EnsureStandardSection adds clones of them rather than the instances themselves.
		/// </summary>
		public class StandardSections
		{
			#region Static fields
			public static readonly BXHermitagePublicPanelSectionInfo Create = new BXHermitagePublicPanelSectionInfo("Create", "Create", 100);
			public static readonly BXHermitagePublicPanelSectionInfo Modify = new BXHermitagePublicPanelSectionInfo("Modify", "Modify", 200);
			public static readonly BXHermitagePublicPanelSectionInfo Structure = new BXHermitagePublicPanelSectionInfo("Structure", "Structure", 300);
			public static readonly BXHermitagePublicPanelSectionInfo Cache = new BXHermitagePublicPanelSectionInfo("Cache", "Cache", 400);
			public static readonly BXHermitagePublicPanelSectionInfo DeveloperTools = new BXHermitagePublicPanelSectionInfo("DeveloperTools", "DeveloperTools", 500);
			public static readonly BXHermitagePublicPanelSectionInfo Wizards = new BXHermitagePublicPanelSectionInfo("Wizards", "Wizards", 600);
			#endregion

			#region Public members
			/// <summary>
			/// Maps an id to its template by exact, case-sensitive comparison. Null, empty or
			/// unknown ids give null; for example, "cache" gives null while "Cache" gives the Cache
			/// template.
			/// </summary>
			public static BXHermitagePublicPanelSectionInfo GetById(string id)
			{
				if (string.IsNullOrEmpty(id))
					return null;
				if (String.Equals(id, "Create", StringComparison.Ordinal))
					return Create;
				if (String.Equals(id, "Modify", StringComparison.Ordinal))
					return Modify;
				if (String.Equals(id, "Structure", StringComparison.Ordinal))
					return Structure;
				if (String.Equals(id, "Cache", StringComparison.Ordinal))
					return Cache;
				if (String.Equals(id, "DeveloperTools", StringComparison.Ordinal))
					return DeveloperTools;
				if (String.Equals(id, "Wizards", StringComparison.Ordinal))
					return Wizards;
				return null;
			}
			#endregion
		}

		#region Fields
		/// <summary>
		/// Stays null until Sections or EnsureStandardSection needs it. The lookup methods check
		/// for null, so reading through them does not allocate.
		/// </summary>
		private List<BXHermitagePublicPanelSectionInfo> sections;
		#endregion

		#region Public properties
		/// <summary>
		/// Created on first read so that callers can add to it directly; the value returned is
		/// never null.
		/// </summary>
		public IList<BXHermitagePublicPanelSectionInfo> Sections
		{
			get
			{
				if (this.sections == null)
					this.sections = new List<BXHermitagePublicPanelSectionInfo>();
				return this.sections;
			}
		}
		#endregion

		#region Public memebers
		/// <summary>
		/// Returns the first section whose Id matches exactly, or null. Section ids are never null,
		/// so a null id matches nothing.
		/// </summary>
		public BXHermitagePublicPanelSectionInfo GetSectionById(string id)
		{
			if (this.sections == null || this.sections.Count == 0)
				return null;
			int index = this.sections.FindIndex(delegate(BXHermitagePublicPanelSectionInfo x) { return String.Equals(x.Id, id, StringComparison.Ordinal); });
			if (index < 0)
				return null;
			return this.sections[index];
		}

		/// <summary>
		/// Returns an existing section with this id if the panel has one, whether it came from a
		/// template or from the caller. Otherwise the id must name a standard section: null or
		/// empty throws ArgumentException, and an unknown id throws InvalidOperationException.
		/// </summary>
		public BXHermitagePublicPanelSectionInfo EnsureStandardSection(string secId)
		{
			if (string.IsNullOrEmpty(secId))
				throw new ArgumentException("Is not defined", "secId");
			BXHermitagePublicPanelSectionInfo result = null;
			if (this.sections != null && this.sections.Count > 0)
				result = this.sections.Find(delegate(BXHermitagePublicPanelSectionInfo x) { return String.Equals(x.Id, secId, StringComparison.Ordinal); });
			if (result != null)
				return result;
			result = StandardSections.GetById(secId);
			if (result == null)
				throw new InvalidOperationException(String.Format("Could not find standard section '{0}'", secId));
			// Cloning keeps menus added to this panel out of the shared static template. Adding
			// the template itself would let every panel see and change the same Menus list.
			result = (BXHermitagePublicPanelSectionInfo)result.Clone();
			(this.sections ?? (this.sections = new List<BXHermitagePublicPanelSectionInfo>())).Add(result);
			return result;
		}

		/// <summary>
		/// Returns the menu for one of ten known ids, creating its standard section and then the
		/// menu if either is missing. Any other id, including null, returns null without touching
		/// the sections. Captions and hints come from module messages looked up by key. Sort values
		/// place each menu within its section, e.g. Create.Page at 100 before Create.Section at
		/// 200. The menus are still appended in call order, and only SortMenus on the section
		/// reorders them.
		/// </summary>
		public BXHermitagePublicPanelMenuInfo EnsureStandardMenuCreated(string id)
		{
			#region Create.Page
			if (String.Equals(id, "Create.Page", StringComparison.Ordinal))
			{
				// An existing menu is found by id and returned unchanged, so any settings a caller
				// made on it after an earlier call are kept.
				BXHermitagePublicPanelSectionInfo section = this.EnsureStandardSection(StandardSections.Create.Id);
				var item = section.GetMenuById("Create.Page");
				if (item == null)
				{
					item = new BXHermitagePublicPanelMenuInfo("Create.Page", BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoCaption.CreatePage"));
					item.HintTitle = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHintTitle.CreatePage");
					item.Hint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHint.CreatePage");
					item.PopupHint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoPopupHint.CreatePage");
					item.Size = BXHermitagePublicPanelMenuSize.Large;
					item.IconCssClass = "bx-panel-create-page-icon";
					item.Sort = 100;
					section.Menus.Add(item);
				}
				return item;
			}
			#endregion

			#region Create.Section
			if (String.Equals(id, "Create.Section", StringComparison.Ordinal))
			{
				BXHermitagePublicPanelSectionInfo section = this.EnsureStandardSection(StandardSections.Create.Id);
				var item = section.GetMenuById("Create.Section");
				if (item == null)
				{
					item = new BXHermitagePublicPanelMenuInfo("Create.Section", BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoCaption.CreateSection"));
					item.HintTitle = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHintTitle.CreateSection");
					item.Hint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHint.CreateSection");
					item.PopupHint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoPopupHint.CreateSection");
					item.Size = BXHermitagePublicPanelMenuSize.Large;
					item.IconCssClass = "bx-panel-create-section-icon";
					item.Sort = 200;
					section.Menus.Add(item);
				}
				return item;
			}
			#endregion

			#region Edit.Page
			if (String.Equals(id, "Edit.Page", StringComparison.Ordinal))
			{
				BXHermitagePublicPanelSectionInfo section = this.EnsureStandardSection(StandardSections.Modify.Id);
				var item = section.GetMenuById("Edit.Page");
				if (item == null)
				{
					item = new BXHermitagePublicPanelMenuInfo("Edit.Page", BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoCaption.ModifyPage"));
					item.HintTitle = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHintTitle.ModifyPage");
					item.Hint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHint.ModifyPage");
					item.PopupHint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoPopupHint.ModifyPage");
					item.Size = BXHermitagePublicPanelMenuSize.Large;
					item.IconCssClass = "bx-panel-edit-page-icon";
					item.Sort = 100;
					section.Menus.Add(item);
				}
				return item;
			}
			#endregion

			#region Edit.Section
			if (String.Equals(id, "Edit.Section", StringComparison.Ordinal))
			{
				BXHermitagePublicPanelSectionInfo section = this.EnsureStandardSection(StandardSections.Modify.Id);
				var item = section.GetMenuById("Edit.Section");
				if (item == null)
				{
					item = new BXHermitagePublicPanelMenuInfo("Edit.Section", BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoCaption.ModifySection"));
					item.HintTitle = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHintTitle.ModifySection");
					item.Hint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHint.ModifySection");
					item.PopupHint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoPopupHint.ModifySection");
					item.Size = BXHermitagePublicPanelMenuSize.Large;
					item.IconCssClass = "bx-panel-edit-section-icon";
					item.Sort = 200;
					section.Menus.Add(item);
				}
				return item;
			}
			#endregion

			#region Structure.FileMan
			if (string.Equals(id, "Structure.FileMan", StringComparison.Ordinal))
			{
				BXHermitagePublicPanelSectionInfo section = this.EnsureStandardSection(StandardSections.Structure.Id);
				var item = section.GetMenuById("Structure.FileMan");
				if (item == null)
				{
					item = new BXHermitagePublicPanelMenuInfo("Structure.FileMan", BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoCaption.Structure"));
					// The hint title reuses the caption message key, and no popup hint is set, so
					// PopupHint stays empty for this menu.
					item.HintTitle = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoCaption.Structure");
					item.Hint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHint.Structure");
					item.Size = BXHermitagePublicPanelMenuSize.Small;
					item.IconCssClass = "bx-panel-site-structure-icon";
					item.Sort = 200;
					section.Menus.Add(item);
				}
				return item;
			}
			#endregion

			#region Cache.ClearCache
			if (string.Equals(id, "Cache.ClearCache", StringComparison.Ordinal))
			{
				BXHermitagePublicPanelSectionInfo section = this.EnsureStandardSection(StandardSections.Cache.Id);
				var item = section.GetMenuById("Cache.ClearCache");
				if (item == null)
				{
					item = new BXHermitagePublicPanelMenuInfo("Cache.ClearCache", BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoCaption.Cache"));
					item.HintTitle = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHintTitle.Cache");
					item.Hint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHint.Cache");
					item.PopupHint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoPopupHint.Cache");
					item.Size = BXHermitagePublicPanelMenuSize.Large;
					item.IconCssClass = "bx-panel-clear-cache-icon";
					item.Sort = 100;
					section.Menus.Add(item);
				}
				return item;
			}
			#endregion

			#region DeveloperTools.Templates
			if (string.Equals(id, "DeveloperTools.Templates", StringComparison.Ordinal))
			{
				BXHermitagePublicPanelSectionInfo section = this.EnsureStandardSection(StandardSections.DeveloperTools.Id);
				var item = section.GetMenuById("DeveloperTools.Templates");
				if (item == null)
				{
					item = new BXHermitagePublicPanelMenuInfo("DeveloperTools.Templates", BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoCaption.SiteTemplate"));
					item.HintTitle = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoCaption.SiteTemplate");
					item.Hint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHint.SiteTemplate");
					item.Size = BXHermitagePublicPanelMenuSize.Small;
					item.IconCssClass = "bx-panel-site-template-icon";
					item.Sort = 200;
					section.Menus.Add(item);
				}
				return item;
			}
			#endregion

			#region DeveloperTools.Performance
			if (string.Equals(id, "DeveloperTools.Performance", StringComparison.Ordinal))
			{
				BXHermitagePublicPanelSectionInfo section = this.EnsureStandardSection(StandardSections.DeveloperTools.Id);
				// The menu is looked up and created under DeveloperTools.Debug rather than the
				// requested id. A later call with DeveloperTools.Performance therefore finds the
				// same menu, while GetMenuById("DeveloperTools.Performance") on the section finds
				// nothing.
				var item = section.GetMenuById("DeveloperTools.Debug");
				if (item == null)
				{
					// name is specific
					item = new BXHermitagePublicPanelMenuInfo("DeveloperTools.Debug", BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoCaption.Debug"));
					item.HintTitle = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoCaption.Debug");
					item.Hint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHint.Debug1");
					item.Size = BXHermitagePublicPanelMenuSize.Small;
					item.IconCssClass = "bx-panel-performance-icon";
					// Sort 300 places this menu after Templates (200) once the DeveloperTools
					// section is sorted.
					item.Sort = 300;
					section.Menus.Add(item);
				}
				return item;
			}
			#endregion

			#region Wizards.ChangeSolutionSettings
			if (string.Equals(id, "Wizards.ChangeSolutionSettings", StringComparison.Ordinal))
			{
				BXHermitagePublicPanelSectionInfo section = this.EnsureStandardSection(StandardSections.Wizards.Id);
				var item = section.GetMenuById("Wizards.ChangeSolutionSettings");
				if (item == null)
				{
					item = new BXHermitagePublicPanelMenuInfo("Wizards.ChangeSolutionSettings", BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoCaption.SettingsWizard"));
					item.HintTitle = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHintTitle.SettingsWizard");
					item.Hint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHint.SettingsWizard");
					item.PopupHint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoPopupHint.SettingsWizard");
					item.Size = BXHermitagePublicPanelMenuSize.Large;
					item.IconCssClass = "bx-panel-site-wizard-icon";
					item.Sort = 100;
					section.Menus.Add(item);
				}
				return item;
			}
			#endregion

			#region Wizards.InstallSolution
			if (string.Equals(id, "Wizards.InstallSolution", StringComparison.Ordinal))
			{
				BXHermitagePublicPanelSectionInfo section = this.EnsureStandardSection(StandardSections.Wizards.Id);
				var item = section.GetMenuById("Wizards.InstallSolution");
				if (item == null)
				{
					item = new BXHermitagePublicPanelMenuInfo("Wizards.InstallSolution", BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoCaption.TestNewSolution"));
					item.HintTitle = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoText.TestNewSolution");
					item.Hint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoHint.TestNewSolution");
					item.PopupHint = BXMain.GetModuleMessage("PublicPanelPopulator.MenuInfoPopupHint.TestNewSolution");
					item.Size = BXHermitagePublicPanelMenuSize.Large;
					item.IconCssClass = "bx-panel-install-solution-icon";
					item.Sort = 200;
					section.Menus.Add(item);
				}
				return item;
			}
			#endregion

			// Reached for any id not listed above; no section is created in that case.
			return null;
		}

		

		/// <summary>
		/// Empties the list but keeps the same instance, so a list obtained earlier from Sections
		/// stays valid and now sees no entries.
		/// </summary>
		public void Clear()
		{
			if (this.sections != null && this.sections.Count > 0)
				this.sections.Clear();
		}
		#endregion
	}
}
