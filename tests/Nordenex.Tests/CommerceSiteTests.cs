using System;
using Nordenex.CommerceSite;
using Nordenex.Configuration;
using Nordenex.IBlock;
using Nordenex.Modules;
using Nordenex.UI;
using Xunit;

namespace Nordenex.Tests
{
	// The commerce-site module without SQL Server: its event handling up to the point where a query
	// (the catalog of a section, the current site) would start.
	public class CommerceSiteTests
	{
		private const string PopulateMenu = "Nordenex.Modules.BXPublicPanel.PopulateMenu";

		// The public panel's sections as handed to PopulateMenu, with the shop's Wizards menu.
		private static BXCommand PanelCommand(BXShowMode mode, BXPublicPanelMenuSectionEntry entry, string menuId, out BXPublicPanelMenu menu)
		{
			BXPublicPanelMenuSectionList sections = new BXPublicPanelMenuSectionList();
			BXPublicPanelMenuSection section = BXPublicPanelPopulator.FindMenuSection(entry, sections, true);
			menu = new BXPublicPanelMenu(menuId, menuId, menuId);
			section.Add(menu);

			BXCommand command = new BXCommand(PopulateMenu);
			command.Parameters.Add("ShowMode", mode);
			command.AddCommandResult("SectionList", new BXCommandResult(BXCommandResultType.Ok, sections));
			return command;
		}

		[Fact]
		public void WizardCommandsAreAddedOnlyToTheShopsWizardsMenuInStandardMode()
		{
			BXSaleModule module = new BXSaleModule();
			BXPublicPanelMenu menu;

			module.ReceiveMessage(PanelCommand(BXShowMode.Editor, BXPublicPanelMenuSectionEntry.Sale, "Wizards", out menu));
			Assert.Null(menu.PopupMenu);

			module.ReceiveMessage(PanelCommand(BXShowMode.Standard, BXPublicPanelMenuSectionEntry.Edit, "Wizards", out menu));
			Assert.Null(menu.PopupMenu);

			module.ReceiveMessage(PanelCommand(BXShowMode.Standard, BXPublicPanelMenuSectionEntry.Sale, "Other", out menu));
			Assert.Null(menu.PopupMenu);

			// A panel that sent no mode or no sections is left alone.
			module.ReceiveMessage(new BXCommand(PopulateMenu));
			BXCommand noSections = new BXCommand(PopulateMenu);
			noSections.Parameters.Add("ShowMode", BXShowMode.Standard);
			module.ReceiveMessage(noSections);
			Assert.Empty(noSections.CommandResultDictionary);
		}

		[Fact]
		public void OnlySectionsOfABlockLeadToTheCatalogLookup()
		{
			BXSaleModule module = new BXSaleModule();

			// Without a section in the event no catalog is looked up and nothing is sent.
			BXCommand noEntity = new BXCommand("Nordenex.iblock.IBlockSection.OnAfterUpdate");
			module.ReceiveMessage(noEntity);
			BXCommand element = new BXCommand("Nordenex.iblock.IBlockSection.OnAfterCreate");
			element.Parameters.Add("Entity", new BXIBlockElement(5, "Item"));
			module.ReceiveMessage(element);
			Assert.Empty(element.CommandResultDictionary);

			Assert.Throws<ArgumentNullException>(() => BXSaleModule.GetMessage(null));
			Assert.Throws<ArgumentNullException>(() => BXSaleModule.GetMessage("Wizard.lang", "", true));
		}
	}
}
