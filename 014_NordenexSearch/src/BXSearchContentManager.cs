using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services.Text;

namespace Nordenex.Search
{
	/// <summary>
	/// Reads and writes the search index: the content rows (b_Search_Content) and the rows that
	/// hang on them, namely sites, tags, file roles and word stems.
	/// </summary>
	internal static class BXSearchContentManager
	{
		/// <summary>
		/// The columns of b_Search_Content by name. Names match without regard to case, so both the
		/// column names and the names of <see cref="BXSearchField"/> find their column.
		/// </summary>
		internal static readonly Dictionary<string, BXTableField> schema = BuildSchema();

		private static Dictionary<string, BXTableField> BuildSchema()
		{
			Dictionary<string, BXTableField> s = new Dictionary<string, BXTableField>(StringComparer.OrdinalIgnoreCase);
			Add(s, "id", SqlDbType.Int);
			Add(s, "contentDate", SqlDbType.DateTime);
			Add(s, "moduleId", SqlDbType.VarChar);
			Add(s, "itemGroup", SqlDbType.NVarChar);
			Add(s, "itemId", SqlDbType.NVarChar);
			Add(s, "title", SqlDbType.NVarChar);
			Add(s, "body", SqlDbType.NVarChar);
			Add(s, "searchableContent", SqlDbType.NVarChar);
			Add(s, "dateFrom", SqlDbType.DateTime);
			Add(s, "dateTo", SqlDbType.DateTime);
			Add(s, "param1", SqlDbType.NVarChar);
			Add(s, "param2", SqlDbType.NVarChar);
			Add(s, "operationLoweredName", SqlDbType.NVarChar);
			Add(s, "operationModuleId", SqlDbType.VarChar);
			Add(s, "operationExternalId", SqlDbType.NVarChar);
			Add(s, "filePermission", SqlDbType.NVarChar);
			Add(s, "updateSessionId", SqlDbType.Int);
			return s;
		}

		private static void Add(Dictionary<string, BXTableField> s, string name, SqlDbType type)
		{
			s.Add(name, new BXTableField(name, type));
		}

		/// <summary>
		/// Every column of the schema, qualified with the "content." alias.
		/// </summary>
		internal static string AllColumns
		{
			get
			{
				StringBuilder columns = new StringBuilder();
				foreach (BXTableField f in schema.Values)
				{
					if (columns.Length != 0)
						columns.Append(", ");
					columns.Append("content.").Append(f.Name);
				}
				return columns.ToString();
			}
		}

		internal static BXSearchContent GetById(BXSqlTransaction tran, string moduleId, string itemGroup, string itemId)
		{
			using (BXSqlCommand cmd = new BXSqlCommand(
				"SELECT " + AllColumns + " FROM b_Search_Content content WHERE content.moduleId = @moduleId AND content.itemGroup = @itemGroup AND content.itemId = @itemId"
				).InTransaction(tran))
			{
				cmd.AddParameter("@moduleId", SqlDbType.VarChar, moduleId);
				cmd.AddParameter("@itemGroup", SqlDbType.NVarChar, itemGroup);
				cmd.AddParameter("@itemId", SqlDbType.NVarChar, itemId);
				using (BXSqlDataReader reader = cmd.ExecuteReader())
				{
					return reader.Read() ? new BXSearchContent(reader) : null;
				}
			}
		}

		/// <summary>
		/// Inserts the row that identifies a new item and returns it; the rest is written by
		/// <see cref="Update(BXSearchContent, BXSqlTransaction)"/>.
		/// </summary>
		internal static BXSearchContent Create(string moduleId, string itemGroup, string itemId, BXSqlTransaction tran)
		{
			int id;
			using (BXSqlCommand cmd = new BXSqlCommand(
				"INSERT INTO b_Search_Content (moduleId, itemGroup, itemId) VALUES (@moduleId, @itemGroup, @itemId); SELECT CAST(SCOPE_IDENTITY() AS int);"
				).InTransaction(tran))
			{
				cmd.AddParameter("@moduleId", SqlDbType.VarChar, moduleId);
				cmd.AddParameter("@itemGroup", SqlDbType.NVarChar, itemGroup);
				cmd.AddParameter("@itemId", SqlDbType.NVarChar, itemId);
				id = Convert.ToInt32(cmd.ExecuteScalar());
			}

			BXSearchContent content = new BXSearchContent(id);
			content.ModuleId = moduleId;
			content.ItemGroup = itemGroup;
			content.ItemId = itemId;
			// A new row has no sites yet, so there is nothing to load.
			content.sites = new List<string>();
			return content;
		}

