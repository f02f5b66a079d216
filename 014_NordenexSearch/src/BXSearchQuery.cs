using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Security;
using Nordenex.Services.Text;

namespace Nordenex.Search
{
	/// <summary>
	/// A search over the content index: a search expression in one language, narrowed by a
	/// content filter, a site and the reading rights of the current user, with order, paging,
	/// relevance, highlights and tags of the results.
	/// </summary>
	public class BXSearchQuery
	{
		#region Storage
		string language;
		string text;
		BXSearchExpression expression;
		BXSearchContentFilter filter;
		BXSearchOrderBy orderBy;
		BXPagingOptions pagingOptions;
		BXSearchQuerySelectTagsMode selectTags;
		string siteId;
		bool checkPermissions = true;
		int previewMaxChars = 500;
		int highlightRadius = 100;
		#endregion
		#region Properties
		/// <summary>
		/// Gets and sets the language whose stemming is used for the expression, e.g. "en" or "ru".
		/// </summary>
		public string Language
		{
			get { return language; }
			set { language = value; expression = null; }
		}
		/// <summary>
		/// Gets and sets the search expression as typed. Without one, every content that passes
		/// the other conditions matches.
		/// </summary>
		public string Text
		{
			get { return text; }
			set { text = value; expression = null; }
		}
		/// <summary>
		/// Gets the parsed <see cref="Text"/>, or null when there is no text.
		/// </summary>
		public BXSearchExpression Expression
		{
			get
			{
				if (expression == null && !BXStringUtility.IsNullOrTrimEmpty(text))
					expression = new BXSearchExpression(language, text);
				return expression;
			}
		}
		public BXSearchContentFilter Filter
		{
			get { return filter; }
			set { filter = value; }
		}
		public BXSearchOrderBy OrderBy
		{
			get { return orderBy; }
			set { orderBy = value; }
		}
		public BXPagingOptions PagingOptions
		{
			get { return pagingOptions; }
			set { pagingOptions = value; }
		}
		/// <summary>
		/// Gets and sets which tags each result carries in <see cref="BXSearchResult.Tags"/>.
		/// </summary>
		public BXSearchQuerySelectTagsMode SelectTags
		{
			get { return selectTags; }
			set { selectTags = value; }
		}
		/// <summary>
		/// Gets and sets the site whose contents are searched; null searches all sites.
		/// </summary>
		public string SiteId
		{
			get { return siteId; }
			set { siteId = value; }
		}
		/// <summary>
		/// Gets and sets whether only the contents the current user may read are found. On by
		/// default.
		/// </summary>
		public bool CheckPermissions
		{
			get { return checkPermissions; }
			set { checkPermissions = value; }
		}
		/// <summary>
		/// Gets and sets the length to which the preview of a result is cut.
		/// </summary>
		public int PreviewMaxChars
		{
			get { return previewMaxChars; }
			set { previewMaxChars = value; }
		}
		/// <summary>
		/// Gets and sets how many characters around each highlight a preview keeps.
		/// </summary>
		public int HighlightRadius
		{
			get { return highlightRadius; }
			set { highlightRadius = value; }
		}
		#endregion
		#region Methods
		/// <summary>
		/// Runs the search and returns the page of results asked for.
		/// </summary>
		public BXSearchResultCollection Execute()
		{
			BXSearchResultCollection result = new BXSearchResultCollection();
			using (BXSqlCommand command = new BXSqlCommand())
			{
				StringBuilder query = new StringBuilder();
				bool pagingRequired;
				List<BXPair<string, bool>> highlights = BuildResultSql(query, command.Parameters, out pagingRequired);
				command.CommandText = query.ToString();

				string escapedAlphabet = EscapeAlphabet(BXSearchLanguages.BuildAlphabet(language));
				int rowIndex = 0;
				using (BXSqlDataReader data = command.ExecuteReader())
				{
					while (data.Read())
					{
						rowIndex++;
						// TOP fetches startRowIndex+maximumRows rows, and the leading rows are
						// skipped here to form the page.
						if (!pagingRequired || rowIndex > pagingOptions.startRowIndex)
							result.Add(new BXSearchResult(data, language, escapedAlphabet, highlights, previewMaxChars, highlightRadius));
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Counts all the contents found, without paging.
		/// </summary>
		public int ExecuteCount()
		{
			using (BXSqlCommand command = new BXSqlCommand())
			{
				StringBuilder query = new StringBuilder("SELECT COUNT(*) FROM (");
				BuildQueryCoreSql(query, command.Parameters, "content.id");
				query.Append(") Q");
				command.CommandText = query.ToString();
				return Convert.ToInt32(command.ExecuteScalar());
			}
		}

		/// <summary>
		/// Writes the SELECT of the given columns of the contents found, over the alias "content";
		/// the query can stand as a subquery or a common table expression.
		/// </summary>
		internal void BuildQueryCoreSql(StringBuilder q, SqlParameterCollection parameters, string columns)
		{
			Dictionary<string, BXSearchWordInfo> words = new Dictionary<string, BXSearchWordInfo>();
			string where = BuildWhere(parameters, words);
			q.Append("SELECT ");
			q.Append(columns);
			q.AppendLine(" FROM b_Search_Content content");
			if (where.Length != 0)
			{
				q.Append("WHERE ");
				q.AppendLine(where);
			}
		}

		/// <summary>
		/// Writes the query of the results: every content column, the relevance and, when asked
		/// for, the tags; returns the terms to highlight (phrase or stem, and whether a phrase).
		/// </summary>
		internal List<BXPair<string, bool>> BuildResultSql(StringBuilder q, SqlParameterCollection parameters, out bool pagingRequired)
		{
			Dictionary<string, BXSearchWordInfo> words = new Dictionary<string, BXSearchWordInfo>();
			string where = BuildWhere(parameters, words);

			// The relevance is the summed frequency of the searched stems; the stem values are
			// already parameters of the WHERE clause and are named again here.
			StringBuilder stems = new StringBuilder();
			List<BXPair<string, bool>> highlights = new List<BXPair<string, bool>>();
			foreach (KeyValuePair<string, BXSearchWordInfo> word in words)
			{
				if (!word.Value.IsPhrase)
				{
					if (stems.Length != 0)
						stems.Append(", ");
					stems.Append(word.Key);
				}
				if (word.Value.Highlight)
					highlights.Add(new BXPair<string, bool>(word.Value.Value, word.Value.IsPhrase));
			}

			q.Append("SELECT ");
			pagingRequired = false;
			if (pagingOptions != null && pagingOptions.startRowIndex >= 0 && pagingOptions.maximumRows > 0)
			{
				pagingRequired = true;
				q.Append("TOP ");
				q.Append(pagingOptions.startRowIndex + pagingOptions.maximumRows);
				q.Append(" ");
			}
			q.Append(BXSearchContentManager.AllColumns);
			q.AppendLine(stems.Length != 0 ? ", ISNULL(rel.relevance, 0) AS relevance" : ", CAST(0 AS float) AS relevance");
			if (selectTags != BXSearchQuerySelectTagsMode.None)
			{
				// The tags of each content come as <tags><t>name</t>...</tags>, or NULL without
				// tags.
				q.Append(", CAST((SELECT tag.nameLower AS t FROM b_Search_ContentTags ctag INNER JOIN b_Search_Tags tag ON tag.id = ctag.tagId WHERE ctag.contentId = content.id");
				if (selectTags != BXSearchQuerySelectTagsMode.All)
				{
					q.Append(" AND tag.status >= @sqTagStatus");
					parameters.Add("@sqTagStatus", SqlDbType.Int).Value =
						(int)(selectTags == BXSearchQuerySelectTagsMode.Approved ? BXContentTagStatus.Approved : BXContentTagStatus.Unknown);
				}
				q.AppendLine(" ORDER BY tag.nameLower FOR XML PATH(''), ROOT('tags')) AS nvarchar(max)) AS tags");
			}
			q.AppendLine("FROM b_Search_Content content");
			if (stems.Length != 0)
			{
				q.Append("LEFT JOIN (SELECT contentId, SUM(frequency) AS relevance FROM b_Search_ContentStemIndex WHERE languageId = @languageId AND stem IN (");
				q.Append(stems.ToString());
				q.AppendLine(") GROUP BY contentId) rel ON rel.contentId = content.id");
			}
			if (where.Length != 0)
			{
				q.Append("WHERE ");
				q.AppendLine(where);
			}
			q.Append("ORDER BY ");
			if (orderBy != null && orderBy.Items.Count != 0)
				orderBy.MakeOrderBy(q);
			else
				q.Append("relevance DESC");
			return highlights;
		}

		/// <summary>
		/// Joins with AND the conditions of the expression, the filter, the site and the rights;
		/// gives an empty string when there is none.
		/// </summary>
		private string BuildWhere(SqlParameterCollection parameters, Dictionary<string, BXSearchWordInfo> words)
		{
			StringBuilder where = new StringBuilder();
			BXSearchExpression ex = Expression;
			if (ex != null)
			{
				// Text made only of operators and stop words finds nothing.
				if (ex.IsEmpty)
					AppendCondition(where, "1 = 0");
				else
				{
					if (!parameters.Contains("@languageId"))
						parameters.Add("@languageId", SqlDbType.Char).Value = language;
					Dictionary<string, double> stemLimit = BXSearchModule.Options.UseSimplifiedRanking ? ex.BuildFrequencyCache(null) : null;
					AppendCondition(where, ex.BuildWhere("content.searchableContent", "content.id", parameters, new BXSearchParameterGenerator("@sq"), stemLimit, words));
				}
			}

			if (filter != null && !filter.CheckEmpty())
			{
				StringBuilder f = new StringBuilder();
				filter.MakeWhere(f, parameters);
				AppendCondition(where, f.ToString());
			}

			if (siteId != null)
			{
				AppendCondition(where, "content.id IN (SELECT contentId FROM b_Search_ContentSites WHERE siteId = @sqSiteId)");
				parameters.Add("@sqSiteId", SqlDbType.VarChar).Value = siteId;
			}

			if (checkPermissions)
				AppendPermissions(where, parameters, BXPrincipal.Current.GetAllRoleIds(true));

			return where.ToString();
		}

		/// <summary>
		/// A content is readable when it names no file or one of the roles may read the file, and
		/// when it names no operation or one of the roles holds that operation, for all items or
		/// for the content's module and external id.
		/// </summary>
		internal static void AppendPermissions(StringBuilder where, SqlParameterCollection parameters, int[] roles)
		{
			StringBuilder roleList = new StringBuilder();
			for (int i = 0; i < roles.Length; i++)
			{
				if (i != 0)
					roleList.Append(", ");
				roleList.Append("@sqRole").Append(i);
				parameters.Add("@sqRole" + i, SqlDbType.Int).Value = roles[i];
			}
			// Without roles nothing is granted.
			if (roles.Length == 0)
				roleList.Append("NULL");

			AppendCondition(where, "content.filePermission IS NULL OR content.id IN (SELECT contentId FROM b_Search_ContentFileRoles WHERE roleId IN (" + roleList + "))");
			AppendCondition(where,
				"content.operationLoweredName IS NULL OR EXISTS (SELECT 1 FROM b_RolesOperationsCache RC INNER JOIN b_Operations O ON O.ID = RC.OperationID" +
				" WHERE RC.RoleID IN (" + roleList + ") AND LOWER(O.OperationName) = content.operationLoweredName" +
				" AND (RC.ModuleID = '' OR (RC.ModuleID = content.operationModuleId AND RC.ExternalID = content.operationExternalId)))");
		}

		private static void AppendCondition(StringBuilder where, string condition)
		{
			if (string.IsNullOrEmpty(condition))
				return;
			if (where.Length != 0)
				where.Append(" AND ");
			where.Append("(").Append(condition).Append(")");
		}

		/// <summary>
		/// Escapes the alphabet for use inside a regular expression character class, e.g. "A-Z]"
		/// gives "A\-Z\]".
		/// </summary>
		internal static string EscapeAlphabet(IEnumerable<char> alphabet)
		{
			StringBuilder s = new StringBuilder();
			foreach (char ch in alphabet)
			{
				if (ch == '\\' || ch == ']' || ch == '[' || ch == '^' || ch == '-')
					s.Append('\\');
				s.Append(ch);
			}
			return s.ToString();
		}
		#endregion
	}
}
