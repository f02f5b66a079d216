/*
 * Checks info block behavior that needs no scenario data: the SQL a filter becomes, type
 * translations, argument checks, cache tags, captions XML, comparison lists kept in a session, the
 * Hermitage toolbar and the module's message handling. Most facts run in the runner's own domain.
 * The toolbar facts run through site.Host.Run, because their links are made against the site's
 * virtual root. NewSession sets HttpContext.Current, and Dispose clears it after each fact, since
 * xUnit builds and disposes one class instance per fact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.SessionState;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.IBlock;
using Nordenex.IBlock.UI;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.UI.Hermitage;
using Xunit;

namespace Nordenex.Tests
{
	// Info blocks: the SQL the filters turn into, comparison lists in the session, the toolbar in a
	// site made from site/, and the module's message handling up to the point where a query would
	// start.
	public class IBlockTests : IClassFixture<IBlockTests.Site>, IDisposable
	{
		/// <summary>A site made from site/: the toolbar's links are made against its virtual root.</summary>
		public sealed class Site : InstalledSite
		{
		}

		private readonly Site site;

		public IBlockTests(Site site)
		{
			this.site = site;
		}

		public void Dispose()
		{
			HttpContext.Current = null;
		}

		private static HttpSessionState NewSession()
		{
			HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/catalog/", ""), new HttpResponse(new StringWriter()));
			HttpSessionStateContainer session = new HttpSessionStateContainer("nx-test-session", new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
			SessionStateUtility.AddHttpSessionStateToContext(context, session);
			HttpContext.Current = context;
			return context.Session;
		}

		#region Types, blocks, sections, elements

		[Fact]
		public void ElementListFiltersBecomeSql()
		{
			// The synchronizer's page of a block: its elements after the last id seen, active only.
			BXFilter filter = new BXFilter(
				new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, 5),
				new BXFilterItem(BXIBlockElement.Fields.ID, BXSqlFilterOperators.Greater, 50),
				new BXFilterItem(BXIBlockElement.Fields.Active, BXSqlFilterOperators.Equal, "Y"));
			// Parameter names end in a numeric suffix, so the pattern accepts any digits there.
			// The three conditions are ANDed inside brackets in the order given.
			Assert.Matches(@"^\(ibe\.\[IBlockID\] = @f_ibe__IBlockID__\d+ AND ibe\.\[ID\] > @f_ibe__ID__\d+ AND ibe\.\[Active\] = @f_ibe__Active__\d+\)$", filter.GetConditionString());
			// The parameters carry the values in the same order as the conditions.
			Assert.Equal(new object[] { 5, 50, "Y" }, Array.ConvertAll(filter.FilterParameter, p => p.Value));
		}

		[Fact]
		public void TypeTranslationIsFoundByLanguageElseTheFirstOne()
		{
			BXIBlockType type = new BXIBlockType("news", true, 100);
			// With no translations, the lookup gives a null or empty name rather than throwing.
			Assert.Equal("", type.Translations["en"].Name ?? "");
			type.Translations.Add(new BXIBlockType.BXInfoBlockTypeLang("en", "News", "Section", "Article"));
			type.Translations.Add(new BXIBlockType.BXInfoBlockTypeLang("ru", "Новости", "Раздел", "Статья"));

			// Languages match without regard to case, and a missing language falls back to the
			// first translation added, "en".
			Assert.Equal("Новости", type.Translations["RU"].Name);
			Assert.Equal("News", type.Translations["de"].Name);
		}

		[Fact]
		public void LookupsRejectIdsBelowOneBeforeAnyQuery()
		{
			// An id of 0 returns null from GetById but throws from GetNavChain and GetTree.
			Assert.Null(BXIBlock.GetById(0));
			Assert.Throws<ArgumentOutOfRangeException>(() => BXIBlockSection.GetNavChain(0));
			Assert.Throws<ArgumentOutOfRangeException>(() => BXIBlockSection.GetTree(0, 1, false, null));
		}

		[Fact]
		public void ChangesOfSectionsMarkTheirBlockAndAllBlocks()
		{
			BXIBlock block = new BXIBlock(2, "News");
			block.Id = 5;
			BXIBlockSection section = new BXIBlockSection();
			section.IBlockId = 5;

			// Unique scope names keep these scopes apart from any other scope that is open.
			BXTagCachingScope blockScope = BXTagCachingScope.Open("nx-test-block-" + Guid.NewGuid());
			BXTagCachingScope sectionScope = BXTagCachingScope.Open("nx-test-section-" + Guid.NewGuid());
			try
			{
				block.PrepareForTagCaching(blockScope);
				section.PrepareForTagCaching(sectionScope);
				// A block tags only itself, while a section's change also marks "iblock:all".
				Assert.Equal(new[] { "iblock:5" }, blockScope.Tags);
				Assert.Equal(new[] { "iblock:all", "iblock:5" }, sectionScope.Tags);
			}
			finally
			{
				// Closed in reverse order of opening, even when an assertion fails.
				sectionScope.Close();
				blockScope.Close();
			}
		}

		[Fact]
		public void CaptionsSurviveTheirXmlAndBadXmlIsIgnored()
		{
			BXIBlock block = new BXIBlock(2, "News");
			block.CaptionsInfo.ChangeSection = "Edit <topic>";
			block.CaptionsInfo.AddSection = "New topic";

			BXIBlock copy = new BXIBlock(2, "News");
			// Round-trips the captions through their XML. The angle brackets come back
			// HTML-encoded by the block's text encoder.
			copy.XmlCaptionsInfo = block.CaptionsInfo.Save();
			Assert.Equal("Edit &lt;topic&gt;", copy.CaptionsInfo.ChangeSection);
			Assert.Equal("New topic", copy.CaptionsInfo.AddSection);

			BXIBlockCaptionsInfo broken = new BXIBlockCaptionsInfo(block.TextEncoder);
			// The tags do not match, so Load leaves the captions unloaded instead of throwing.
			broken.Load("<rn><cs>x</rn>");
			Assert.False(broken.IsLoaded);
		}

		#endregion

		#region Comparison

		[Fact]
		public void ComparisonListLivesInTheSessionAndItsLinksCarryTheAction()
		{
			HttpSessionState session = NewSession();
			BXIBlockComparisonSettings settings = new BXIBlockComparisonSettings();
			BXIBlockComparisonBlockSettings block = new BXIBlockComparisonBlockSettings(3);
			block.IdList.Add(7);
			settings.IBlockDataList.Add(block);
			session[BXIBlockComparisonHelper.SettingsKey] = settings;

			// IsAdded needs both the element id and the block id to match: element 7 in block 4 is
			// not added.
			Assert.True(BXIBlockComparisonHelper.IsAdded(7, 3, session));
			Assert.False(BXIBlockComparisonHelper.IsAdded(8, 3, session));
			Assert.False(BXIBlockComparisonHelper.IsAdded(7, 4, session));
			Assert.Same(block, BXIBlockComparisonHelper.GetCurrentIBlockSettings(3, session));

			// Passing true adds resp=JSON. The page's query string is kept, the CSRF pair follows
			// it, and the action parameters come last.
			string url = BXIBlockComparisonHelper.GetDeleteElementUrl(7, new Uri("http://localhost/catalog/?page=2"), true);
			Assert.StartsWith("/catalog/?page=2&", url);
			Assert.EndsWith("&action=REMCMP&id=7&resp=JSON", url);
			Assert.Contains(BXCsrfTokenPair(), url);
		}

		private static string BXCsrfTokenPair()
		{
			return Nordenex.Security.BXCsrfToken.TokenKey + "=" + Nordenex.Security.BXCsrfToken.GenerateToken();
		}

		[Fact]
		public void ComparisonSettingsCloneDeeplyAndFindOnlyRealBlocks()
		{
			// An empty settings object finds nothing for block 3.
			BXIBlockComparisonSettings settings = new BXIBlockComparisonSettings();
			Assert.Null(settings.FindIBlockData(3));
			BXIBlockComparisonBlockSettings block = new BXIBlockComparisonBlockSettings(3);
			block.IdList.Add(7);
			settings.IBlockDataList.Add(block);

			// The clone is deep, so adding 8 to the clone's list leaves the original's list as
			// [7].
			BXIBlockComparisonSettings clone = settings.Clone();
			clone.FindIBlockData(3).IdList.Add(8);

			Assert.Equal(new[] { 7 }, block.IdList);
			Assert.Equal(new[] { 7, 8 }, clone.FindIBlockData(3).IdList);
			Assert.Null(settings.FindIBlockData(0));
			Assert.Throws<ArgumentNullException>(() => settings.CopyTo(null));
			Assert.Throws<ArgumentNullException>(() => BXIBlockComparisonHelper.GetCurrentIBlockSettings(3, null));
		}

		#endregion

		#region Search: synchronizer agent and indexer

		[Fact]
		public void SynchronizerNeedsItsAgent()
		{
			BXIBlock.IndexSynchronizer synchronizer = new BXIBlock.IndexSynchronizer();
			// The agent argument must not be null, whatever the parameters hold.
			Assert.Throws<ArgumentNullException>(() => synchronizer.Execute(null, new BXParamsBag<object>()));
		}

		#endregion

		#region Hermitage toolbar

		[Fact]
		public void ToolbarOffersTheSectionCommandsOfItsBlock()
		{
			// The captions come from the block's XML, not from language files. Each of the two
			// menu items contributes its id, text and click script.
			string[] items = site.Host.Run(() =>
			{
				BXIBlock block = new BXIBlock(4, "News");
				block.Id = 9;
				block.XmlCaptionsInfo = "<rn><cs>Edit topic</cs><as>New topic</as></rn>";
				BXHermitageToolbarSettings settings = new BXHermitageToolbarSettings();
				settings.Data["IBlock"] = block;
				settings.Data["SectionId"] = 12;
				settings.Data["SectionPostCreateUrl"] = "/news/?a=1";
				List<string> result = new List<string>();
				foreach (BXHermitagePopupMenuItem item in BXHermitageToolbarHelper.CreateToolbar(BXHermitageMenuCommand.ModifySection | BXHermitageMenuCommand.CreateSection, settings).Items)
					result.AddRange(new[] { item.Id, item.Text, item.ClientClickScript });
				return result.ToArray();
			});

			Assert.Equal(6, items.Length);
			Assert.Equal(new[] { "CATALOGUE_SECTION_EDIT_9_12", "Edit topic" }, new[] { items[0], items[1] });
			// The edit link carries the block id, type id and section id to the section editor.
			Assert.Contains("/nordenex/admin/IBlockSectionEdit.aspx?iblock_id=9&type_id=4&section_id=12&id=12&", items[2]);
			Assert.Equal(new[] { "CATALOGUE_SECTION_CREATE_9", "New topic" }, new[] { items[3], items[4] });
			// The back URL is URL-encoded with lower-case hex escapes.
			Assert.Contains("section_id=12&back_url=%2fnews%2f%3fa%3d1&", items[5]);
		}

		[Fact]
		public void ToolbarNeedsSettingsAndShowsOnlyAskedCommands()
		{
			Assert.Throws<ArgumentNullException>(() => BXHermitageToolbarHelper.CreateToolbar(BXHermitageMenuCommand.ModifyElement, null));

			string[] items = site.Host.Run(() =>
			{
				BXHermitageToolbarSettings settings = new BXHermitageToolbarSettings();
				settings.Data["IBlockId"] = "0";
				settings.Data["IBlockTypeId"] = "news";
				settings.Data["ElementId"] = 31;
				settings.Data["ChangeElement"] = "Edit";
				// Undefined asks for no command and gives an empty menu.
				List<string> result = new List<string> { BXHermitageToolbarHelper.CreateToolbar(BXHermitageMenuCommand.Undefined, settings).Items.Count.ToString() };
				// Id 0 names no block, so nothing is looked up and the caller's caption is used.
				foreach (BXHermitagePopupMenuItem item in BXHermitageToolbarHelper.CreateToolbar(BXHermitageMenuCommand.ModifyElement, settings).Items)
					result.AddRange(new[] { item.Text, item.ClientClickScript });
				return result.ToArray();
			});

			// Three entries: the empty menu's count, then one item's text and script.
			Assert.Equal(3, items.Length);
			Assert.Equal(new[] { "0", "Edit" }, new[] { items[0], items[1] });
			// With no section given, section_id is 0.
			Assert.Contains("IBlockElementEdit.aspx?id=31&iblock_id=0&type_id=news&section_id=0&", items[2]);
		}

		#endregion

		#region Module, installer, settings

		[Fact]
		public void ModuleAnswersItsOptionsEvent()
		{
			BXIBlockModule module = new BXIBlockModule();
			BXCommand options = new BXCommand("Nordenex.Main.OnGlobalOptionsEdit");
			module.ReceiveMessage(options);
			// The module answers with the path of its options control, and no other result is
			// added.
			Assert.Equal("~\\nordenex\\modules\\iblock\\Options.ascx", Assert.Single(options.CommandResultDictionary).Value.Result);
		}

		[Fact]
		public void SubMenuAndUserEventsAreCheckedBeforeAnyQuery()
		{
			BXIBlockModule module = new BXIBlockModule();

			// A sub-menu request for another module is ignored without any result.
			BXCommand foreign = new BXCommand("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminSubMenu");
			foreign.Parameters["moduleId"] = "forum";
			foreign.Parameters["itemId"] = "menu_iblock_5_2";
			module.ReceiveMessage(foreign);
			Assert.Empty(foreign.CommandResultDictionary);

			BXCommand noItem = new BXCommand("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminSubMenu");
			noItem.Parameters["moduleId"] = "iblock";
			// A missing itemId is reported as an error.
			module.ReceiveMessage(noItem);
			Assert.Equal(BXCommandResultType.Error, Assert.Single(noItem.CommandResultDictionary).Value.CommandResult);

			BXCommand badItem = new BXCommand("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminSubMenu");
			badItem.Parameters["moduleId"] = "iblock";
			// "menu_iblock_5" lacks the part that "menu_iblock_5_2" has, so the module files an
			// error under this message key.
			badItem.Parameters["itemId"] = "menu_iblock_5";
			module.ReceiveMessage(badItem);
			Assert.Equal("Item ID format is unrecognized!", Assert.Single(badItem.CommandResultDictionary).Key);

			// A user deletion without a user id is rejected with an error before anything is
			// deleted.
			BXCommand noUser = new BXCommand("Nordenex.Security.OnDeleteUser");
			module.ReceiveMessage(noUser);
			BXCommandResult result = Assert.Single(noUser.CommandResultDictionary).Value;
			Assert.Equal(BXCommandResultType.Error, result.CommandResult);
			Assert.Equal("Empty user Id", result.Result);

			// An empty message key throws ArgumentNullException.
			Assert.Throws<ArgumentNullException>(() => BXIBlockModule.GetMessage(""));
		}

		#endregion
	}
}