		internal static void Update(BXSearchContent content)
		{
			Update(content, null);
		}

		/// <summary>
		/// Writes the stored fields, the sites (when loaded), the tags and file roles (when
		/// changed) and the word stems of the searchable content, in one transaction.
		/// </summary>
		internal static void Update(BXSearchContent content, BXSqlTransaction tran)
		{
			if (content == null)
				throw new ArgumentNullException("content");

			using (BXSqlTransactionHelper trHelper = new BXSqlTransactionHelper(tran))
			{
				using (BXSqlCommand cmd = trHelper.CreateCommand(null))
				{
					StringBuilder set = new StringBuilder();
					foreach (KeyValuePair<string, object> field in content.fields)
					{
						BXTableField tf;
						if (!schema.TryGetValue(field.Key, out tf) || tf.Name == "id")
							continue;
						if (set.Length != 0)
							set.Append(", ");
						set.Append(tf.Name).Append(" = @").Append(tf.Name);
						cmd.AddParameter("@" + tf.Name, tf.Type.Value, field.Value);
					}
					if (set.Length != 0)
					{
						cmd.CommandText = "UPDATE b_Search_Content SET " + set.ToString() + " WHERE id = @id";
						cmd.AddParameter("@id", SqlDbType.Int, content.Id);
						cmd.ExecuteNonQuery();
					}
				}

				if (content.sites != null)
				{
					Execute(trHelper, "DELETE FROM b_Search_ContentSites WHERE contentId = @id", content.Id);
					foreach (string site in content.sites)
					{
						using (BXSqlCommand cmd = trHelper.CreateCommand("INSERT INTO b_Search_ContentSites (contentId, siteId) VALUES (@id, @siteId)"))
						{
							cmd.AddParameter("@id", SqlDbType.Int, content.Id);
							cmd.AddParameter("@siteId", SqlDbType.VarChar, site);
							cmd.ExecuteNonQuery();
						}
					}
				}

				if (content.tagsDirty)
				{
					UpdateTags(trHelper, content);
					content.tagsDirty = false;
				}

				if (content.filePermissonDirty)
				{
					UpdateFileRoles(trHelper, content.Id, content.FilePermission);
					content.filePermissonDirty = false;
				}

				UpdateStems(trHelper, content);

				trHelper.Commit();
			}
		}

