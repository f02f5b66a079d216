using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Базовый класс фильтров: набор условий, объединяемых логикой наследника.
	/// </summary>
	[Serializable]
	public abstract class BXFilterBase : IBXFilter
	{
		private List<IBXFilterItem> items = new List<IBXFilterItem>();
		[NonSerialized]
		private BXFilterCustomConditionBuilder customConditionBuilder;

		#region Конструкторы

		protected BXFilterBase()
		{
		}

		/// <summary>
		/// Builds the items from a form filter: each name is looked up in the scheme (dotted paths
		/// and "@" custom fields included); names the scheme does not know are skipped.
		/// </summary>
		protected BXFilterBase(BXFormFilter filter, BXSchemeBase scheme)
		{
			if (filter == null)
				return;
			if (scheme == null)
				throw new ArgumentNullException("scheme");

			foreach (BXFormFilterItem formItem in filter)
			{
				if (formItem == null || string.IsNullOrEmpty(formItem.filterName))
					continue;
				BXSchemeFieldBase field = scheme.SearchField(formItem.filterName);
				if (field == null)
					continue;
				items.Add(new BXFilterItem(field, formItem.filterOperator, formItem.filterValue));
			}
		}

		protected BXFilterBase(IBXFilterItem filterLeft, IBXFilterItem filterRight)
		{
			Add(filterLeft);
			Add(filterRight);
		}

		protected BXFilterBase(params IBXFilterItem[] items)
		{
			if (items != null)
				foreach (IBXFilterItem item in items)
					Add(item);
		}

		protected BXFilterBase(BXFilterCollection filter)
		{
			if (filter != null)
				foreach (IBXFilterItem item in filter)
					Add(item);
		}

		#endregion

		/// <summary>
		/// Null items are ignored, so optional conditions can be passed as null.
		/// </summary>
		public void Add(IBXFilterItem item)
		{
			if (item != null)
				items.Add(item);
		}

		public abstract BXFilterExpressionCombiningLogic GetFilterExpressionCombiningLogic();

		private string CombiningString
		{
			get { return GetFilterExpressionCombiningLogic() == BXFilterExpressionCombiningLogic.Or ? " OR " : " AND "; }
		}

		#region IBXFilterItem

		/// <summary>
		/// Conditions of the items are grouped by key; each group is joined by the filter's logic
		/// and put in parentheses.
		/// </summary>
		public Dictionary<string, string> FilterString
		{
			get
			{
				Dictionary<string, StringBuilder> groups = new Dictionary<string, StringBuilder>();
				List<string> order = new List<string>();
				string combining = CombiningString;
				foreach (IBXFilterItem item in items)
				{
					foreach (KeyValuePair<string, string> pair in item.FilterString)
					{
						if (string.IsNullOrEmpty(pair.Value))
							continue;
						StringBuilder sb;
						if (!groups.TryGetValue(pair.Key, out sb))
						{
							groups[pair.Key] = sb = new StringBuilder();
							order.Add(pair.Key);
						}
						else
							sb.Append(combining);
						sb.Append(pair.Value);
					}
				}

				Dictionary<string, string> result = new Dictionary<string, string>();
				foreach (string key in order)
					result[key] = "(" + groups[key].ToString() + ")";
				return result;
			}
		}

		public Dictionary<string, List<BXFrom>> FilterTables
		{
			get
			{
				Dictionary<string, List<BXFrom>> result = new Dictionary<string, List<BXFrom>>();
				foreach (IBXFilterItem item in items)
				{
					foreach (KeyValuePair<string, List<BXFrom>> pair in item.FilterTables)
					{
						List<BXFrom> list;
						if (!result.TryGetValue(pair.Key, out list))
							result[pair.Key] = list = new List<BXFrom>();
						foreach (BXFrom from in pair.Value)
							if (!list.Contains(from))
								list.Add(from);
					}
				}
				return result;
			}
		}

		public SqlParameter[] FilterParameter
		{
			get
			{
				List<SqlParameter> result = new List<SqlParameter>();
				foreach (IBXFilterItem item in items)
					result.AddRange(item.FilterParameter);
				return result.ToArray();
			}
		}

		public string FilterKey
		{
			get { return string.Empty; }
		}

		public KeyValuePair<BXSqlFilterOperators, object>? SearchItem(BXSchemeFieldBase field)
		{
			foreach (IBXFilterItem item in items)
			{
				KeyValuePair<BXSqlFilterOperators, object>? result = item.SearchItem(field);
				if (result != null)
					return result;
			}
			return null;
		}

		public string GetRawFilterString()
		{
			StringBuilder sb = new StringBuilder();
			string combining = CombiningString;
			foreach (IBXFilterItem item in items)
			{
				string raw = item.GetRawFilterString();
				if (string.IsNullOrEmpty(raw))
					continue;
				if (sb.Length > 0)
					sb.Append(combining);
				sb.Append(raw);
			}
			return sb.Length > 0 ? "(" + sb.ToString() + ")" : string.Empty;
		}

		#endregion

		#region IBXFilter

		public void SetCustomConditionBuilder(BXFilterCustomConditionBuilder builder)
		{
			customConditionBuilder = builder;
		}

		/// <summary>
		/// The root condition, followed by the conditions kept under the other keys: the custom
		/// builder turns those into SQL when one is set, otherwise each becomes a sub-query over
		/// its joins.
		/// </summary>
		public string GetConditionString()
		{
			Dictionary<string, string> strings = FilterString;
			string combining = CombiningString;
			StringBuilder result = new StringBuilder();

			string root;
			if (strings.TryGetValue(string.Empty, out root) && !string.IsNullOrEmpty(root))
				result.Append(root);

			Dictionary<string, string> custom = new Dictionary<string, string>();
			foreach (KeyValuePair<string, string> pair in strings)
				if (pair.Key.Length != 0 && !string.IsNullOrEmpty(pair.Value))
					custom[pair.Key] = pair.Value;

			if (custom.Count > 0)
			{
				string customString;
				if (customConditionBuilder != null)
					customString = customConditionBuilder(this, custom);
				else
				{
					Dictionary<string, List<BXFrom>> tables = FilterTables;
					StringBuilder sb = new StringBuilder();
					foreach (KeyValuePair<string, string> pair in custom)
					{
						if (sb.Length > 0)
							sb.Append(combining);
						List<BXFrom> joins;
						tables.TryGetValue(pair.Key, out joins);
						sb.Append(BuildSubQuery(joins, pair.Value));
					}
					customString = sb.ToString();
				}

				if (!string.IsNullOrEmpty(customString))
				{
					if (result.Length > 0)
						result.Append(combining);
					result.Append(customString);
				}
			}

			return result.ToString();
		}

		/// <summary>
		/// The joins come innermost first; the last one starts at the root table, so the
		/// sub-query selects the joined key and the root column is tested with IN.
		/// </summary>
		private static string BuildSubQuery(List<BXFrom> joins, string condition)
		{
			if (joins == null || joins.Count == 0)
				return condition;

			BXFrom outer = joins[joins.Count - 1];
			StringBuilder sb = new StringBuilder();
			sb.AppendFormat("{0}.{1} IN (SELECT {2}.{3} FROM {4} {2}", outer.TableAliasFrom, outer.FieldFrom, outer.TableAliasTo, outer.FieldTo, outer.TableTo);
			for (int i = joins.Count - 2; i >= 0; i--)
			{
				BXFrom join = joins[i];
				sb.AppendFormat(" {0} {1} {2} ON ({3}.{4} = {2}.{5})", join.JoinType, join.TableTo, join.TableAliasTo, join.TableAliasFrom, join.FieldFrom, join.FieldTo);
			}
			sb.Append(" WHERE ").Append(condition).Append(")");
			return sb.ToString();
		}

		/// <summary>
		/// Leaf conditions of this filter and of every nested filter.
		/// </summary>
		public IBXFilterItem[] GetFilterItems()
		{
			List<IBXFilterItem> result = new List<IBXFilterItem>();
			foreach (IBXFilterItem item in items)
			{
				IBXFilter nested = item as IBXFilter;
				if (nested != null)
					result.AddRange(nested.GetFilterItems());
				else
					result.Add(item);
			}
			return result.ToArray();
		}

		#endregion
	}
}
