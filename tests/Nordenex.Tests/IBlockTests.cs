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
	// Info blocks without SQL Server: entities as the code keeps them before any query, the SQL
	// the filters turn into, comparison lists in the session, the toolbar, the indexers' rules
	// and the module's message handling up to the point where a query would start.
	public class IBlockTests : IDisposable
	{
		public IBlockTests()
		{
			// The toolbar's links are made absolute against the application's virtual root.
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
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
			Assert.Matches(@"^\(ibe\.\[IBlockID\] = @f_ibe__IBlockID__\d+ AND ibe\.\[ID\] > @f_ibe__ID__\d+ AND ibe\.\[Active\] = @f_ibe__Active__\d+\)$", filter.GetConditionString());
			Assert.Equal(new object[] { 5, 50, "Y" }, Array.ConvertAll(filter.FilterParameter, p => p.Value));
		}

		[Fact]
		public void RootSectionIsStoredAsNullAndFormFiltersUseIt()
		{
			BXIBlockSection section = new BXIBlockSection();
			section.SectionId = 0;
			Assert.Null(section.Values["SectionId"]);
			Assert.Equal(0, section.SectionId);

			BXFilter filter = new BXFilter(new BXFormFilter(
				new BXFormFilterItem("SectionId", null, BXSqlFilterOperators.Equal),
				new BXFormFilterItem("IBlockId", 3, BXSqlFilterOperators.Equal)), BXIBlockSection.Fields);
			Assert.StartsWith("(ibs.[SectionId] IS NULL AND ibs.[IBlockId] = @", filter.GetConditionString());
		}

		[Fact]
		public void TypeTranslationIsFoundByLanguageElseTheFirstOne()
		{
			BXIBlockType type = new BXIBlockType("news", true, 100);
			Assert.Equal("", type.Translations["en"].Name ?? "");
			type.Translations.Add(new BXIBlockType.BXInfoBlockTypeLang("en", "News", "Section", "Article"));
			type.Translations.Add(new BXIBlockType.BXInfoBlockTypeLang("ru", "Новости", "Раздел", "Статья"));

			Assert.Equal("Новости", type.Translations["RU"].Name);
			Assert.Equal("News", type.Translations["de"].Name);
		}

		[Fact]
		public void LookupsRejectIdsBelowOneBeforeAnyQuery()
		{
			Assert.Null(BXIBlock.GetById(0));
			Assert.Throws<ArgumentOutOfRangeException>(() => BXIBlockSection.GetNavChain(0));
			Assert.Throws<ArgumentOutOfRangeException>(() => BXIBlockSection.GetTree(0, 1, false, null));
		}

		// The catalog import types linked-element and -section properties by these ids; the
		// values go to the int value column, so a posted id must be stored as an int.
		[Fact]
		public void LinkTypesAreFoundByTheImportsIdsAndStoreInts()
		{
			foreach (string id in new[] { "Nordenex.IBlock.ElementId", "Nordenex.IBlock.SectionId" })
			{
				BXCustomType type = BXCustomTypeManager.GetCustomType(id);
				Assert.Equal(System.Data.SqlDbType.Int, type.DbType);

				BXCustomTypePublicEdit editor = type.CreatePublicEditor();
				editor.Init(new BXCustomField("tests", "F", id));
				BXCustomPropertyCollection storage = new BXCustomPropertyCollection();
				HttpContext.Current = new HttpContext(new SecurityTests.PostRequest("application/x-www-form-urlencoded", "f=12"));
				editor.DoSave("f", storage, null);
				Assert.Equal(12, storage["F"].Value);
			}
		}

		[Fact]
		public void ChangesOfSectionsMarkTheirBlockAndAllBlocks()
		{
			BXIBlock block = new BXIBlock(2, "News");
			block.Id = 5;
			BXIBlockSection section = new BXIBlockSection();
			section.IBlockId = 5;

			BXTagCachingScope blockScope = BXTagCachingScope.Open("nx-test-block-" + Guid.NewGuid());
			BXTagCachingScope sectionScope = BXTagCachingScope.Open("nx-test-section-" + Guid.NewGuid());
			try
			{
				block.PrepareForTagCaching(blockScope);
				section.PrepareForTagCaching(sectionScope);
				Assert.Equal(new[] { "iblock:5" }, blockScope.Tags);
				Assert.Equal(new[] { "iblock:all", "iblock:5" }, sectionScope.Tags);
			}
			finally
			{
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
			copy.XmlCaptionsInfo = block.CaptionsInfo.Save();
			Assert.Equal("Edit &lt;topic&gt;", copy.CaptionsInfo.ChangeSection);
			Assert.Equal("New topic", copy.CaptionsInfo.AddSection);

			BXIBlockCaptionsInfo broken = new BXIBlockCaptionsInfo(block.TextEncoder);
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

			Assert.True(BXIBlockComparisonHelper.IsAdded(7, 3, session));
			Assert.False(BXIBlockComparisonHelper.IsAdded(8, 3, session));
			Assert.False(BXIBlockComparisonHelper.IsAdded(7, 4, session));
			Assert.Same(block, BXIBlockComparisonHelper.GetCurrentIBlockSettings(3, session));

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
			BXIBlockComparisonSettings settings = new BXIBlockComparisonSettings();
			Assert.Null(settings.FindIBlockData(3));
			BXIBlockComparisonBlockSettings block = new BXIBlockComparisonBlockSettings(3);
			block.IdList.Add(7);
			settings.IBlockDataList.Add(block);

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
			Assert.Throws<ArgumentNullException>(() => synchronizer.Execute(null, new BXParamsBag<object>()));
		}

		[Fact]
		public void IndexerRunsOnlyWhenAskedAndNotFinished()
		{
			BXCommand other = new BXCommand("Nordenex.Search.RunIndexers");
			other.Parameters["indexers"] = new string[] { "forum" };
			BXIBlockIndexController.RunIndexers(other);
			Assert.Empty(other.CommandResultDictionary);

			BXParamsBag<object> state = new BXParamsBag<object>();
			BXParamsBag<object> own = new BXParamsBag<object>();
			own["finished"] = true;
			state["nordenex_iblock"] = own;
			BXCommand finished = new BXCommand("Nordenex.Search.RunIndexers");
			finished.Parameters["state"] = state;
			BXIBlockIndexController.RunIndexers(finished);
			Assert.Empty(finished.CommandResultDictionary);
			Assert.False(own.ContainsKey("started"));

			BXParamsBag<object> status = new BXParamsBag<object>();
			BXParamsBag<object> unknown = new BXParamsBag<object>();
			unknown["state"] = 42;
			status["nordenex_iblock"] = unknown;
			BXCommand describe = new BXCommand("Nordenex.Search.DescribeIndexers");
			describe.Parameters["status"] = status;
			BXIBlockIndexController.DescribeIndexers(describe);
			Assert.Empty(describe.CommandResultDictionary);
		}

		#endregion

		#region Hermitage toolbar

		[Fact]
		public void ToolbarOffersTheSectionCommandsOfItsBlock()
		{
			BXIBlock block = new BXIBlock(4, "News");
			block.Id = 9;
			block.XmlCaptionsInfo = "<rn><cs>Edit topic</cs><as>New topic</as></rn>";
			BXHermitageToolbarSettings settings = new BXHermitageToolbarSettings();
			settings.Data["IBlock"] = block;
			settings.Data["SectionId"] = 12;
			settings.Data["SectionPostCreateUrl"] = "/news/?a=1";

			BXHermitageToolbar toolbar = BXHermitageToolbarHelper.CreateToolbar(BXHermitageMenuCommand.ModifySection | BXHermitageMenuCommand.CreateSection, settings);

			Assert.Equal(2, toolbar.Items.Count);
			BXHermitagePopupMenuItem edit = toolbar.Items[0];
			Assert.Equal("CATALOGUE_SECTION_EDIT_9_12", edit.Id);
			Assert.Equal("Edit topic", edit.Text);
			Assert.Contains("/nordenex/admin/IBlockSectionEdit.aspx?iblock_id=9&type_id=4&section_id=12&id=12&", edit.ClientClickScript);
			BXHermitagePopupMenuItem create = toolbar.Items[1];
			Assert.Equal("CATALOGUE_SECTION_CREATE_9", create.Id);
			Assert.Equal("New topic", create.Text);
			Assert.Contains("section_id=12&back_url=%2fnews%2f%3fa%3d1&", create.ClientClickScript);
		}

		[Fact]
		public void ToolbarNeedsSettingsAndShowsOnlyAskedCommands()
		{
			Assert.Throws<ArgumentNullException>(() => BXHermitageToolbarHelper.CreateToolbar(BXHermitageMenuCommand.ModifyElement, null));

			BXHermitageToolbarSettings settings = new BXHermitageToolbarSettings();
			settings.Data["IBlockId"] = "0";
			settings.Data["IBlockTypeId"] = "news";
			settings.Data["ElementId"] = 31;
			settings.Data["ChangeElement"] = "Edit";
			Assert.Empty(BXHermitageToolbarHelper.CreateToolbar(BXHermitageMenuCommand.Undefined, settings).Items);

			// Id 0 names no block, so nothing is looked up and the caller's caption is used.
			BXHermitageToolbar toolbar = BXHermitageToolbarHelper.CreateToolbar(BXHermitageMenuCommand.ModifyElement, settings);
			Assert.Single(toolbar.Items);
			Assert.Equal("Edit", toolbar.Items[0].Text);
			Assert.Contains("IBlockElementEdit.aspx?id=31&iblock_id=0&type_id=news&section_id=0&", toolbar.Items[0].ClientClickScript);
		}

		#endregion

		#region Module, installer, settings

		[Fact]
		public void ModuleAnswersItsOptionsEvent()
		{
			BXIBlockModule module = new BXIBlockModule();
			BXCommand options = new BXCommand("Nordenex.Main.OnGlobalOptionsEdit");
			module.ReceiveMessage(options);
			Assert.Equal("~\\nordenex\\modules\\iblock\\Options.ascx", Assert.Single(options.CommandResultDictionary).Value.Result);
		}

		[Fact]
		public void SubMenuAndUserEventsAreCheckedBeforeAnyQuery()
		{
			BXIBlockModule module = new BXIBlockModule();

			BXCommand foreign = new BXCommand("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminSubMenu");
			foreign.Parameters["moduleId"] = "forum";
			foreign.Parameters["itemId"] = "menu_iblock_5_2";
			module.ReceiveMessage(foreign);
			Assert.Empty(foreign.CommandResultDictionary);

			BXCommand noItem = new BXCommand("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminSubMenu");
			noItem.Parameters["moduleId"] = "iblock";
			module.ReceiveMessage(noItem);
			Assert.Equal(BXCommandResultType.Error, Assert.Single(noItem.CommandResultDictionary).Value.CommandResult);

			BXCommand badItem = new BXCommand("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminSubMenu");
			badItem.Parameters["moduleId"] = "iblock";
			badItem.Parameters["itemId"] = "menu_iblock_5";
			module.ReceiveMessage(badItem);
			Assert.Equal("Item ID format is unrecognized!", Assert.Single(badItem.CommandResultDictionary).Key);

			BXCommand noUser = new BXCommand("Nordenex.Security.OnDeleteUser");
			module.ReceiveMessage(noUser);
			BXCommandResult result = Assert.Single(noUser.CommandResultDictionary).Value;
			Assert.Equal(BXCommandResultType.Error, result.CommandResult);
			Assert.Equal("Empty user Id", result.Result);

			Assert.Throws<ArgumentNullException>(() => BXIBlockModule.GetMessage(""));
		}

		#endregion
	}
}
