/*
 * Tests the search code without executing SQL: content normalisation and stem shares, the
 * static-page indexer driven through a command, and the options that decide what a reindex clears.
 * It also covers parsing search expressions into WHERE clauses, stemming and stop words, building
 * the full result query, and the controller's command handling. Queries are built as text with
 * their values placed in a SqlParameterCollection taken from an unused SqlCommand. The Where
 * helper and the Stem prefix serve the expression tests, and Send serves the controller tests.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Search;
using Xunit;

namespace Nordenex.Tests
{
	// Without a database the search options read their defaults (stemming on, full ranking).
	public class SearchTests
	{
		#region Indexing

		[Fact]
		public void ContentIsIndexedAsUpperCaseTextSortedTagsAndStemShares()
		{
			// The searchable text is trimmed, its whitespace runs become single spaces, and it is
			// upper-cased. Tags are trimmed, their inner spaces collapsed and lower-cased; blank
			// and duplicate tags are dropped and the rest sorted.
			BXSearchContent content = new BXSearchContent(1);
			content.SetSearchableContent("  Cats and\n\tdogs, cats ");
			content.SetTags(new string[] { "Dogs", " Big   Cats", "big cats", " " });

			Assert.Equal("CATS AND DOGS, CATS", content.SearchableContent);
			Assert.Equal(new string[] { "big cats", "dogs" }, content.Tags);

			// AND is a stop word; both spellings of the cat stem to CAT.
			BXParamsBag<string> stemCache = new BXParamsBag<string>();
			// Each share is that stem's count divided by the count of non-stop words. CATS appears
			// twice and DOGS once, so 3 words give CAT 2/3 and DOG 1/3. The cache records each
			// word's stem.
			Dictionary<string, double> shares = BXSearchContentManager.ComputeStemFrequencies("en", content.SearchableContent, stemCache);
			Assert.Equal(2, shares.Count);
			Assert.Equal(2.0 / 3, shares["CAT"], 10);
			Assert.Equal(1.0 / 3, shares["DOG"], 10);
			Assert.Equal("CAT", stemCache["CATS"]);
		}

		[Fact]
		public void PageIndexerEndsAtOnceWhenNoFolderIsLeft()
		{
			// The indexer's state sits under its own name, and every configured folder is blank.
			BXParamsBag<object> indexerState = new BXParamsBag<object>();
			indexerState["options"] = new BXParamsBag<object> { { "folders", new string[] { " ", "" } } };
			BXParamsBag<object> state = new BXParamsBag<object> { { "nordenex_staticfiles", indexerState } };
			List<object> callbacks = new List<object>();
			BXCommand command = new BXCommand("Nordenex.Search.RunIndexers");
			command.Parameters["state"] = state;
			command.CallbackFunction = delegate(object[] args) { callbacks.Add(args[0]); return null; };

			((IBXMessageReceiver)new BXAspxIndexController()).ReceiveMessage(command);

			// With no folder left, the state is marked finished, "started" is never set, and the
			// status bag records state 5.
			Assert.True(indexerState.GetBool("finished"));
			Assert.False(indexerState.ContainsKey("started"));
			Assert.Equal(5, indexerState.Get<BXParamsBag<object>>("status").GetInt("state"));
			// The callback runs once, with the indexer's name as its first argument.
			Assert.Equal(new object[] { "nordenex_staticfiles" }, callbacks);
		}

		[Fact]
		public void IndexingOptionsDecideWhatIsCleared()
		{
			// A full reindex truncates, so no single site is listed for clearing; the list is
			// empty rather than null.
			BXSearchIndexingOptions full = new BXSearchIndexingOptions();
			Assert.True(full.ShouldTruncate);
			Assert.Empty(full.GetSitesToClear());

			BXSearchIndexingOptions sites = new BXSearchIndexingOptions();
			// Naming sites turns truncation off and clears just those sites.
			sites.Sites.Add("s1");
			Assert.False(sites.ShouldTruncate);
			Assert.Equal(new string[] { "s1" }, sites.GetSitesToClear());

			BXSearchIndexingOptions update = new BXSearchIndexingOptions();
			// UpdateOnly neither truncates nor clears, so the site list is null.
			update.UpdateOnly = true;
			Assert.False(update.ShouldTruncate);
			Assert.Null(update.GetSitesToClear());

			BXSearchIndexingOptions oneIndexer = new BXSearchIndexingOptions();
			// Limiting the run to one indexer also leaves the site list null.
			oneIndexer.Indexers.Add(new BXSearchIndexerInfo("forum", null));
			Assert.Null(oneIndexer.GetSitesToClear());
		}

		#endregion

		#region Expressions

		private static string Where(string expression, out SqlParameterCollection parameters)
		{
			BXSearchExpression parsed = new BXSearchExpression("en", expression);
			parameters = new SqlCommand().Parameters;
			return parsed.BuildWhere("C", "ID", parameters, new BXSearchParameterGenerator("@p"), null, null);
		}

		/// <summary>
		/// The shared opening of every stem condition; each condition closes it with ")".
		/// </summary>
		private const string Stem = "ID IN (SELECT contentId FROM b_Search_ContentStemIndex WHERE languageId = @languageId AND ";

		[Fact]
		public void ExpressionBecomesStemConditions()
		{
			SqlParameterCollection p;
			// Words separated by a space must all match: both stems go in one IN list, and HAVING
			// COUNT = 2 demands both.
			Assert.Equal(Stem + "stem IN (@p0,@p1) GROUP BY contentId HAVING COUNT(contentId) = 2)", Where("Cats dogs", out p));
			Assert.Equal("CAT", p["@p0"].Value);
			Assert.Equal("DOG", p["@p1"].Value);

			// With | either stem suffices, so there is no HAVING clause.
			Assert.Equal(Stem + "stem IN (@p0,@p1))", Where("cats | dogs", out p));

			// A phrase needs all its stems, then the words side by side.
			Assert.Equal(Stem + "stem IN (@p0,@p1) GROUP BY contentId HAVING COUNT(contentId) = @p2) AND C LIKE @p3 ESCAPE '\\'", Where("\"big  cats\"", out p));
			Assert.Equal("%BIG CATS%", p["@p3"].Value);
		}

		[Fact]
		public void AndBindsTighterThanOrAndGroupsKeepTheirOwnClause()
		{
			SqlParameterCollection p;
			// "big cats" is grouped first and then joined by OR with dogs, and the whole is
			// wrapped in parentheses.
			Assert.Equal("(" + Stem + "stem IN (@p0,@p1) GROUP BY contentId HAVING COUNT(contentId) = 2) OR " + Stem + "stem = @p2))",
				Where("big cats or dogs", out p));
			// A single stem uses "=" instead of IN.
			Assert.Equal("(" + Stem + "stem IN (@p0,@p1)) AND " + Stem + "stem = @p2))", Where("(cats | dogs) mice", out p));
			// NOT becomes AND NOT before the following clause.
			Assert.Equal("(" + Stem + "stem = @p0) AND NOT " + Stem + "stem = @p1))", Where("cats NOT dogs", out p));
		}

		[Fact]
		public void OperatorWordsStopWordsAndStrayParentheses()
		{
			SqlParameterCollection p;
			// ORANGE is a word, not OR followed by ANGE.
			Assert.Equal(Stem + "stem = @p0)", Where("orange", out p));
			// Stemming turns ORANGE into ORANG.
			Assert.Equal("ORANG", p["@p0"].Value);
			// A stray closing parenthesis is ignored.
			Assert.Equal(Stem + "stem = @p0)", Where("cats)", out p));

			// THE and OF are stop words and AND is an operator, so no word remains and the WHERE
			// text is empty.
			BXSearchExpression stopWords = new BXSearchExpression("en", "the AND of");
			Assert.True(stopWords.IsEmpty);
			Assert.Equal(0, stopWords.WordCount);
			Assert.Equal("", Where("the", out p));
		}

		#endregion

		#region Stemming

		[Fact]
		public void EnglishAndRussianWordsAreStemmed()
		{
			// Both Russian forms of the book reduce to one stem, КНИГ.
			Assert.Equal("RUN", BXSearchLanguages.StemWord("en", "RUNNING"));
			Assert.Equal("CONNECT", BXSearchLanguages.StemWord("en", "CONNECTED"));
			Assert.Equal("NATION", BXSearchLanguages.StemWord("en", "NATIONAL"));
			Assert.Equal("КНИГ", BXSearchLanguages.StemWord("ru", "КНИГАМИ"));
			Assert.Equal("КНИГ", BXSearchLanguages.StemWord("ru", "КНИГА"));
			Assert.Equal("КРАСИВ", BXSearchLanguages.StemWord("ru", "КРАСИВАЯ"));
		}

		[Fact]
		public void StopWordsExceptionsAndUnknownLanguages()
		{
			Assert.True(BXSearchLanguages.IsStopWord("en", "THE"));
			Assert.True(BXSearchLanguages.IsStopWord("ru", "ЭТО"));
			Assert.False(BXSearchLanguages.IsStopWord("en", "CAT"));
			// Any word under three letters is a stop word.
			Assert.True(BXSearchLanguages.IsStopWord("xx", "AB"));

			// МЕНЮ is kept whole, and an unknown language returns its word unchanged.
			Assert.Equal("МЕНЮ", BXSearchLanguages.StemWord("ru", "МЕНЮ"));
			Assert.Equal("RUNNING", BXSearchLanguages.StemWord("xx", "RUNNING"));

			// Words are keyed upper-case with their character offsets: КОТ at 0 and 9, CAT at 5.
			Dictionary<string, List<int>> words = BXSearchLanguages.ScanWords("ru", "КОТ, CAT КОТ");
			Assert.Equal(new int[] { 0, 9 }, words["КОТ"]);
			Assert.Equal(new int[] { 5 }, words["CAT"]);
		}

		#endregion

		#region Search

		[Fact]
		public void SearchSelectsOnePageOfResultsByRelevance()
		{
			BXSearchQuery query = new BXSearchQuery();
			query.Language = "en";
			query.Text = "cats";
			query.SiteId = "s1";
			query.CheckPermissions = false;
			query.SelectTags = BXSearchQuerySelectTagsMode.Approved;
			// The TOP bound becomes the sum of the two paging numbers, 20 + 10 = 30.
			query.PagingOptions = new BXPagingOptions(20, 10);

			StringBuilder sql = new StringBuilder();
			SqlParameterCollection parameters = new SqlCommand().Parameters;
			bool paging;
			// Besides filling the SQL, the builder returns one pair per search stem, here CAT with
			// false.
			List<BXPair<string, bool>> highlights = query.BuildResultSql(sql, parameters, out paging);
			string text = sql.ToString();

			Assert.True(paging);
			Assert.StartsWith("SELECT TOP 30 content.id, ", text);
			Assert.Contains("ISNULL(rel.relevance, 0) AS relevance", text);
			Assert.Contains("stem IN (@sq0) GROUP BY contentId) rel ON rel.contentId = content.id", text);
			// The text and site conditions are each parenthesised and joined by AND. The relevance
			// join and the WHERE clause share @sq0.
			Assert.Contains("WHERE (content.id IN (SELECT contentId FROM b_Search_ContentStemIndex WHERE languageId = @languageId AND stem = @sq0)) AND (content.id IN (SELECT contentId FROM b_Search_ContentSites WHERE siteId = @sqSiteId))", text);
			Assert.EndsWith("ORDER BY relevance DESC", text);
			Assert.Equal("en", parameters["@languageId"].Value);
			Assert.Equal("CAT", parameters["@sq0"].Value);
			// Approved tag selection passes 1 as the tag status.
			Assert.Equal(1, parameters["@sqTagStatus"].Value);
			BXPair<string, bool> highlight = Assert.Single(highlights);
			Assert.Equal("CAT", highlight.A);
			Assert.False(highlight.B);
		}

		[Fact]
		public void SearchOrderFilterAndRights()
		{
			BXSearchQuery query = new BXSearchQuery();
			query.CheckPermissions = false;
			query.OrderBy = new BXSearchOrderBy(new BXSearchOrderByPair(BXSearchField.ContentDate, BXOrderByDirection.Desc));
			query.Filter = new BXSearchContentFilterItem(BXSearchField.ModuleId, BXSqlFilterOperators.Equal, "forum");

			StringBuilder sql = new StringBuilder();
			bool paging;
			query.BuildResultSql(sql, new SqlCommand().Parameters, out paging);
			// Without text there is no relevance join, so relevance is a constant 0 and no paging
			// is reported.
			Assert.False(paging);
			Assert.Contains("CAST(0 AS float) AS relevance", sql.ToString());
			Assert.Contains("WHERE (content.moduleId = @content_moduleId_", sql.ToString());
			Assert.EndsWith("ORDER BY content.contentDate DESC", sql.ToString());

			// Without roles no file and no operation is readable.
			StringBuilder rights = new StringBuilder();
			// An empty role list gives IN (NULL), which matches no row, so only content with a
			// null filePermission passes.
			BXSearchQuery.AppendPermissions(rights, new SqlCommand().Parameters, new int[0]);
			Assert.StartsWith("(content.filePermission IS NULL OR content.id IN (SELECT contentId FROM b_Search_ContentFileRoles WHERE roleId IN (NULL)))", rights.ToString());
		}

		[Fact]
		public void SearchRules()
		{
			// Text made only of stop words finds nothing.
			BXSearchQuery query = new BXSearchQuery();
			query.Language = "en";
			query.Text = "the";
			query.CheckPermissions = false;
			StringBuilder sql = new StringBuilder();
			query.BuildQueryCoreSql(sql, new SqlCommand().Parameters, "content.id");
			// Text made only of stop words is turned into the condition 1 = 0.
			Assert.Equal("SELECT content.id FROM b_Search_Content content" + Environment.NewLine + "WHERE (1 = 0)" + Environment.NewLine, sql.ToString());

			// A field sorts once only.
			BXSearchOrderBy orderBy = new BXSearchOrderBy();
			Assert.True(orderBy.AddItem(new BXSearchOrderByPair(BXSearchField.Title, BXOrderByDirection.Asc)));
			// A second pair for the same field is refused whatever its direction.
			Assert.False(orderBy.AddItem(new BXSearchOrderByPair(BXSearchField.Title, BXOrderByDirection.Desc)));
			Assert.Single(orderBy.Items);

			// '-' and ']' are escaped with a backslash.
			Assert.Equal(@"A\-Z\]", BXSearchQuery.EscapeAlphabet("A-Z]"));
		}

		#endregion

		#region Controller

		/// <summary>
		/// Copies the parameters onto a command, dispatches it, and returns the result filed under
		/// the controller's full type name.
		/// </summary>
		private static BXCommandResult Send(string action, BXParamsBag<object> parameters)
		{
			BXCommand command = new BXCommand(action);
			foreach (KeyValuePair<string, object> p in parameters)
				command.Parameters[p.Key] = p.Value;
			((IBXMessageReceiver)new BXSearchController()).ReceiveMessage(command);
			return command.CommandResultDictionary[typeof(BXSearchController).FullName];
		}

		[Fact]
		public void IndexContentReportsMissingOrWrongParameters()
		{
			BXCommandResult missing = Send("Nordenex.Search.IndexContent", new BXParamsBag<object>());
			// Missing parameters still give an Added result, carrying a KeyNotFoundException that
			// names them all.
			Assert.Equal(BXCommandResultType.Added, missing.CommandResult);
			Assert.IsType<KeyNotFoundException>(missing.Exception);
			Assert.Equal("Parameters: (contentDate, moduleId, itemGroup, itemId) must be provided", missing.ExceptionMessage);

			// The upper-case action name is routed to the same handler. A date that cannot be
			// parsed raises InvalidCastException.
			BXCommandResult wrongDate = Send("NORDENEX.SEARCH.INDEXCONTENT", new BXParamsBag<object> { { "contentDate", "yesterday" } });
			Assert.IsType<InvalidCastException>(wrongDate.Exception);
			Assert.Equal("Invalid parameter 'contentDate'", wrongDate.ExceptionMessage);
		}

		[Fact]
		public void InvalidTagsAndEmptyUpdates()
		{
			// With no tags parameter the result is Unchanged. With only blank tags it is Changed,
			// and its result is null.
			Assert.Equal(BXCommandResultType.Unchanged, Send("Nordenex.Search.GetInvalidTags", new BXParamsBag<object>()).CommandResult);

			BXCommandResult blank = Send("Nordenex.Search.GetInvalidTags", new BXParamsBag<object> { { "tags", new string[] { " ", "" } } });
			Assert.Equal(BXCommandResultType.Changed, blank.CommandResult);
			Assert.Null(blank.Result);

			// Nothing to set runs no statement.
			BXCommandResult update = Send("Nordenex.Search.UpdateContentParameters", new BXParamsBag<object> { { "moduleId", "forum" } });
			// The update reports Added without an exception.
			Assert.Equal(BXCommandResultType.Added, update.CommandResult);
			Assert.Null(update.Exception);
		}

		#endregion
	}
}
