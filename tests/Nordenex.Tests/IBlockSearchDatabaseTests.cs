using System;
using System.Collections.Generic;
using Nordenex.DataLayer;
using Nordenex.IBlock;
using Nordenex.Modules;
using Nordenex.Search;
using Nordenex.Services;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// Info blocks and search on the SQL Server stand-in: main's, iblock's and search's install
	/// scripts, the modules registered as installed (what the installer's data step writes), a
	/// language and a site, and the jobs run through the parts' own API.
	/// </summary>
	public class IBlockSearchDatabaseTests : IClassFixture<IBlockSearchDatabaseTests.Site>
	{
		public sealed class Site : DatabaseSite
		{
			public Site() : base(typeof(Nordenex.Main.BXMain), typeof(BXIBlockModule), typeof(BXSearchModule))
			{
				Host.Run(IBlockSearchJobs.Prepare);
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
			Assert.Equal(new[]
			{
				"sections 2",
				"page Beta|news|Sport|1",
				"total 2",
				"renamed Gamma2",
				"links 1",
				"views 3",
				"left 1"
			}, site.Host.Run(IBlockSearchJobs.Blocks));
		}

		[Fact]
		public void TheSynchronizerAgentIndexesTheBlocksElementsWithTheirTags()
		{
			Assert.Equal(new[]
			{
				"unindexed 0",
				"built Apple|apple,fruit;Pear|pear",
				"changed Apple pie",
				"deleted Apple pie",
				"removed "
			}, site.Host.Run(IBlockSearchJobs.Indexing));
		}
	}

	/// <summary>The jobs, run in the site's application domain.</summary>
	public static class IBlockSearchJobs
	{
		public const string SiteId = "s1";

		public static bool Prepare()
		{
			BXModuleManager.RegisterModuleInstallation("main");
			BXModuleManager.RegisterModuleInstallation("iblock");
			BXModuleManager.RegisterModuleInstallation("search");
			new BXLanguage("en", 1, true, true, "English", "en-US").Save();
			BXSite site = new BXSite { Id = SiteId, Name = "Site", LanguageId = "en", Directory = "/", Active = true, Default = true };
			site.Save();
			return true;
		}

		/// <summary>A type, a block on the site with two sections, and the given elements (name, section index, text).</summary>
		internal static BXIBlock Block(string name, bool index, params string[] elements)
		{
			BXIBlockType type = new BXIBlockType(name, true, 100);
			type.Save();
			BXIBlock block = new BXIBlock(type.Id, name);
			block.IndexContent = index;
			block.SetSiteIds(new[] { SiteId });
			block.Save();
			BXIBlockSection[] sections = { new BXIBlockSection(block.Id, 0, "Sport"), new BXIBlockSection(block.Id, 0, "Music") };
			foreach (BXIBlockSection section in sections)
				section.Save();
			foreach (string element in elements)
			{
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

		/// <summary>Runs the block synchronizer's queued agents as the scheduler does, until none is left.</summary>
		internal static void RunAgents()
		{
			for (int pass = 0; pass < 10; pass++)
			{
				BXSchedulerAgentCollection agents = BXSchedulerAgent.GetList(
					new BXFilter(new BXFilterItem(BXSchedulerAgent.Fields.ClassName, BXSqlFilterOperators.Equal, typeof(BXIBlock.IndexSynchronizer).FullName)), null);
				if (agents.Count == 0)
					return;
				foreach (BXSchedulerAgent agent in agents)
					if (agent.Execute())
						agent.Save();
			}
		}

		/// <summary>The indexed items of a module and group: "title|tag,tag;..." ordered by item id.</summary>
		internal static string Index(string moduleId, string itemGroup)
		{
			List<string> items = new List<string>();
			using (BXSqlCommand c = new BXSqlCommand(
				"SELECT c.title, (SELECT t.nameLower + ',' FROM b_Search_ContentTags ct INNER JOIN b_Search_Tags t ON t.id = ct.tagId WHERE ct.contentId = c.id ORDER BY t.nameLower FOR XML PATH('')) " +
				"FROM b_Search_Content c WHERE c.moduleId = @m AND c.itemGroup = @g ORDER BY c.itemId"))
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
			string group = block.Id.ToString();
			r.Add("unindexed " + Index("iblock", group).Length);
			block.IndexContent = true;
			block.Save();
			RunAgents();
			BXSchedulerAgent build = new BXSchedulerAgent();
			build.SetClassNameAndAssembly(typeof(BXIBlock.IndexSynchronizer));
			build.Parameters.Add("Action", BXIBlock.IndexSynchronizerAction.Build.ToString("G"));
			build.Parameters.Add("IBlockId", block.Id);
			build.StartTime = DateTime.Now;
			build.Save();
			RunAgents();
			r.Add("built " + Index("iblock", group));

			BXIBlockElement apple = BXIBlockElement.GetList(new BXFilter(new BXFilterItem(BXIBlockElement.Fields.Name, BXSqlFilterOperators.Equal, "Apple")), null)[0];
			apple.Name = "Apple pie";
			apple.Save();
			r.Add("changed " + Index("iblock", group).Split('|')[0]);
			BXIBlockElement.GetList(new BXFilter(new BXFilterItem(BXIBlockElement.Fields.Name, BXSqlFilterOperators.Equal, "Pear")), null)[0].Delete();
			r.Add("deleted " + Index("iblock", group).Split('|')[0]);

			block.IndexContent = false;
			block.Save();
			RunAgents();
			r.Add("removed " + Index("iblock", group));
			return r.ToArray();
		}

		public static string[] Blocks()
		{
			List<string> r = new List<string>();
			BXIBlock block = Block("news", false, "Alpha|0", "Beta|0", "Gamma|1");
			r.Add("sections " + block.SectionsCount);

			BXIBlockElementCollection page = BXIBlockElement.GetList(
				new BXFilter(
					new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, block.Id),
					new BXFilterItem(BXIBlockElement.Fields.Sections.Section.Name, BXSqlFilterOperators.Equal, "Sport")),
				new BXOrderBy(new BXOrderByPair(BXIBlockElement.Fields.ID, BXOrderByDirection.Asc)),
				new BXSelect(BXSelectFieldPreparationMode.Normal, BXIBlockElement.Fields.ID, BXIBlockElement.Fields.Name,
					BXIBlockElement.Fields.IBlock.Name, BXIBlockElement.Fields.Sections),
				new BXQueryParams(new BXPagingOptions(1, 1)));
			BXFilter f1 = new BXFilter(new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, block.Id),
					new BXFilterItem(BXIBlockElement.Fields.Sections.Section.Name, BXSqlFilterOperators.Equal, "Sport"));
			foreach (BXIBlockElement e in page)
				r.Add("page " + e.Name + "|" + e.IBlock.Name + "|" + e.GetSections()[0].Name + "|" + e.Sections.Count);
			r.Add("total " + BXIBlockElement.Count(new BXFilter(
				new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, block.Id),
				new BXFilterItem(BXIBlockElement.Fields.Sections.Section.ID, BXSqlFilterOperators.Equal, page[0].Sections[0].SectionId))));

			BXIBlockElement gamma = BXIBlockElement.GetList(new BXFilter(new BXFilterItem(BXIBlockElement.Fields.Name, BXSqlFilterOperators.Equal, "Gamma")), null)[0];
			gamma.Name = "Gamma2";
			gamma.Sections.Clear();
			gamma.Sections.Add(page[0].Sections[0].SectionId);
			gamma.Save();
			gamma = BXIBlockElement.GetById(gamma.Id);
			r.Add("renamed " + gamma.Name);
			r.Add("links " + gamma.Sections.Count);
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