		private static void Execute(BXSqlTransactionHelper trHelper, string sql, int id)
		{
			using (BXSqlCommand cmd = trHelper.CreateCommand(sql))
			{
				cmd.AddParameter("@id", SqlDbType.Int, id);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Links the content to its tags; a tag met for the first time is created with status
		/// Unknown.
		/// </summary>
		private static void UpdateTags(BXSqlTransactionHelper trHelper, BXSearchContent content)
		{
			Execute(trHelper, "DELETE FROM b_Search_ContentTags WHERE contentId = @id", content.Id);
			foreach (string tag in content.Tags)
			{
				object tagId;
				using (BXSqlCommand cmd = trHelper.CreateCommand("SELECT id FROM b_Search_Tags WHERE nameLower = @name"))
				{
					cmd.AddParameter("@name", SqlDbType.NVarChar, tag);
					tagId = cmd.ExecuteScalar();
				}
				if (tagId == null || Convert.IsDBNull(tagId))
				{
					BXContentTag newTag = new BXContentTag();
					newTag.Name = tag;
					newTag.Create(trHelper.Connection, trHelper.Transaction);
					tagId = newTag.Id;
				}
				using (BXSqlCommand cmd = trHelper.CreateCommand("INSERT INTO b_Search_ContentTags (contentId, tagId) VALUES (@id, @tagId)"))
				{
					cmd.AddParameter("@id", SqlDbType.Int, content.Id);
					cmd.AddParameter("@tagId", SqlDbType.Int, Convert.ToInt32(tagId));
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Grants the content to the roles that may read its file, worked out as the search
		/// controller does for the whole index: grants and denials of every folder that covers the
		/// path apply in order.
		/// </summary>
		private static void UpdateFileRoles(BXSqlTransactionHelper trHelper, int id, string path)
		{
			Execute(trHelper, "DELETE FROM b_Search_ContentFileRoles WHERE contentId = @id", id);
			if (path == null)
				return;

			List<int> roles = GetFileRoles(BXFileAuthorizationManager.BuildAuthorizationState(path), path);
			foreach (int role in roles)
			{
				using (BXSqlCommand cmd = trHelper.CreateCommand("INSERT INTO b_Search_ContentFileRoles SELECT @id, id FROM b_Roles WHERE id = @roleId"))
				{
					cmd.AddParameter("@id", SqlDbType.Int, id);
					cmd.AddParameter("@roleId", SqlDbType.Int, role);
					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Sorted ids of the roles that may read the file at the given virtual path.
		/// </summary>
		internal static List<int> GetFileRoles(SortedDictionary<string, BXParamsBag<Dictionary<int, bool>>> state, string path)
		{
			List<int> roles = new List<int>();
			string access = (BXFileInfo.GetFileType(path) & BXFileType.Executable) != 0 ? "ReadExecutable" : "ReadNonExecutable";
			foreach (KeyValuePair<string, BXParamsBag<Dictionary<int, bool>>> node in state)
			{
				if (!BXPathComparer.IsSubDir(node.Key, path))
					continue;
				Dictionary<int, bool> accessList;
				if (!node.Value.TryGetValue(access, out accessList))
					continue;
				foreach (KeyValuePair<int, bool> ace in accessList)
				{
					int index = roles.BinarySearch(ace.Key);
					if (ace.Value)
					{
						if (index < 0)
							roles.Insert(~index, ace.Key);
					}
					else if (index >= 0)
						roles.RemoveAt(index);
				}
			}
			return roles;
		}

		/// <summary>
		/// Rebuilds the stem rows of the content in every language that has a provider.
		/// </summary>
		private static void UpdateStems(BXSqlTransactionHelper trHelper, BXSearchContent content)
		{
			Execute(trHelper, "DELETE FROM b_Search_ContentStemIndex WHERE contentId = @id", content.Id);
			string text = content.SearchableContent;
			if (string.IsNullOrEmpty(text))
				return;

			foreach (string lang in BXSearchLanguages.Languages)
			{
				BXParamsBag<string> cache = null;
				if (content.stemCache != null && !content.stemCache.TryGetValue(lang, out cache))
					content.stemCache[lang] = cache = new BXParamsBag<string>();

				Dictionary<string, double> frequencies = ComputeStemFrequencies(lang, text, cache);

				// Rows go in batches, each value as a parameter; 400 rows keep a batch under the
				// server's limit of 2100 parameters.
				List<KeyValuePair<string, double>> rows = new List<KeyValuePair<string, double>>(frequencies);
				for (int start = 0; start < rows.Count; start += 400)
				{
					using (BXSqlCommand cmd = trHelper.CreateCommand(null))
					{
						StringBuilder sql = new StringBuilder("INSERT INTO b_Search_ContentStemIndex (contentId, languageId, stem, frequency) VALUES ");
						cmd.AddParameter("@id", SqlDbType.Int, content.Id);
						cmd.AddParameter("@languageId", SqlDbType.Char, lang);
						for (int i = start; i < rows.Count && i < start + 400; i++)
						{
							if (i != start)
								sql.Append(", ");
							sql.AppendFormat("(@id, @languageId, @s{0}, @f{0})", i - start);
							cmd.AddParameter("@s" + (i - start), SqlDbType.NVarChar, rows[i].Key);
							cmd.AddParameter("@f" + (i - start), SqlDbType.Float, rows[i].Value);
						}
						cmd.CommandText = sql.ToString();
						cmd.ExecuteNonQuery();
					}
				}
			}
		}

		/// <summary>
		/// Share of each stem among the words of the upper-case text that are not stop words. For
		/// example "CATS AND CAT" in English gives CAT 1.0, since AND is a stop word and both words
		/// stem to CAT. The cache, when given, maps words to stems across calls.
		/// </summary>
		internal static Dictionary<string, double> ComputeStemFrequencies(string lang, string upperCaseText, BXParamsBag<string> cache)
		{
			Dictionary<string, int> counts = new Dictionary<string, int>();
			int total = 0;
			foreach (KeyValuePair<string, List<int>> word in BXSearchLanguages.ScanWords(lang, upperCaseText))
			{
				if (BXSearchLanguages.IsStopWord(lang, word.Key))
					continue;
				string stem;
				if (cache == null || !cache.TryGetValue(word.Key, out stem))
				{
					stem = BXSearchLanguages.StemWord(lang, word.Key);
					if (cache != null)
						cache[word.Key] = stem;
				}
				int count;
				counts.TryGetValue(stem, out count);
				counts[stem] = count + word.Value.Count;
				total += word.Value.Count;
			}

			Dictionary<string, double> frequencies = new Dictionary<string, double>();
			foreach (KeyValuePair<string, int> stem in counts)
				frequencies.Add(stem.Key, (double)stem.Value / total);
			return frequencies;
		}

		internal static List<string> LoadSites(int id)
		{
			List<string> sites = new List<string>();
			using (BXSqlCommand cmd = new BXSqlCommand("SELECT siteId FROM b_Search_ContentSites WHERE contentId = @id"))
			{
				cmd.AddParameter("@id", SqlDbType.Int, id);
				using (BXSqlDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
						sites.Add(reader.GetStringRaw(0));
				}
			}
			return sites;
		}

		/// <summary>
		/// Reads the contents that match the filter, one at a time; only the given columns are
		/// read (all when none are given), and the order and page are optional.
		/// </summary>
		internal static IEnumerable<BXSearchContent> Enumerate(BXFormFilter filter, BXSearchOrderBy orderBy, string[] fields, BXPagingOptions paging)
		{
			using (BXSqlCommand cmd = new BXSqlCommand())
			{
				StringBuilder sql = new StringBuilder("SELECT ");
				if (paging != null && paging.maximumRows > 0)
					sql.Append("TOP ").Append(Math.Max(paging.startRowIndex, 0) + paging.maximumRows).Append(" ");
				if (fields == null || fields.Length == 0)
					sql.Append(AllColumns);
				else
				{
					for (int i = 0; i < fields.Length; i++)
					{
						if (i != 0)
							sql.Append(", ");
						sql.Append("content.").Append(schema[fields[i]].Name);
					}
				}
				sql.Append(" FROM b_Search_Content content");
				AppendWhere(sql, cmd, filter);
				if (orderBy != null && orderBy.Items.Count != 0)
				{
					sql.Append(" ORDER BY ");
					orderBy.MakeOrderBy(sql);
				}
				cmd.CommandText = sql.ToString();

				int rowIndex = 0;
				using (BXSqlDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						rowIndex++;
						if (paging != null && rowIndex <= paging.startRowIndex)
							continue;
						yield return new BXSearchContent(reader);
					}
				}
			}
		}

		private static void AppendWhere(StringBuilder sql, BXSqlCommand cmd, BXFormFilter filter)
		{
			BXSearchContentFilter f = filter;
			if (f != null && !f.CheckEmpty())
			{
				sql.Append(" WHERE ");
				f.MakeWhere(sql, cmd.Parameters);
			}
		}

		/// <summary>
		/// Deletes the contents that match the filter. With sites given, only those sites are taken
		/// off the matching contents, and a content is deleted once it has no site left. Returns the
		/// number of contents deleted.
		/// </summary>
		internal static int Delete(BXFormFilter filter, IEnumerable<string> sites, BXSqlTransaction tran)
		{
			using (BXSqlTransactionHelper trHelper = new BXSqlTransactionHelper(tran))
			{
				int count;
				using (BXSqlCommand cmd = trHelper.CreateCommand(null))
				{
					StringBuilder sql = new StringBuilder();
					sql.Append("DECLARE @ids TABLE (id int PRIMARY KEY); ");
					sql.Append("INSERT INTO @ids SELECT content.id FROM b_Search_Content content");
					AppendWhere(sql, cmd, filter);
					sql.Append("; ");
					if (sites != null)
					{
						// Only contents on one of the sites are touched, so a content without
						// sites stays.
						string siteList = AppendSites(cmd, sites);
						sql.Append("DELETE FROM @ids WHERE id NOT IN (SELECT contentId FROM b_Search_ContentSites WHERE siteId IN (").Append(siteList).Append(")); ");
						sql.Append("DELETE FROM b_Search_ContentSites WHERE contentId IN (SELECT id FROM @ids) AND siteId IN (").Append(siteList).Append("); ");
						sql.Append("DELETE FROM @ids WHERE id IN (SELECT contentId FROM b_Search_ContentSites); ");
					}
					sql.Append(DeleteIdsSql);
					cmd.CommandText = sql.ToString();
					count = Convert.ToInt32(cmd.ExecuteScalar());
				}
				trHelper.Commit();
				return count;
			}
		}

		/// <summary>
		/// Deletes the contents listed in @ids with all their rows and returns how many there were.
		/// </summary>
		private const string DeleteIdsSql =
			"DELETE FROM b_Search_ContentStemIndex WHERE contentId IN (SELECT id FROM @ids); " +
			"DELETE FROM b_Search_ContentTags WHERE contentId IN (SELECT id FROM @ids); " +
			"DELETE FROM b_Search_ContentFileRoles WHERE contentId IN (SELECT id FROM @ids); " +
			"DELETE FROM b_Search_ContentSites WHERE contentId IN (SELECT id FROM @ids); " +
			"DELETE FROM b_Search_Content WHERE id IN (SELECT id FROM @ids); " +
			"SELECT COUNT(*) FROM @ids;";

		/// <summary>
		/// Adds one parameter per site and returns their names joined for an IN list.
		/// </summary>
		private static string AppendSites(BXSqlCommand cmd, IEnumerable<string> sites)
		{
			StringBuilder sql = new StringBuilder();
			int i = 0;
			foreach (string site in sites)
			{
				if (i != 0)
					sql.Append(", ");
				sql.Append("@site").Append(i);
				cmd.AddParameter("@site" + i, SqlDbType.VarChar, site);
				i++;
			}
			// An empty list matches no site.
			if (i == 0)
				sql.Append("NULL");
			return sql.ToString();
		}

		/// <summary>
		/// Empties the whole index.
		/// </summary>
		internal static void DeleteAll(BXSqlTransaction tran)
		{
			using (BXSqlTransactionHelper trHelper = new BXSqlTransactionHelper(tran))
			{
				using (BXSqlCommand cmd = trHelper.CreateCommand(
					"DELETE FROM b_Search_ContentStemIndex; " +
					"DELETE FROM b_Search_ContentTags; " +
					"DELETE FROM b_Search_ContentFileRoles; " +
					"DELETE FROM b_Search_ContentSites; " +
					"DELETE FROM b_Search_Content;"))
				{
					cmd.ExecuteNonQuery();
				}
				trHelper.Commit();
			}
		}

		/// <summary>
		/// Takes the given sites off every content and deletes the contents left with no site.
		/// Returns false, doing nothing, when no site list is given.
		/// </summary>
		internal static bool ClearSites(IEnumerable<string> sites, BXSqlTransaction tran)
		{
			if (sites == null)
				return false;
			Delete(null, sites, tran);
			return true;
		}

		/// <summary>
		/// Collects the filters the modules offer through "Nordenex.Search.ProvideFilter", by id.
		/// Each answer is a bag with "id" and "moduleId" and optionally "itemGroup", "param1" and
		/// "param2"; answers without an id are left out.
		/// </summary>
		internal static SortedDictionary<string, BXSearchContentFilterInfo> GetFilterList()
		{
			SortedDictionary<string, BXSearchContentFilterInfo> list = new SortedDictionary<string, BXSearchContentFilterInfo>(StringComparer.OrdinalIgnoreCase);
			BXCommand command = new BXCommand("Nordenex.Search.ProvideFilter");
			command.Send();
			foreach (BXCommandResult result in command.CommandResultDictionary.Values)
			{
				if (result.CommandResult != BXCommandResultType.Ok)
					continue;
				BXParamsBag<string> info = result.Result as BXParamsBag<string>;
				string id;
				if (info == null || (id = info.GetString("id")) == null)
					continue;

				BXFormFilter filter = new BXFormFilter();
				foreach (string key in new string[] { "moduleId", "itemGroup", "param1", "param2" })
				{
					string value;
					if (info.TryGetValue(key, out value))
						filter.Add(new BXFormFilterItem(key, value));
				}
				list[id] = new BXSearchContentFilterInfo(filter);
			}
			return list;
		}
	}
}
