/*
 * Runs info block and search scenarios against a real database in one installed site that the
 * class shares. Each fact calls a static job of IBlockSearchJobs through site.Host.Run, which runs
 * it in the site's application domain, and compares the returned strings with the expected lines.
 * The jobs build their data with Block, drive the modules' own API, and turn the outcome into
 * short text lines, partly by reading the search tables with plain SQL in Index and PageIndex.
 * Since the site lives for the whole class, each job makes its own blocks, and lookups by element
 * name alone rely on those names being unique across jobs. The uninstall fact drops the search
 * module, and its finally block puts the module back for the facts after it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Web.SessionState;
using Nordenex.DataLayer;
using Nordenex.IBlock;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Search;
using Nordenex.Security;
using Nordenex.Services;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// Info blocks and search on the SQL Server stand-in, in a site as main's installer leaves it
	/// (InstalledSite) with iblock's and search's install scripts, and the jobs run through the parts'
	/// own API.
	/// </summary>
	public class IBlockSearchDatabaseTests : IClassFixture<IBlockSearchDatabaseTests.Site>
	{
		/// <summary>
		/// Passes the info block and search module types to the InstalledSite base, so the site has
		/// both modules; xUnit builds one instance and hands it to every fact of the class.
		/// </summary>
		public sealed class Site : InstalledSite
		{
			public Site() : base(typeof(BXIBlockModule), typeof(BXSearchModule))
			{
			}
		}

		private readonly Site site;

		public IBlockSearchDatabaseTests(Site site)
		{
			this.site = site;
		}

		[Fact]
		public void BlocksSectionsAndElementsAreStoredListedAndCounted()
		{
			// Traced from Blocks: Sport and Music give 2 sections; Alpha and Beta are in Sport,
			// and the page of size one after one skipped row is Beta. Gamma is renamed and moved
			// into Sport, so it has 1 link and Sport holds 3 elements. Views 2 + 1 give 3.
			// Deleting Gamma2 and Beta leaves only Alpha.
			Assert.Equal(new[]
			{
				"sections 2",
				"page Beta|news|Sport|1",
				"total 2",
				"renamed Gamma2",
				"links 1 3",
				"views 3",
				"left 1"
			}, site.Host.Run(IBlockSearchJobs.Blocks));
		}

		[Fact]
		public void SectionsFormATreeThatTheBlocksDeletionTakesAway()
		{
			// The margins are nested-set numbers: Sport spans 1-2, and Music spans 3-8 around its
			// children. Blues (sort -15) comes before Jazz (sort -12). Deleting Music takes Song
			// and Take Five with it, so 0 elements remain. The block's deletion then leaves no
			// sections, elements or orphaned links, and GetById returns null.
			Assert.Equal(new[]
			{
				"tree Sport 1 1-2;Music 1 3-8;Blues 2 4-5;Jazz 2 6-7",
				"chain Music/Jazz",
				"section deleted 0",
				"deleted 0 0 0 True",
			}, site.Host.Run(IBlockSearchJobs.Tree));
		}

		[Fact]
		public void TheMixedListOfASectionHoldsItsSectionsThenItsElements()
		{
			// Sport holds the subsection Tennis and the element Ball, and the section comes first;
			// Drum sits in Music and is not counted, so the count is 2.
			Assert.Equal(new[] { "mixed Tennis,Ball 2" }, site.Host.Run(IBlockSearchJobs.Mixed));
		}

		[Fact]
		public void TheSynchronizerAgentIndexesTheBlocksElementsWithTheirTags()
		{
			// Nothing is indexed while IndexContent is off. The build agent indexes both elements
			// with lower-cased, sorted tags. A rename and a deletion show at once, and switching
			// indexing off removes every row of the block's group.
			Assert.Equal(new[]
			{
				"unindexed 0",
				"built Apple|apple,fruit;Pear|pear",
				"changed Apple pie",
				"deleted Apple pie",
				"removed "
			}, site.Host.Run(IBlockSearchJobs.Indexing));
		}

		[Fact]
		public void SearchFindsIndexedElementsByRussianAndEnglishWordsRankedAndPaged()
		{
			// Milk ranks above Bread, so the second row of one-row paging is Bread, and Bread has
			// no tags. Cheese finds nothing. Of the three tags checked, only the rejected one is
			// reported, in the caller's spelling.
			Assert.Equal(new[]
			{
				"ru Молоко|молоко",
				"en Milk|dairy,milk;Bread|",
				"page Bread|",
				"count 2",
				"none 0",
				"cached 2",
				"tags Spam",
			}, site.Host.Run(IBlockSearchJobs.Search));
		}

		[Fact]
		public void SearchOperatorsStopWordsRightsAndTagNamesFollowTheirRules()
		{
			// The expected lines cover each rule in turn: NOT drops Grape, | matches either
			// element, the quoted phrase matches only Grape, a text of stop words finds nothing,
			// and a guest finds nothing once rights are checked. The two spellings of a tag map to
			// one row.
			Assert.Equal(new[]
			{
				"not Plum",
				"or Grape;Plum",
				"phrase Grape",
				"stop words 0",
				"guest 0",
				"same tag True",
			}, site.Host.Run(IBlockSearchJobs.SearchRules));
		}

		[Fact]
		public void ComparedElementsShowTheirLinkedElementAndSection()
		{
			// Phone A links to Case and sits in Sport. Phone B links to Phone A and sits in Music.
			// Case is not in the comparison.
			Assert.Equal(new[]
			{
				"added True,True,False",
				"Phone A|Case|Sport",
				"Phone B|Phone A|Music",
			}, site.Host.Run(IBlockSearchJobs.Comparison));
		}

		[Fact]
		public void ThePageIndexerIndexesTheSitesPagesForSearch()
		{
			// Only the .aspx page is indexed, with its meta keywords as tags. The full reindex
			// keeps the page and adds the block's element, and after the page's file is deleted an
			// update-only run leaves no page rows.
			Assert.Equal(new[]
			{
				"indexed ~/about/index.aspx|About us",
				"found About us|astronomy,company",
				"reindexed ~/about/index.aspx|About us Nebula",
				"update-only 0",
			}, site.Host.Run(IBlockSearchJobs.Pages));
		}

		[Fact]
		public void UninstallingSearchRemovesItsContentAndStateFiles()
		{
			string[] seen;
			try
			{
				seen = site.Host.Run(IBlockSearchJobs.Uninstall);
			}
			finally
			{
				// The other jobs of the class search again.
				site.Host.ExecuteModuleSql(typeof(BXSearchModule), "install*.sql");
				// The install scripts restore the tables, but the module must also be registered
				// as installed again. Run takes a function, hence the dummy return value.
				site.Host.Run(() => { BXModuleManager.RegisterModuleInstallation("search"); return 0; });
			}
			// 208 is SQL Server's invalid object name error, so the search content table is gone.
			// Both state files are deleted, the module reports itself uninstalled, and the indexed
			// element can still be deleted.
			Assert.Equal(new[] { "before True True", "after 208 False False", "installed False", "iblock 0" }, seen);
		}
	}

	/// <summary>The jobs, run in the site's application domain.</summary>
	public static class IBlockSearchJobs
	{
		/// <summary>
		/// Every block is bound to this site id and every query searches it, so all jobs see one
		/// another's indexed content.
		/// </summary>
		public const string SiteId = "s1";

		/// <summary>A type, a block on the site with the sections Sport and Music, and elements given as "name|section index|text|tags".</summary>
		internal static BXIBlock Block(string name, bool index, params string[] elements)
		{
			// The type takes the block's name, so each call makes a new type as well as a new
			// block.
			BXIBlockType type = new BXIBlockType(name, true, 100);
			type.Save();
			BXIBlock block = new BXIBlock(type.Id, name);
			// Set before the first Save, so when index is true each element saved below goes into
			// the search index at once; Indexing passes false so it can switch indexing on later.
			block.IndexContent = index;
			block.SetSiteIds(new[] { SiteId });
			block.Save();
			// The section index in an element string refers to this array: 0 is Sport and 1 is
			// Music.
			BXIBlockSection[] sections = { new BXIBlockSection(block.Id, 0, "Sport"), new BXIBlockSection(block.Id, 0, "Music") };
			foreach (BXIBlockSection section in sections)
				section.Save();
			foreach (string element in elements)
			{
				// Example: "Apple|0|Red apples|apple, fruit" gives Apple in Sport with that detail
				// text and the tag string "apple, fruit". The text and tags are optional, but the
				// section index must be a number of 0 or 1, or int.Parse or the array access
				// throws.
				string[] parts = element.Split('|');
				BXIBlockElement item = new BXIBlockElement(block.Id, parts[0]);
				item.Sections.Add(sections[int.Parse(parts[1])].Id);
				if (parts.Length > 2)
					item.DetailText = parts[2];
				if (parts.Length > 3)
					item.Tags = parts[3];
				item.Save();
			}
			return block;
		}

		/// <summary>Sections below Music, sorted below zero, one with an element; the block's tree and a section's chain; Music deleted, then the block.</summary>
		public static string[] Tree()
		{
			List<string> r = new List<string>();
			// The block itself is not indexed. Its only element, Song, sits in Music, so deleting
			// Music should leave the block empty.
			BXIBlock block = Block("music", false, "Song|1");
			BXIBlockSection music = BXIBlockSection.GetList(new BXFilter(
				new BXFilterItem(BXIBlockSection.Fields.IBlock.ID, BXSqlFilterOperators.Equal, block.Id),
				new BXFilterItem(BXIBlockSection.Fields.Name, BXSqlFilterOperators.Equal, "Music")), null)[0];
			BXIBlockSection jazz = new BXIBlockSection(block.Id, music.Id, "Jazz");
			// Both sorts are below zero, and Blues's is lower, so the tree lists Blues before Jazz
			// under Music.
			jazz.Sort = -12;
			jazz.Save();
			BXIBlockSection blues = new BXIBlockSection(block.Id, music.Id, "Blues");
			blues.Sort = -15;
			blues.Save();
			BXIBlockElement take5 = new BXIBlockElement(block.Id, "Take Five");
			take5.Sections.Add(jazz.Id);
			take5.Save();
			List<string> tree = new List<string>();
			foreach (BXIBlockSection section in block.GetTree(0))
				tree.Add(section.Name + " " + section.DepthLevel + " " + section.LeftMargin + "-" + section.RightMargin);
			r.Add("tree " + string.Join(";", tree));
			List<string> chain = new List<string>();
			foreach (BXIBlockSection section in BXIBlockSection.GetNavChain(jazz.Id))
				chain.Add(section.Name);
			r.Add("chain " + string.Join("/", chain));
			// Deleting Music must also take its subsections and the elements in them. The count
			// below is taken over the whole block, and it shows 0.
			music.Delete();
			r.Add("section deleted " + BXIBlockElement.Count(new BXFilter(new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, block.Id))));

			BXIBlock.GetById(block.Id).Delete();
			// Plain SQL checks what the API cannot show after the block is gone: its sections, its
			// elements, and links of any block that point at an element no longer there.
			using (BXSqlCommand c = new BXSqlCommand("SELECT (SELECT COUNT(*) FROM b_IBlockSection WHERE IBlockId = @id), " +
				"(SELECT COUNT(*) FROM b_IBlockElement WHERE IBlockID = @id), (SELECT COUNT(*) FROM b_IBlockElementInSection WHERE ElementId NOT IN (SELECT ID FROM b_IBlockElement))"))
			{
				c.AddParameter("@id", System.Data.SqlDbType.Int, block.Id);
				using (BXSqlDataReader reader = c.ExecuteReader())
				{
					reader.Read();
					r.Add("deleted " + reader.GetInt32(0) + " " + reader.GetInt32(1) + " " + reader.GetInt32(2) + " " + (BXIBlock.GetById(block.Id) == null));
				}
			}
			return r.ToArray();
		}

		/// <summary>Runs the block synchronizer's queued agents as the scheduler does, until none is left.</summary>
		internal static void RunAgents()
		{
			// Bounded at ten passes, so an agent that never leaves the list cannot hang the job.
			// Each pass reloads the synchronizer's agents, and the loop stops as soon as none is
			// found.
			for (int pass = 0; pass < 10; pass++)
			{
				BXSchedulerAgentCollection agents = BXSchedulerAgent.GetList(
					new BXFilter(new BXFilterItem(BXSchedulerAgent.Fields.ClassName, BXSqlFilterOperators.Equal, typeof(BXIBlock.IndexSynchronizer).FullName)), null);
				if (agents.Count == 0)
					return;
				// An agent whose Execute returns true is saved back before the next pass reloads
				// the list.
				foreach (BXSchedulerAgent agent in agents)
					if (agent.Execute())
						agent.Save();
			}
		}

		/// <summary>The indexed items of a module and group: "title|tag,tag;..." ordered by title.</summary>
		internal static string Index(string moduleId, string itemGroup)
		{
			List<string> items = new List<string>();
			// FOR XML PATH('') joins the item's lower-cased tag names in order, each followed by a
			// comma, into one string. The subquery yields NULL when the item has no tags, and then
			// only the title is written. Example: Apple tagged "apple, fruit" gives
			// "Apple|apple,fruit".
			using (BXSqlCommand c = new BXSqlCommand(
				"SELECT c.title, (SELECT t.nameLower + ',' FROM b_Search_ContentTags ct INNER JOIN b_Search_Tags t ON t.id = ct.tagId WHERE ct.contentId = c.id ORDER BY t.nameLower FOR XML PATH('')) " +
				"FROM b_Search_Content c WHERE c.moduleId = @m AND c.itemGroup = @g ORDER BY c.title"))
			{
				c.AddParameter("@m", System.Data.SqlDbType.VarChar, moduleId);
				c.AddParameter("@g", System.Data.SqlDbType.NVarChar, itemGroup);
				using (BXSqlDataReader r = c.ExecuteReader())
					while (r.Read())
						items.Add(r.GetString(0) + (r.IsDBNull(1) ? "" : "|" + r.GetString(1).TrimEnd(',')));
			}
			return string.Join(";", items);
		}

		public static string[] Indexing()
		{
			List<string> r = new List<string>();
			BXIBlock block = Block("catalog", false, "Apple|0|Red apples|apple, fruit", "Pear|1|Green pears|pear");
			// The block's content rows are grouped under its id as a string.
			string group = block.Id.ToString();
			// An empty index gives an empty string, so its Length of 0 stands for no rows.
			r.Add("unindexed " + Index("iblock", group).Length);
			block.IndexContent = true;
			block.Save();
			// The agents queued by switching indexing on run first. The explicit build agent below
			// then indexes the existing elements.
			RunAgents();
			BXSchedulerAgent build = new BXSchedulerAgent();
			build.SetClassNameAndAssembly(typeof(BXIBlock.IndexSynchronizer));
			// The "G" format gives the enum member's name, which is how the parameter is stored.
			build.Parameters.Add("Action", BXIBlock.IndexSynchronizerAction.Build.ToString("G"));
			build.Parameters.Add("IBlockId", block.Id);
			build.StartTime = DateTime.Now;
			build.Save();
			RunAgents();
			r.Add("built " + Index("iblock", group));

			BXIBlockElement apple = BXIBlockElement.GetList(new BXFilter(new BXFilterItem(BXIBlockElement.Fields.Name, BXSqlFilterOperators.Equal, "Apple")), null)[0];
			apple.Name = "Apple pie";
			apple.Save();
			// The first item's title shows that saving a renamed element updates its row without
			// running any agent.
			r.Add("changed " + Index("iblock", group).Split('|')[0]);
			BXIBlockElement.GetList(new BXFilter(new BXFilterItem(BXIBlockElement.Fields.Name, BXSqlFilterOperators.Equal, "Pear")), null)[0].Delete();
			r.Add("deleted " + Index("iblock", group).Split('|')[0]);

			block.IndexContent = false;
			block.Save();
			RunAgents();
			r.Add("removed " + Index("iblock", group));
			return r.ToArray();
		}

		/// <summary>"title|tag,tag" of each result, joined with ";".</summary>
		internal static string Found(BXSearchResultCollection results)
		{
			List<string> found = new List<string>();
			foreach (BXSearchResult result in results)
				found.Add(result.Title + "|" + string.Join(",", result.Tags ?? new List<string>()));
			return string.Join(";", found);
		}

		internal static BXSearchQuery Query(string language, string text, BXPagingOptions paging)
		{
			BXSearchQuery query = new BXSearchQuery();
			query.Language = language;
			query.Text = text;
			query.SiteId = SiteId;
			// Rights are not checked by default, so results do not depend on the current user;
			// SelectTags All fills result.Tags for Found.
			query.CheckPermissions = false;
			query.SelectTags = BXSearchQuerySelectTagsMode.All;
			query.PagingOptions = paging;
			return query;
		}

		public static string[] Search()
		{
			List<string> r = new List<string>();
			// Simplified ranking makes the order by how often the word occurs predictable: Milk,
			// with three mentions, comes before Bread.
			BXSearchModule.Options.UseSimplifiedRanking = true;
			Block("goods", true, "Молоко|0|Свежее молоко|молоко", "Milk|1|Fresh milk, milk and more milk|milk, dairy", "Bread|1|Bread with milk");
			r.Add("ru " + Found(Query("ru", "молоко", null).Execute()));
			r.Add("en " + Found(Query("en", "milk", null).Execute()));
			// One row after one skipped, as in Blocks, gives the second ranked result.
			r.Add("page " + Found(Query("en", "milk", new BXPagingOptions(1, 1)).Execute()));
			r.Add("count " + Query("en", "milk", null).ExecuteCount());
			r.Add("none " + Query("en", "cheese", null).Execute().Count);
			using (BXSqlCommand c = new BXSqlCommand("SELECT COUNT(*) FROM b_Search_StemFrequencyCache WHERE languageId = 'en'"))
				r.Add("cached " + c.ExecuteScalar());

			BXContentTag spam = new BXContentTag();
			spam.Name = "spam";
			spam.Status = BXContentTagStatus.Rejected;
			spam.Create();
			BXContentTag fine = new BXContentTag();
			fine.Name = "fine";
			fine.Create();
			BXCommand check = new BXCommand("Nordenex.Search.GetInvalidTags");
			// Only the rejected tag is listed, and it is matched whatever its case. "fine" is
			// accepted, and "new", which has no row, is not reported.
			check.Parameters["tags"] = new[] { "Spam", "fine", "new" };
			check.Send();
			// Each module that handled the command adds a result, and only results holding a list
			// of strings produce a line.
			foreach (BXCommandResult result in check.CommandResultDictionary.Values)
				if (result.Result is List<string>)
					r.Add("tags " + string.Join(",", (List<string>)result.Result));
			return r.ToArray();
		}

		/// <summary>Operators, a phrase, a text of stop words only, a guest's rights and a tag's normalized name.</summary>
		public static string[] SearchRules()
		{
			List<string> r = new List<string>();
			Block("fruit", true, "Grape|0|Sweet grape juice", "Plum|1|Sweet plum jam");
			BXSearchQuery query = Query("en", "sweet NOT grape", null);
			// Narrows the query to content whose Param1 equals the fruit block's type id, so only
			// Grape and Plum can match.
			query.Filter = new BXSearchContentFilterItem(BXSearchField.Param1, BXSqlFilterOperators.Equal, BXIBlock.GetList(
				new BXFilter(new BXFilterItem(BXIBlock.Fields.Name, BXSqlFilterOperators.Equal, "fruit")), null)[0].TypeId.ToString());
			r.Add("not " + string.Join(";", Titles(query.Execute())));
			query.Text = "juice | jam";
			r.Add("or " + string.Join(";", Titles(query.Execute())));
			query.Text = "juice \"grape juice\"";
			r.Add("phrase " + string.Join(";", Titles(query.Execute())));
			// The text holds stop words only, so there is nothing to search for and the count is
			// 0.
			query.Text = "and the of";
			r.Add("stop words " + query.Execute().Count);
			query.Text = "sweet";
			query.CheckPermissions = true;
			// An identity with id 0 is a guest with no read right on the block, so the check
			// removes every hit.
			HttpContext.Current.User = new BXPrincipal(new BXIdentity(0, null, null));
			r.Add("guest " + query.Execute().Count);

			BXContentTag first = new BXContentTag();
			first.Name = "Red  Fruit";
			first.Create();
			BXContentTag again = new BXContentTag();
			again.Name = " red fruit ";
			again.Create();
			// Double and outer spaces and case are normalized, so the second Create finds the
			// first tag's row, and both get a positive id.
			r.Add("same tag " + (first.Id == again.Id && first.Id > 0));
			return r.ToArray();
		}

		private static List<string> Titles(BXSearchResultCollection results)
		{
			List<string> titles = new List<string>();
			foreach (BXSearchResult result in results)
				titles.Add(result.Title);
			// Sorted by ordinal order, so the lines do not depend on the ranking.
			titles.Sort(StringComparer.Ordinal);
			return titles;
		}

		/// <summary>
		/// Two phones put into the comparison kept in the session, compared by their custom fields:
		/// a link to another element and to a section.
		/// </summary>
		public static string[] Comparison()
		{
			List<string> r = new List<string>();
			BXIBlock block = Block("phones", false, "Phone A|0", "Phone B|1", "Case|0");
			// Ordered by id, so items is Phone A, Phone B, Case, as Block saved them.
			BXIBlockElementCollection items = BXIBlockElement.GetList(
				new BXFilter(new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, block.Id)),
				new BXOrderBy(new BXOrderByPair(BXIBlockElement.Fields.ID, BXOrderByDirection.Asc)));
			BXIBlockElement.CreateCustomFieldIfNeed(block.Id, "Accessory", "Nordenex.IBlock.ElementId");
			BXIBlockElement.CreateCustomFieldIfNeed(block.Id, "Shelf", "Nordenex.IBlock.SectionId");
			// The phones are loaded again after both custom fields exist.
			BXIBlockElement[] phones = { BXIBlockElement.GetById(items[0].Id), BXIBlockElement.GetById(items[1].Id) };
			for (int i = 0; i < 2; i++)
			{
				// Phone A links to items[2], Case, and Phone B to items[0], Phone A. Each phone's
				// shelf is its first section.
				phones[i].CustomPublicValues.Set("Accessory", items[i == 0 ? 2 : 0].Id);
				phones[i].CustomPublicValues.Set("Shelf", phones[i].Sections[0].SectionId);
			}
			foreach (BXIBlockElement phone in phones)
				phone.Save();

			// The comparison helper reads its settings from the session, so one is attached to the
			// current context first.
			SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, DatabaseSiteHost.Session("s"));
			BXIBlockComparisonSettings settings = new BXIBlockComparisonSettings();
			BXIBlockComparisonBlockSettings compared = new BXIBlockComparisonBlockSettings(block.Id);
			compared.IdList.Add(items[0].Id);
			compared.IdList.Add(items[1].Id);
			settings.IBlockDataList.Add(compared);
			HttpContext.Current.Session[BXIBlockComparisonHelper.SettingsKey] = settings;
			// Gives True, True, False: the two phones are in the list for this block, and Case is
			// not.
			r.Add("added " + string.Join(",", Array.ConvertAll(new[] { items[0], items[1], items[2] },
				e => BXIBlockComparisonHelper.IsAdded(e.Id, block.Id, HttpContext.Current.Session).ToString())));

			List<int> ids = new List<int>(BXIBlockComparisonHelper.GetCurrentIBlockSettings(block.Id, HttpContext.Current.Session).IdList);
			foreach (BXIBlockElement e in BXIBlockElement.GetList(
				new BXFilter(new BXFilterItem(BXIBlockElement.Fields.ID, BXSqlFilterOperators.In, ids.ToArray())),
				new BXOrderBy(new BXOrderByPair(BXIBlockElement.Fields.ID, BXOrderByDirection.Asc))))
				r.Add(e.Name + "|" + e.CustomPublicValues.GetHtml("Accessory") + "|" + e.CustomPublicValues.GetHtml("Shelf"));
			// Detaches the session again by removing the Items entry where
			// AddHttpSessionStateToContext keeps it, so later jobs run without a session.
			HttpContext.Current.Items.Remove("AspSession");
			return r.ToArray();
		}

		/// <summary>A page and a text file in a folder of the site, run through the page indexer as the search admin runs it, then the full reindex; then the page deleted and an update-only run.</summary>
		public static string[] Pages()
		{
			List<string> r = new List<string>();
			// With this keyword set for the site, the page's meta keywords become the tags of its
			// indexed row.
			BXSearchModule.Options.PageTagsKeyword[SiteId] = "keywords";
			Directory.CreateDirectory(BXPath.MapPath("~/about"));
			File.WriteAllText(BXPath.MapPath("~/about/index.aspx"), "<%@ Page Language=\"C#\" Title=\"About us\" %>\n" +
				"<html><head><meta name=\"keywords\" content=\"company, astronomy\" /></head><body><p>We make telescopes.</p></body></html>");
			File.WriteAllText(BXPath.MapPath("~/about/notes.txt"), "telescopes");
			BXCommand run = new BXCommand("Nordenex.Search.RunIndexers");
			run.Parameters["indexers"] = new[] { "nordenex_staticfiles" };
			BXParamsBag<object> state = new BXParamsBag<object>();
			run.Parameters["state"] = state;
			run.Parameters["shouldClear"] = true;
			// shouldClear clears the indexer's earlier content before this run.
			run.Send();
			r.Add("indexed " + PageIndex());
			// "telescope" finds the page whose text says "telescopes", with the keywords as tags
			// sorted by name.
			r.Add("found " + Found(Query("en", "telescope", null).Execute()));

			// The full reindex, on the indexer's own thread: the pages and the blocks.
			BXIBlock block = Block("stars", true, "Nebula|0");
			BXSearchContentIndexer2.Launch(new BXSearchIndexingOptions());
			// Launch runs on another thread, so the job polls for up to 300 × 100 ms, 30 seconds,
			// before it reads the index.
			for (int i = 0; i < 300 && BXSearchContentIndexer2.IsRunning; i++)
				System.Threading.Thread.Sleep(100);
			r.Add("reindexed " + PageIndex() + " " + Index("iblock", block.Id.ToString()));
			File.Delete(BXPath.MapPath("~/about/index.aspx"));
			run = new BXCommand("Nordenex.Search.RunIndexers");
			run.Parameters["indexers"] = new[] { "nordenex_staticfiles" };
			run.Parameters["state"] = new BXParamsBag<object>();
			run.Parameters["updateOnly"] = true;
			run.Parameters["updateSessionId"] = 7;
			// An update-only run removes the deleted page's row, so no 'main' rows remain.
			run.Send();
			using (BXSqlCommand c = new BXSqlCommand("SELECT COUNT(*) FROM b_Search_Content WHERE moduleId = 'main'"))
				r.Add("update-only " + c.ExecuteScalar());
			return r.ToArray();
		}

		private static string PageIndex()
		{
			List<string> items = new List<string>();
			// Rows of the main module are the indexed pages, keyed by their virtual path.
			using (BXSqlCommand c = new BXSqlCommand("SELECT itemId, title FROM b_Search_Content WHERE moduleId = 'main' ORDER BY itemId"))
			using (BXSqlDataReader reader = c.ExecuteReader())
				while (reader.Read())
					items.Add(reader.GetString(0) + "|" + reader.GetString(1));
			return string.Join(";", items);
		}

		/// <summary>Content and state files of the search module, then its uninstall through the module manager.</summary>
		public static string[] Uninstall()
		{
			List<string> r = new List<string>();
			// Indexing is on, so this element puts at least one row into b_Search_Content before
			// the uninstall.
			BXIBlock block = Block("news", true, "Comet|0|A bright comet");
			string state = BXPath.MapPath("~/nordenex/modules/search/state.temp");
			File.WriteAllText(state, "");
			File.WriteAllText(BXPath.MapPath("~/nordenex/modules/search/state2.temp"), "");
			using (BXSqlCommand c = new BXSqlCommand("SELECT COUNT(*) FROM b_Search_Content"))
				r.Add("before " + ((int)c.ExecuteScalar() > 0) + " " + File.Exists(state));

			BXModuleInstaller installer = new BXSearchModule().GetInstaller();
			// Files and Database remove both the module's tables and its files under
			// nordenex/modules/search.
			BXModuleManager.Uninstall(installer, BXModuleInstallOptions.Files | BXModuleInstallOptions.Database);
			// If the table survives, the line reads "after table kept" and the fact fails; a
			// dropped table throws a SqlException whose number is recorded.
			try
			{
				using (BXSqlCommand c = new BXSqlCommand("SELECT COUNT(*) FROM b_Search_Content"))
					c.ExecuteScalar();
				r.Add("after table kept");
			}
			catch (SqlException ex)
			{
				r.Add("after " + ex.Number + " " + File.Exists(state) + " " + File.Exists(BXPath.MapPath("~/nordenex/modules/search/state2.temp")));
			}
			// The module no longer answers: an indexed block's element is deleted without it.
			r.Add("installed " + BXModuleManager.IsModuleInstalled("search"));
			// Deleting an element of an indexed block must still work once the search module is
			// gone.
			BXIBlockElement.GetList(new BXFilter(new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, block.Id)), null)[0].Delete();
			using (BXSqlCommand c = new BXSqlCommand("SELECT COUNT(*) FROM b_IBlockElement WHERE IBlockID = @id"))
			{
				c.AddParameter("@id", System.Data.SqlDbType.Int, block.Id);
				r.Add("iblock " + c.ExecuteScalar());
			}
			return r.ToArray();
		}

		/// <summary>Sport's content, without paging: its subsection Tennis, then its element Ball; and its count.</summary>
		public static string[] Mixed()
		{
			BXIBlock block = Block("mixed", false, "Ball|0", "Drum|1");
			BXIBlockSection sport = BXIBlockSection.GetList(new BXFilter(
				new BXFilterItem(BXIBlockSection.Fields.IBlock.ID, BXSqlFilterOperators.Equal, block.Id),
				new BXFilterItem(BXIBlockSection.Fields.Name, BXSqlFilterOperators.Equal, "Sport")), null)[0];
			new BXIBlockSection(block.Id, sport.Id, "Tennis").Save();
			// Selects the content of Sport alone: its subsections and its elements.
			BXFormFilter filter = new BXFormFilter(new BXFormFilterItem("IBlockId", block.Id, BXSqlFilterOperators.Equal),
				new BXFormFilterItem("SectionId", sport.Id, BXSqlFilterOperators.Equal));
			List<string> names = new List<string>();
			// Sections come before elements, each sorted by Name, so Tennis precedes Ball. Items
			// are told apart by their runtime type.
			foreach (BXEntity item in BXIBlockSection.GetMixedList(filter, "Name", new BXQueryParams()))
				names.Add(item is BXIBlockSection ? ((BXIBlockSection)item).Name : ((BXIBlockElement)item).Name);
			return new[] { "mixed " + string.Join(",", names) + " " + BXIBlockSection.CountMixed(filter) };
		}

		public static string[] Blocks()
		{
			List<string> r = new List<string>();
			// Alpha and Beta go into Sport and Gamma into Music.
			BXIBlock block = Block("news", false, "Alpha|0", "Beta|0", "Gamma|1");
			r.Add("sections " + block.SectionsCount);

			// Filters by the linked section's name and pages one row after one skipped, so only
			// Beta is returned. Selecting Sections fills e.Sections for the count.
			BXIBlockElementCollection page = BXIBlockElement.GetList(
				new BXFilter(
					new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, block.Id),
					new BXFilterItem(BXIBlockElement.Fields.Sections.Section.Name, BXSqlFilterOperators.Equal, "Sport")),
				new BXOrderBy(new BXOrderByPair(BXIBlockElement.Fields.ID, BXOrderByDirection.Asc)),
				new BXSelect(BXSelectFieldPreparationMode.Normal, BXIBlockElement.Fields.ID, BXIBlockElement.Fields.Name,
					BXIBlockElement.Fields.IBlock.Name, BXIBlockElement.Fields.Sections),
				new BXQueryParams(new BXPagingOptions(1, 1)));
			foreach (BXIBlockElement e in page)
				r.Add("page " + e.Name + "|" + e.IBlock.Name + "|" + e.GetSections()[0].Name + "|" + e.Sections.Count);
			// Counts by Sport's id instead of its name: Alpha and Beta give 2.
			r.Add("total " + BXIBlockElement.Count(new BXFilter(
				new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, block.Id),
				new BXFilterItem(BXIBlockElement.Fields.Sections.Section.ID, BXSqlFilterOperators.Equal, page[0].Sections[0].SectionId))));

			BXIBlockElement gamma = BXIBlockElement.GetList(new BXFilter(new BXFilterItem(BXIBlockElement.Fields.Name, BXSqlFilterOperators.Equal, "Gamma")), null)[0];
			gamma.Name = "Gamma2";
			// Clearing before adding moves Gamma, so it keeps just one section link.
			gamma.Sections.Clear();
			gamma.Sections.Add(page[0].Sections[0].SectionId);
			gamma.Save();
			// Read again from the database, so the name and links shown are the stored ones.
			gamma = BXIBlockElement.GetById(gamma.Id);
			r.Add("renamed " + gamma.Name);
			// No block filter is needed, because Sport's id belongs to this block alone.
			r.Add("links " + gamma.Sections.Count + " " + BXIBlockElement.Count(new BXFilter(
				new BXFilterItem(BXIBlockElement.Fields.Sections.Section.ID, BXSqlFilterOperators.Equal, page[0].Sections[0].SectionId))));
			gamma.IncViewsCount(2);
			gamma.IncViewsCount(1);
			r.Add("views " + BXIBlockElement.GetById(gamma.Id).ViewsCount);

			BXIBlockElement.GetById(gamma.Id).Delete();
			BXIBlockElement.GetById(page[0].Id).Delete();
			r.Add("left " + BXIBlockElement.Count(new BXFilter(new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, block.Id))));
			return r.ToArray();
		}
	}
}
