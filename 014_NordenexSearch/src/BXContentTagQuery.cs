/*
 * Builds and runs one SQL statement over b_Search_Tags that lists tags, optionally limited to tags
 * on content matched by a search query, with counts, newest content dates, a filter, ordering and
 * paging. Execute and ExecuteCount both call BuildCoreQuery, which writes the SQL into a
 * StringBuilder and adds values to the command's parameters. In count mode the statement is
 * wrapped in a CTE named Q, without TOP or ORDER BY. Paging is split: SQL fetches only the first
 * start-plus-maximum rows, and Execute skips the leading ones while reading.
 */
using System;

using Nordenex.Services.Text;
using Nordenex.DataLayer;

namespace Nordenex.Search
{
	public class BXContentTagQuery
	{
		#region Storage
		BXSearchQuery search;
		BXContentTagFilter filter;
		IBXTextEncoder textEncoder;
		BXContentTagOrderBy orderBy;
		BXPagingOptions pagingOptions;
		bool selectTagCount;
		bool selectLastUpdate;
		#endregion
		#region Properties
		public BXSearchQuery SearchQuery
		{
			get { return search; }
			set { search = value; }
		}
		public BXContentTagFilter Filter
		{
			get { return filter; }
			set { filter = value; }
		}
		public IBXTextEncoder TextEncoder
		{
			get { return textEncoder ?? BXTextEncoder.DefaultEncoder; }
			set { textEncoder = value; }
		}
		public BXContentTagOrderBy OrderBy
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
		/// Gets and sets the value determining whether the query should retrieve the number of matching
		/// <see cref="BXContentTag"/> objects. The count may be affected by <see cref="SearchQuery"/>
		/// and <see cref="Filter"/>.
		/// <para>
		/// While this property is not set, the value of <see cref="BXContentTag.count"/> in objects in the result is 0.
		/// The default value of this property is false. This value should be set to true only when the count is actually needed
		/// in the result. Enabling count reduces performance of the query.
		/// </para>
		/// </summary>
		public bool SelectTagCount
		{
			get { return selectTagCount; }
			set { selectTagCount = value; }
		}
		public bool SelectLastUpdate
		{
			get { return selectLastUpdate; }
			set { selectLastUpdate = value; }
		}
		#endregion
		#region Methods
		/// <summary>
		/// Rows whose 1-based index is at or below startRowIndex are read and dropped. For example,
		/// startRowIndex 20 and maximumRows 10 give TOP 30, and rows 21 to 30 become tags.
		/// </summary>
		public BXContentTagCollection Execute()
		{
			BXContentTagCollection result = new BXContentTagCollection();
			using (BXSqlCommand command = new BXSqlCommand())
			{
				System.Text.StringBuilder query = new System.Text.StringBuilder();
				bool pagingRequired = BuildCoreQuery(query, command.Parameters, false);
				command.CommandText = query.ToString();
				query.Length = 0;
				int rowIndex = 0;
				using (BXSqlDataReader data = command.ExecuteReader())
				{
					while (data.Read())
					{
						rowIndex++;
						if (!pagingRequired || rowIndex > pagingOptions.startRowIndex)
						{
							BXContentTag content = BXContentTag.LoadFromReader(data, TextEncoder);
							if (selectTagCount)
							{
								content.count = (int)data["tagCount"];
							}
							if (selectLastUpdate)
							{
								object lastUpdate = data["lastUpdate"];
								// MAX(c.contentDate) is NULL when the left joins find no content
								// for a tag, so the field keeps its default.
								if (!Convert.IsDBNull(lastUpdate))
								{
									content.lastUpdate = (DateTime)lastUpdate;
								}
							}
							result.Add(content);
						}
					}
				}
			}
			return result;
		}
		/// <summary>
		/// The core query is written as the CTE Q, so this SELECT must come after it.
		/// </summary>
		public int ExecuteCount()
		{
			using (BXSqlCommand command = new BXSqlCommand())
			{
				System.Text.StringBuilder query = new System.Text.StringBuilder();
				BuildCoreQuery(query, command.Parameters, true);
				query.AppendLine("SELECT COUNT(*) FROM Q");
				command.CommandText = query.ToString();
				query.Length = 0;
				return (int)command.ExecuteScalar();
			}
		}
		private bool BuildCoreQuery(System.Text.StringBuilder q, System.Data.SqlClient.SqlParameterCollection parameters, bool count)
		{
			// With both a search and last-update dates, the matched content ids and dates go into
			// CTE C, which is inner-joined below. In count mode, Q joins the same WITH list after
			// a comma.
			if (search != null && selectLastUpdate)
			{
				q.AppendLine("WITH C AS");
				q.AppendLine("(");
				search.BuildQueryCoreSql(q, parameters, "content.id, content.contentDate");
				q.AppendLine(")");
				if (count)
				{
					q.AppendLine(", Q AS");
					q.AppendLine("(");
				}
			}
			else if (count)
			{
				q.AppendLine("WITH Q AS");
				q.AppendLine("(");
			}
			q.Append("SELECT");
			bool pagingRequired = false;

			// TOP is added only outside count mode, and only when both paging values are in range.
			// Otherwise every row is returned and read.
			if (!count && pagingOptions != null && pagingOptions.startRowIndex >= 0 && pagingOptions.maximumRows > 0)
			{
				pagingRequired = true;
				q.Append(" TOP ");
				q.Append(pagingOptions.startRowIndex + pagingOptions.maximumRows);
			}
			// With a search but no CTE, content tags are counted; otherwise joined content rows
			// are counted. Without counts the value is the constant 0, which is also passed to the
			// filter as its count field.
			string tagCount = selectTagCount ? (search != null && !selectLastUpdate ? "COUNT(tct.tagId)" : "COUNT(c.id)") : "0";
			q.AppendLine(" tt.id AS Id, tt.nameLower as Name, tt.status AS [Status], ");
			q.Append(tagCount);
			q.AppendLine(" AS [tagCount], ");
			if (selectLastUpdate)
			{
				q.AppendLine("MAX(c.contentDate) AS [lastUpdate]");
			}
			else
			{
				q.AppendLine("GETDATE() AS [lastUpdate]");
			}
			q.AppendLine("FROM b_Search_Tags tt");

			if (search != null || selectTagCount || selectLastUpdate)
			{
				q.AppendLine("LEFT JOIN b_Search_ContentTags tct ON tt.id = tct.tagId");
			}
			bool havingHasWhere = false;
			bool whereHasWhere = false;

			if (search != null && selectLastUpdate)
			{
				q.AppendLine("INNER JOIN C c ON tct.contentId = c.id");
			}
			else if (search != null)
			{
				// Without last-update dates, the search limits content tags through a subquery in
				// WHERE. That opens the WHERE clause the filter may extend.
				AppendConnector(q, false, ref havingHasWhere);
				q.AppendLine("tct.contentId IN (");
				search.BuildQueryCoreSql(q, parameters, "content.id");
				q.AppendLine(")");
			}
			else if (selectLastUpdate || selectTagCount)
			{
				q.AppendLine("LEFT JOIN b_Search_Content c ON tct.contentId = c.id");
			}

			bool filterInHaving = false;
			// The filter goes into WHERE only when nothing is grouped. Otherwise it is written
			// after GROUP BY as HAVING, so it can use the aggregates.
			if (this.filter != null && !this.filter.CheckEmpty() && !selectLastUpdate && !selectTagCount)
			{
				AppendConnector(q, false, ref havingHasWhere);
				this.filter.MakeWhere(q, parameters, tagCount, false); // Here, tags with count=0 don't cut.
				q.AppendLine();
				filterInHaving = true;
			}
			// COUNT or MAX needs grouping. These three tag columns are the select list's only
			// non-aggregate columns.
			if (selectTagCount || selectLastUpdate)
			{
				q.AppendLine("GROUP BY tt.id, tt.nameLower, tt.status");
			}
			if (this.filter != null && !this.filter.CheckEmpty() && !filterInHaving)
			{
				AppendConnector(q, true, ref whereHasWhere);
				this.filter.MakeWhere(q, parameters, tagCount, this.selectLastUpdate);
				q.AppendLine();
			}
			if (!count && orderBy != null)
			{
				orderBy.BuildSql(q);
			}
			if (count)
			{
				q.AppendLine(")");
			}
			return pagingRequired;
		}

		/// <summary>
		/// The first call for a clause writes its keyword and sets the shared flag. Later calls
		/// write AND.
		/// </summary>
		private static void AppendConnector(System.Text.StringBuilder q, bool having, ref bool hasWhere)
		{
			if (hasWhere)
			{
				q.Append("AND ");
			}
			else
			{
				q.AppendLine(having ? "HAVING" : "WHERE");
				hasWhere = true;
			}
		}
		#endregion
	}

	/// <summary>
	/// When CheckEmpty returns true, the query skips MakeWhere. The internal constructor keeps
	/// subclasses inside this assembly.
	/// </summary>
	public abstract class BXContentTagFilter
	{
		internal abstract void MakeWhere(System.Text.StringBuilder command, System.Data.SqlClient.SqlParameterCollection parameters, string countField, bool aggregateLastUpdate);
		internal abstract bool CheckEmpty();

		internal BXContentTagFilter()
		{
		}
	}
}
