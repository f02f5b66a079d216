/*
 * Builds SQL text fragments used when listing or counting info-block elements: "ID IN (SELECT
 * ...)" subqueries that restrict elements by section membership and by extra per-table conditions,
 * plus a permission filter that limits elements to allowed info blocks.
 * BuildCustomConditionsForList and BuildCustomConditionsForCount take a map from table keys to
 * condition strings, together with the filter's join descriptions. For nested-section searches
 * they hand-build a join chain through the section table; otherwise they call BuildFrom to order
 * the joins. BuildCheckPermissionsCondition reads the current request's user and returns a filter
 * string with its parameters. Every method is static, and the class keeps no fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Data.SqlClient;

using Nordenex.DataLayer;
using Nordenex.Security;

namespace Nordenex.IBlock
{
	internal class BXIBlockElementDataLayerHelper
	{
		#region Help functions
		/// <summary>
		/// Maps the filter's combining logic to a SQL connector: only Or gives " OR ", and every
		/// other value gives " AND ". Throws when the filter is null.
		/// </summary>
		private static string GetCombiningString(IBXFilter filter)
		{
			if (filter == null)
				throw new ArgumentNullException("filter");

			if (filter.GetFilterExpressionCombiningLogic() != BXFilterExpressionCombiningLogic.Or)
				return " AND ";

			return " OR ";
		}
		
		/// <summary>
		/// Формирует строку FROM для каждой таблицы
		/// </summary>
		/// <param name="key">Имя таблицы</param>
		/// <param name="scheme"></param>
		/// <param name="filter"></param>
		/// <returns></returns>
		private static string BuildFrom(string key, BXSchemeBase scheme, IBXFilter filter)
		{
			//Отдельно формируются запросы для каждой таблицы, если одной таблице
			//соответсвует конкретное условие. 
			if (string.IsNullOrEmpty(key))
				throw new ArgumentException(@"Is not defined!", "key");

			if (scheme == null)
				throw new ArgumentNullException("scheme");

			if (filter == null)
				throw new ArgumentNullException("filter");

			// Collects the join descriptions registered under key and drops any that List.Contains
			// reports as equal to one already taken, so the same join is not written twice.
			List<BXFrom> filterTables = new List<BXFrom>();

			//Добавляем таблицы, которые входят в фильтр
			if (filter.FilterTables.ContainsKey(key))
			{
				foreach (BXFrom t in filter.FilterTables[key])
				{
					if (filterTables.Contains(t))
						continue;
					filterTables.Add(t);
				}
			}

			StringBuilder stringBuilder = new StringBuilder();
			// With no joins for this key, the clause is just the scheme's fields table and alias,
			// e.g. "FROM T t".
			if (filterTables.Count <= 0) 
			{
				stringBuilder.AppendLine(
					string.Format("FROM {0} {1}", scheme.FieldsTable, scheme.FieldsTableAlias)
					);
			}
			else
			{
				// Holds "Table.Alias" pairs already placed in the clause. A join is written only
				// after its source pair appears here.
				List<string> processedTables = new List<string>();
				// Chooses the starting table. If no join ends at the fields table, the first join
				// leaving it supplies the FROM with its source alias. Otherwise the first join
				// ending at it supplies the FROM with its target alias.
				if (!filterTables.Exists(f => f.TableTo.Equals(scheme.FieldsTable, StringComparison.InvariantCultureIgnoreCase)))
				{
					foreach (BXFrom bxFrom in filterTables)
						if (bxFrom.TableFrom.Equals(scheme.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
						{
							stringBuilder.AppendLine(string.Format("FROM {0} {1}", bxFrom.TableFrom, bxFrom.TableAliasFrom));
							processedTables.Add(string.Format("{0}.{1}", bxFrom.TableFrom, bxFrom.TableAliasFrom));
							break;
						}
				}
				else
				{
					foreach (BXFrom bxFrom in filterTables)
						if (bxFrom.TableTo.Equals(scheme.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
						{
							stringBuilder.AppendLine(string.Format("FROM {0} {1}", bxFrom.TableTo, bxFrom.TableAliasTo));
							processedTables.Add(string.Format("{0}.{1}", bxFrom.TableTo, bxFrom.TableAliasTo));
							break;
						}
				}

				bool allProcessed = false;
				// Makes repeated passes over the pending joins. Each pass writes every join whose
				// source pair is already placed, records that join's target, and keeps the rest
				// for the next pass. The loop stops when a pass writes nothing or nothing is left.
				// Example with start A and list [B->C, A->B]: pass 1 skips B->C and writes A->B;
				// pass 2 writes B->C; the list is then empty.
				while (!allProcessed && filterTables.Count > 0)
				{
					allProcessed = true;
					List<BXFrom> newFilterTables = new List<BXFrom>();
					foreach (BXFrom bxFrom in filterTables)
					{
						if (processedTables.Contains(string.Format("{0}.{1}", bxFrom.TableFrom, bxFrom.TableAliasFrom)))
						{
							// Writing a join may make another pending join reachable, so another
							// pass is needed.
							allProcessed = false;
							// Produces e.g. " INNER JOIN C c ON (b.FieldFrom = c.FieldTo)": the
							// join type comes first, and the source alias's FieldFrom is matched
							// to the target alias's FieldTo.
							stringBuilder.AppendLine(
								string.Format(" {5} {0} {1} ON ({4}.{2} = {1}.{3})", bxFrom.TableTo, bxFrom.TableAliasTo
									, bxFrom.FieldFrom, bxFrom.FieldTo, bxFrom.TableAliasFrom, bxFrom.JoinType));
							// Later joins in this same pass can already chain from this target,
							// because the list is updated mid-pass.
							processedTables.Add(string.Format("{0}.{1}", bxFrom.TableTo, bxFrom.TableAliasTo));
						}
						else
						{
							newFilterTables.Add(bxFrom);
						}
					}
					filterTables = newFilterTables;
				}
			}
			return stringBuilder.ToString();
		}
		#endregion

		/// <summary>
		/// Добавляет к фильтру добавочные условия. Например, для каждого типа хранилища данных можно указать условия WHERE, 
		/// основанные на, например, правах доступа к элементам текущего пользователя 
		/// и вериваниях типа таблиц (секционированные, несекционированные)
		/// </summary>
		/// <param name="filter"></param>
		/// <param name="customCoditions"></param>
		/// <returns></returns>
		public static string BuildCustomConditionsForList(IBXFilter filter, IDictionary<string, string> customCoditions)
		{
			if (filter == null)
				throw new ArgumentNullException("filter");

			// A null or empty map adds no conditions, and the method returns an empty string.
			if (customCoditions == null || customCoditions.Count == 0)
				return string.Empty;

			StringBuilder result = new StringBuilder();
			string filterCombiningString = GetCombiningString(filter);

			// The key for element-section conditions is the two table names joined by a dot. It is
			// tested first, so when both this key and the element-table key exist, only this
			// branch runs and the element-table conditions are folded into it.
			string SectionEleement = BXIBlockElement.BXInfoBlockElementSection.Fields.FieldsTable + "." + BXIBlockElement.Fields.FieldsTable;
			if (customCoditions.ContainsKey(SectionEleement))
			{
				// A non-null IncludeParentSections item switches to a hand-built join chain that
				// matches elements lying in a section or in any section nested inside it.
				var isIncludeParentSections = filter.SearchItem(BXIBlockElement.Fields.IncludeParentSections);
				//Если должны быть включены вложенные разделы
				if (isIncludeParentSections != null)
				{
					System.Text.StringBuilder innerSectionBody = new System.Text.StringBuilder();
					bool isFirstLine = true;
					string lastSectionsTableAlias = string.Empty;
					// Walks the joins for this key and uses only those that start at the
					// element-section table. The first one also writes the FROM, using its source
					// alias.
					foreach (Nordenex.DataLayer.BXFrom tab in filter.FilterTables[SectionEleement])
					{
						if (tab.TableFrom.Equals(BXIBlockElement.BXInfoBlockElementSection.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
						{
							if (isFirstLine)
							{
								innerSectionBody.AppendLine(string.Format("FROM {0} {1}",
											BXIBlockElement.BXInfoBlockElementSection.Fields.FieldsTable, tab.TableAliasFrom));

							}
							if (tab.TableTo.Equals(BXIBlockSection.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
							{
								// The section table is joined twice. Alias plus "1" is the
								// element's own section, reached through the link fields. The
								// plain alias ranges over every section of the same info block.
								// With alias s this gives "s1" joined on the link and "s" joined
								// on s1.IBlockId = s.IBlockId.
								innerSectionBody.AppendLine(string.Format("\tINNER JOIN {0} {1}1 ON ({4}.{2} = {1}1.{3})",
									tab.TableTo, tab.TableAliasTo, tab.FieldFrom, tab.FieldTo, tab.TableAliasFrom));
								innerSectionBody.AppendLine(string.Format("\tINNER JOIN {0} {1} ON ({1}1.IBlockId = {1}.IBlockId)",
											tab.TableTo, tab.TableAliasTo));
								// Remembered so that the margin test and the SectionId rewrite
								// below refer to the outer section copy.
								lastSectionsTableAlias = tab.TableAliasTo;
							}
							else
							{
								innerSectionBody.AppendLine(string.Format("\tINNER JOIN {0} {1} ON ({4}.{2} = {1}.{3})",
									tab.TableTo, tab.TableAliasTo, tab.FieldFrom, tab.FieldTo, tab.TableAliasFrom));
							}
							isFirstLine = false;

						}
					}
					string elementConditions = customCoditions.ContainsKey(Nordenex.IBlock.BXIBlockElement.Fields.FieldsTable) ? customCoditions[Nordenex.IBlock.BXIBlockElement.Fields.FieldsTable] : string.Empty;
					string lastSectionsIdQ = lastSectionsTableAlias + ".ID";
					// Rewrites elm_ibeis.SectionId, bare or bracketed, in the element conditions
					// to the outer section's ID. A section filter then compares against the
					// enclosing section rather than the element's direct one.
					elementConditions = elementConditions.Replace("elm_ibeis.SectionId", string.Format("{0}.ID", lastSectionsTableAlias));
					elementConditions = elementConditions.Replace("elm_ibeis.[SectionId]", string.Format("{0}.ID", lastSectionsTableAlias));
					// The WHERE keeps rows where the element's section s1 lies inside section s by
					// nested-set margins: s1.LeftMargin >= s.LeftMargin and s1.RightMargin <=
					// s.RightMargin. For s with margins 10..20, a child with margins 12..15 passes
					// and a section with margins 21..24 does not. The element-section condition
					// and the element conditions follow, each joined with " AND " only when it is
					// non-empty.
					result.Append(string.Format("{0} IN (SELECT elm_{1} {2} WHERE {3}{4}{5}) ",
						BXIBlockElement.Fields.ID.QueryName, //{0}
						BXIBlockElement.BXInfoBlockElementSection.Fields.ElementId.QueryName, //{1}
						innerSectionBody.ToString(), //{2}
                        string.Format("{0}1.LeftMargin >= {0}.LeftMargin AND {0}1.RightMargin <= {0}.RightMargin", lastSectionsTableAlias),//{3}
						!string.IsNullOrEmpty(customCoditions[SectionEleement]) ? " AND " + customCoditions[SectionEleement] : string.Empty, //{4}
						!string.IsNullOrEmpty(elementConditions) ? " AND " + elementConditions : string.Empty //{5}
						));					
				}
				else
				{
					// Without nested sections, the subquery FROM comes from BuildFrom over the
					// element-section joins, anchored on the element-section scheme. The
					// element-section condition forms the WHERE, and any element conditions are
					// ANDed onto it.
					string elementConditions = customCoditions.ContainsKey(Nordenex.IBlock.BXIBlockElement.Fields.FieldsTable) ? customCoditions[Nordenex.IBlock.BXIBlockElement.Fields.FieldsTable] : string.Empty;
					result.Append(string.Format("{0} IN (SELECT elm_{1} {2} WHERE {3}{4}) ",
						BXIBlockElement.Fields.ID.QueryName,
						BXIBlockElement.BXInfoBlockElementSection.Fields.ElementId.QueryName,
						BuildFrom(SectionEleement, BXIBlockElement.BXInfoBlockElementSection.Fields, filter),
						customCoditions[SectionEleement],
						!string.IsNullOrEmpty(elementConditions) ? " AND " + elementConditions : string.Empty
						)); 
				}
			}
			else if (customCoditions.ContainsKey(BXIBlockElement.Fields.FieldsTable))
			{
				// This branch runs only when there is no element-section key, so the element-table
				// conditions are the sole custom conditions.
				var isIncludeParentSections = filter.SearchItem(BXIBlockElement.Fields.IncludeParentSections);
				if (isIncludeParentSections != null)
				{
					System.Text.StringBuilder innerSectionBody = new System.Text.StringBuilder();
					bool isFirstLine = true;
					string lastSectionsTableAlias = "";
					// Builds the same nested chain from the joins under the element-table key,
					// using those that start at the element table. Here the FROM names the
					// element-section table with the join's target alias.
					foreach (Nordenex.DataLayer.BXFrom tab in filter.FilterTables[BXIBlockElement.Fields.FieldsTable])
					{
						if (tab.TableFrom.Equals(BXIBlockElement.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
						{
							if (isFirstLine)
							{
								innerSectionBody.AppendLine(string.Format("FROM {0} {1}",
											BXIBlockElement.BXInfoBlockElementSection.Fields.FieldsTable, tab.TableAliasTo));

							}
							if (tab.TableTo.Equals(BXIBlockElement.BXInfoBlockElementSection.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
							{
								// Rather than the join's own fields, the section scheme's table
								// and alias are used, linked by SectionId = ID from the
								// element-section alias. The second copy again ranges over all
								// sections in the same info block.
								innerSectionBody.AppendLine(string.Format("\tINNER JOIN {0} {1}1 ON ({4}.{2} = {1}1.{3})", 
									BXIBlockSection.Fields.FieldsTable, BXIBlockSection.Fields.FieldsTableAlias, 
										"SectionId",
										"ID", tab.TableAliasTo));
								innerSectionBody.AppendLine(string.Format("\tINNER JOIN {0} {1} ON ({1}1.IBlockId = {1}.IBlockId)",
											BXIBlockSection.Fields.FieldsTable, BXIBlockSection.Fields.FieldsTableAlias));
								lastSectionsTableAlias = BXIBlockSection.Fields.FieldsTableAlias;
							}
							else
							{
								innerSectionBody.AppendLine(string.Format("\tINNER JOIN {0} {1} ON ({4}.{2} = {1}.{3})",
									tab.TableTo, tab.TableAliasTo, tab.FieldFrom, tab.FieldTo, tab.TableAliasFrom));
							}
							isFirstLine = false;

						}
					}
					string elementConditions = customCoditions.ContainsKey(Nordenex.IBlock.BXIBlockElement.Fields.FieldsTable) ? customCoditions[Nordenex.IBlock.BXIBlockElement.Fields.FieldsTable] : "";
					string lastSectionsIdQ = lastSectionsTableAlias + ".ID";
					elementConditions = elementConditions.Replace("elm_ibeis.SectionId", lastSectionsIdQ);
					elementConditions = elementConditions.Replace("elm_ibeis.[SectionId]", lastSectionsIdQ);
					// Applies the same margin containment test as the section-element branch,
					// followed by the rewritten element conditions.
					result.Append(string.Format("{0} IN (SELECT elm_{1} {2} WHERE {3}{4}) ",
						BXIBlockElement.Fields.ID.QueryName, //{0}
						BXIBlockElement.BXInfoBlockElementSection.Fields.ElementId.QueryName, //{1}
						innerSectionBody.ToString(), //{2}
						string.Format("{0}1.LeftMargin >= {0}.LeftMargin AND {0}1.RightMargin <= {0}.RightMargin", lastSectionsTableAlias),//{3}
						!string.IsNullOrEmpty(elementConditions) ? " AND " + elementConditions : "" //{4}
						));
				}
				else
				{
					// Without nested sections, BuildFrom for the element-table key, anchored on
					// the element-section scheme, supplies the FROM, and the element conditions
					// form the entire WHERE.
					result.Append(string.Format("{0} IN (SELECT elm_{1} {2} WHERE {3}) ", 
						BXIBlockElement.Fields.ID.QueryName,
						BXIBlockElement.BXInfoBlockElementSection.Fields.ElementId.QueryName,
						BuildFrom(BXIBlockElement.Fields.FieldsTable, BXIBlockElement.BXInfoBlockElementSection.Fields, filter),
						customCoditions[BXIBlockElement.Fields.FieldsTable])); 
				}
			}

			// Returns an empty string when the map has neither key.
			return result.ToString();
		}

		/// <summary>
		/// Добавляет к фильтру добавочные условия. Например, для каждого типа хранилища данных можно указать условия WHERE, 
		/// основанные на, например, правах доступа к элементам текущего пользователя 
		/// и вериваниях типа таблиц (секционированные, несекционированные)
		/// </summary>
		/// <param name="filter"></param>
		/// <param name="customCoditions"></param>
		/// <returns></returns>
		public static string BuildCustomConditionsForCount(IBXFilter filter, IDictionary<string, string> customCoditions)
		{
			// Follows the same branching as BuildCustomConditionsForList, but appends each
			// subquery with a line break and puts tabs into some formats, so the produced SQL
			// differs only in whitespace.
			if (filter == null)
				throw new ArgumentNullException("filter");

			if (customCoditions == null || customCoditions.Count == 0)
				return string.Empty;

			StringBuilder result = new StringBuilder();
			string filterCombiningString = GetCombiningString(filter);

			string SectionEleement = BXIBlockElement.BXInfoBlockElementSection.Fields.FieldsTable + "." + BXIBlockElement.Fields.FieldsTable;
			if (customCoditions.ContainsKey(SectionEleement))
			{
				var isIncludeParentSections = filter.SearchItem(BXIBlockElement.Fields.IncludeParentSections);
				// Read before the branch, so the non-nested case below can also AND the element
				// conditions onto the element-section condition.
				string elementConditions = customCoditions.ContainsKey(Nordenex.IBlock.BXIBlockElement.Fields.FieldsTable) ? customCoditions[Nordenex.IBlock.BXIBlockElement.Fields.FieldsTable] : string.Empty;
				//Если должны быть включены вложенные разделы
				if (isIncludeParentSections != null)
				{
					System.Text.StringBuilder innerSectionBody = new System.Text.StringBuilder();
					bool isFirstLine = true;
					string lastSectionsTableAlias = "";
					foreach (Nordenex.DataLayer.BXFrom tab in filter.FilterTables[SectionEleement])
					{
						if (tab.TableFrom.Equals(BXIBlockElement.BXInfoBlockElementSection.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
						{
							if (isFirstLine)
							{
								innerSectionBody.AppendLine(string.Format("FROM {0} {1}",
											BXIBlockElement.BXInfoBlockElementSection.Fields.FieldsTable, tab.TableAliasFrom));

							}
							if (tab.TableTo.Equals(BXIBlockSection.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
							{
								innerSectionBody.AppendLine(string.Format("\tINNER JOIN {0} {1}1 ON ({4}.{2} = {1}1.{3})",
									tab.TableTo, tab.TableAliasTo, tab.FieldFrom, tab.FieldTo, tab.TableAliasFrom));
								innerSectionBody.AppendLine(string.Format("\tINNER JOIN {0} {1} ON ({1}1.IBlockId = {1}.IBlockId)",
											tab.TableTo, tab.TableAliasTo));
								lastSectionsTableAlias = tab.TableAliasTo;
							}
							else
							{
								innerSectionBody.AppendLine(string.Format("\tINNER JOIN {0} {1} ON ({4}.{2} = {1}.{3})",
									tab.TableTo, tab.TableAliasTo, tab.FieldFrom, tab.FieldTo, tab.TableAliasFrom));
							}
							isFirstLine = false;

						}
					}
					// In this nested-sections case the element-section condition and the element
					// conditions are appended after the margin test.
					elementConditions = elementConditions.Replace("elm_ibeis.SectionId", string.Format("{0}.ID", lastSectionsTableAlias));
					elementConditions = elementConditions.Replace("elm_ibeis.[SectionId]", string.Format("{0}.ID", lastSectionsTableAlias));
					result.AppendLine(string.Format("{0} IN (SELECT elm_{1}\t{2} WHERE {3}{4}{5}) ",
						BXIBlockElement.Fields.ID.QueryName, //{0}
						BXIBlockElement.BXInfoBlockElementSection.Fields.ElementId.QueryName, //{1}
						innerSectionBody.ToString(), //{2}
						string.Format("{0}1.LeftMargin >= {0}.LeftMargin AND {0}1.RightMargin <= {0}.RightMargin", lastSectionsTableAlias),//{3}
						!string.IsNullOrEmpty(customCoditions[SectionEleement]) ? " AND " + customCoditions[SectionEleement] : "", //{4}
						!string.IsNullOrEmpty(elementConditions) ? " AND " + elementConditions : string.Empty //{5}
						));
				}
				else
				{
					// Subquery FROM from BuildFrom. The element-section condition is the WHERE,
					// and the element conditions are appended when present.
					result.AppendLine(string.Format("{0} IN (SELECT elm_{1} {2}\tWHERE {3}{4}) ",
						BXIBlockElement.Fields.ID.QueryName,
						BXIBlockElement.BXInfoBlockElementSection.Fields.ElementId.QueryName,
						BuildFrom(SectionEleement, BXIBlockElement.BXInfoBlockElementSection.Fields, filter),
						customCoditions[SectionEleement],
						!string.IsNullOrEmpty(elementConditions) ? " AND " + elementConditions : string.Empty));
				}
			}
			else if (customCoditions.ContainsKey(BXIBlockElement.Fields.FieldsTable))
			{
				// Element-table-only case. The nested variant links the section scheme by
				// SectionId = ID and tests margins, as in the list builder.
				var isIncludeParentSections = filter.SearchItem(BXIBlockElement.Fields.IncludeParentSections);
				if (isIncludeParentSections != null)
				{
					System.Text.StringBuilder innerSectionBody = new System.Text.StringBuilder();
					bool isFirstLine = true;
					string lastSectionsTableAlias = "";
					// Uses only joins that leave the element table. The first such join opens the
					// FROM on the element-section table with its target alias.
					foreach (Nordenex.DataLayer.BXFrom tab in filter.FilterTables[BXIBlockElement.Fields.FieldsTable])
					{
						if (tab.TableFrom.Equals(BXIBlockElement.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
						{
							if (isFirstLine)
							{
								innerSectionBody.AppendLine(string.Format("FROM {0} {1}",
											BXIBlockElement.BXInfoBlockElementSection.Fields.FieldsTable, tab.TableAliasTo));

							}
							if (tab.TableTo.Equals(BXIBlockElement.BXInfoBlockElementSection.Fields.FieldsTable, StringComparison.InvariantCultureIgnoreCase))
							{
								innerSectionBody.AppendLine(string.Format("\tINNER JOIN {0} {1}1 ON ({4}.{2} = {1}1.{3})",
									BXIBlockSection.Fields.FieldsTable, BXIBlockSection.Fields.FieldsTableAlias,
										"SectionId",
										"ID", tab.TableAliasTo));
								innerSectionBody.AppendLine(string.Format("\tINNER JOIN {0} {1} ON ({1}1.IBlockId = {1}.IBlockId)",
											BXIBlockSection.Fields.FieldsTable, BXIBlockSection.Fields.FieldsTableAlias));
								lastSectionsTableAlias = BXIBlockSection.Fields.FieldsTableAlias;
							}
							else
							{
								innerSectionBody.AppendLine(string.Format("\tINNER JOIN {0} {1} ON ({4}.{2} = {1}.{3})",
									tab.TableTo, tab.TableAliasTo, tab.FieldFrom, tab.FieldTo, tab.TableAliasFrom));
							}
							isFirstLine = false;

						}
					}
					string elementConditions = customCoditions.ContainsKey(Nordenex.IBlock.BXIBlockElement.Fields.FieldsTable) ? customCoditions[Nordenex.IBlock.BXIBlockElement.Fields.FieldsTable] : string.Empty;
					string lastSectionsIdQ = lastSectionsTableAlias + ".ID";
					// Points section references in the element conditions at the outer section
					// copy, so the margin test covers descendant sections.
					elementConditions = elementConditions.Replace("elm_ibeis.SectionId", string.Format("{0}.ID", lastSectionsTableAlias));
					elementConditions = elementConditions.Replace("elm_ibeis.[SectionId]", string.Format("{0}.ID", lastSectionsTableAlias));
					result.AppendLine(string.Format("{0} IN (SELECT elm_{1} {2} WHERE {3}{4}) ",
						BXIBlockElement.Fields.ID.QueryName, //{0}
						BXIBlockElement.BXInfoBlockElementSection.Fields.ElementId.QueryName, //{1}
						innerSectionBody.ToString(), //{2}
						string.Format("{0}1.LeftMargin >= {0}.LeftMargin AND {0}1.RightMargin <= {0}.RightMargin", lastSectionsTableAlias),//{3}
						!string.IsNullOrEmpty(elementConditions) ? " AND " + elementConditions : string.Empty //{4}
						));

				}
				else
				{
					// Plain case: BuildFrom anchored on the element-section scheme, with the
					// element conditions as the whole WHERE.
					result.AppendLine(string.Format("{0} IN (SELECT elm_{1} {2} WHERE {3}) ",
						BXIBlockElement.Fields.ID.QueryName,
						BXIBlockElement.BXInfoBlockElementSection.Fields.ElementId.QueryName,
						BuildFrom(BXIBlockElement.Fields.FieldsTable,
						BXIBlockElement.BXInfoBlockElementSection.Fields, filter),
						customCoditions[BXIBlockElement.Fields.FieldsTable]));
				}
			}

			// Empty when neither key was in the map.
			return result.ToString();
		}

		/// <summary>
		/// Производит фильтрацию по Guid прав доступа к элементам инфоблока
		/// </summary>
		/// <param name="field"></param>
		/// <param name="operation"></param>
		/// <param name="value"></param>
		/// <returns></returns>
		public static BXCalculatedFieldFilterResult BuildCheckPermissionsCondition(BXCalculatedField<BXIBlockElement.Scheme> field, BXSqlFilterOperators operation, object value)
		{
			BXCalculatedFieldFilterResult result;
			// Both stay null when no restriction applies, which tells the caller that nothing
			// needs to be added.
			string filter = null;
			SqlParameter[] parameters = null;

			//Получаем ключ текущего пользователя (0, если не установлен)
			int userId = 0;
			// Anonymous requests keep userId 0. The identity is read as a BXIdentity to get its
			// Id.
			if ((HttpContext.Current.User.Identity as BXIdentity).IsAuthenticated)
				userId = (HttpContext.Current.User.Identity as BXIdentity).Id;
			
			//Получаем значение прав доступа
			string[] accessFlags = new string[] {"IBlockRead"};
			// Access flags default to IBlockRead. Only a string array passed as value replaces
			// them.
			if (value != null && value is string[])
				accessFlags = (string[])value;

			bool isSetForAll;
			// Returns the info-block IDs the user may access with these flags, and sets
			// isSetForAll when access is granted for all of them.
			int[] iblocks = IBlock.BXIBlock.GetAllowedIBlocksList(userId, accessFlags, out isSetForAll);

			// Access granted for all leaves the filter null. A non-empty list builds an IN test on
			// the scheme's IBlockId column; for [3, 7] this is an IN over those two IDs, with its
			// text taken under the empty key and its SQL parameters passed along. An empty list
			// yields "1 = 2", which matches no rows.
			if (!isSetForAll)
				if (iblocks.Length > 0)
				{
					BXFilterItem internalFilter = new BXFilterItem(@field.Scheme.IBlockId, BXSqlFilterOperators.In, iblocks);
					filter = internalFilter.FilterString[string.Empty];
					parameters = internalFilter.FilterParameter;
				}
				else
					filter = "1 = 2";

			result = new BXCalculatedFieldFilterResult()
					 {
                         FilterString = filter,
						 SqlParameters = parameters,
					 };
			return result;
		}

	}
}
