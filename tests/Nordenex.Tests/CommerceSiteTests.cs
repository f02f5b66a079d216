using System;
using System.Collections.Generic;
using Nordenex.CommerceSite;
using Nordenex.Configuration;
using Nordenex.Modules;
using Nordenex.UI;
using Xunit;

namespace Nordenex.Tests
{
	// The commerce-site module's commands in the public panel of a site made from site/.
	public class CommerceSiteTests : IClassFixture<CommerceSiteTests.Site>
	{
		public sealed class Site : InstalledSite
		{
		}

		private const string PopulateMenu = "Nordenex.Modules.BXPublicPanel.PopulateMenu";

		private readonly Site site;

		public CommerceSiteTests(Site site)
		{
			this.site = site;
		}

		// The public panel's sections as handed to PopulateMenu, with the shop's Wizards menu; what
		// the module put in that menu, twice over (a second population adds nothing).
		private static string PanelCommands(BXShowMode mode, BXPublicPanelMenuSectionEntry entry, string menuId)
		{
			BXPublicPanelMenuSectionList sections = new BXPublicPanelMenuSectionList();
			BXPublicPanelMenu menu = new BXPublicPanelMenu(menuId, menuId, menuId);
			BXPublicPanelPopulator.FindMenuSection(entry, sections, true).Add(menu);
			BXCommand command = new BXCommand(PopulateMenu);
			command.Parameters.Add("ShowMode", mode);
			command.AddCommandResult("SectionList", new BXCommandResult(BXCommandResultType.Ok, sections));
			new BXSaleModule().ReceiveMessage(command);
			new BXSaleModule().ReceiveMessage(command);
			if (menu.PopupMenu == null)
				return "none";
			List<string> items = new List<string>();
			foreach (BXPopupMenuBaseItem item in menu.PopupMenu.Items)
				items.Add(item.ID + " " + ((BXPopupMenuItem)item).ClientClickScript);
			return string.Join("|", items);
		}

		[Fact]
		public void WizardCommandsAreAddedOnlyToTheShopsWizardsMenuInStandardMode()
		{
			string[] menus = site.Host.Run(() => new[]
			{
				PanelCommands(BXShowMode.Standard, BXPublicPanelMenuSectionEntry.Sale, "Wizards"),
				PanelCommands(BXShowMode.Editor, BXPublicPanelMenuSectionEntry.Sale, "Wizards"),
				PanelCommands(BXShowMode.Standard, BXPublicPanelMenuSectionEntry.Edit, "Wizards"),
				PanelCommands(BXShowMode.Standard, BXPublicPanelMenuSectionEntry.Sale, "Other")
			});

			// The demo catalog is not marked deleted in the module's options, so its removal is offered,
			// with the session's CSRF token (empty here, as the request has no session).
			Assert.Equal(new[]
			{
				"CommerceSiteCreateCatalog jsUtils.Redirect(arguments, '/nordenex/admin/CommerceSiteCatalogWizard.aspx?site=s1')|CommerceSiteDeleteDemoCatalog jsUtils.Redirect(arguments, '/?deleteDemo=commerce&bxValidationToken=')",
				"none", "none", "none"
			}, menus);
		}
	}
}
