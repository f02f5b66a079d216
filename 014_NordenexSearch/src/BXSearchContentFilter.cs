/*
 * Builds SQL WHERE text and its parameters for search content from a tree of filters. Leaf items
 * look up their field in BXSearchContentManager.schema and let BXSqlFilter write the condition
 * against the "content." column. Groups join their children with AND or OR and wrap each child in
 * parentheses. CheckEmpty lets a group skip children that would write nothing. Form filters and
 * form filter items convert implicitly into groups and leaves.
 */
using System.Collections.Generic;
using Nordenex.DataLayer;
using Nordenex.Services;
using System.Data.SqlClient;
using System.Text;

namespace Nordenex.Search
{
	/// <summary>
	/// The constructor is internal, so only types in this assembly can derive from this class.
	/// </summary>
	public abstract class BXSearchContentFilter
	{
		/// <summary>
		/// Appends condition text to command and SQL parameters to parameters; the whole tree
		/// writes into the same builder and collection.
		/// </summary>
		internal abstract void MakeWhere(StringBuilder command, SqlParameterCollection parameters);

		/// <summary>
		/// True when the node would add no condition; groups use it to skip a child so that no
		/// empty "()" or extra AND/OR is written.
		/// </summary>
		internal abstract bool CheckEmpty();

		internal BXSearchContentFilter()
		{
		}

		public static implicit operator BXSearchContentFilter(BXFormFilterItem item)
		{
			return new BXSearchContentFilterItem(item);
		}

		public static implicit operator BXSearchContentFilter(BXFormFilter filter)
		{
			return new BXSearchContentGroupFilter(filter);
		}

		/// <summary>
		/// Returns null for a null id or an id missing from the manager's filter list; otherwise
		/// returns the registered filter.
		/// </summary>
		public static BXSearchContentFilter TryGetById(string filterId)
		{
			if (filterId == null)
				return null;

			SortedDictionary<string, BXSearchContentFilterInfo> list = BXSearchContentManager.GetFilterList();
			BXSearchContentFilterInfo info;
			if (list.TryGetValue(filterId, out info) == false)
				return null;

			return info.formFilter;
		}

		/// <summary>
		/// The filter holds when DateFrom &lt;= timestamp AND DateTo &gt;= timestamp; e.g. a record
		/// from 09:00 to 18:00 matches a 12:00 timestamp but not a 19:00 one.
		/// </summary>
		public static BXSearchContentFilter IsActive(System.DateTime timestamp)
		{
			BXSearchContentGroupFilter r = new BXSearchContentGroupFilter(BXFilterExpressionCombiningLogic.And);
			r.Add(new BXSearchContentFilterItem(BXSearchField.DateFrom, BXSqlFilterOperators.LessOrEqual, timestamp));
			r.Add(new BXSearchContentFilterItem(BXSearchField.DateTo, BXSqlFilterOperators.GreaterOrEqual, timestamp));
			return r;
		}
	}

	public sealed class BXSearchContentFilterItem : BXSearchContentFilter
	{
		private string field;
		private BXSqlFilterOperators operation;
		private object value;

		internal BXSearchContentFilterItem(string field, BXSqlFilterOperators operation, object value)
		{
			this.field = field;
			this.operation = operation;
			this.value = value;
		}

		/// <summary>
		/// The enum member name, from ToString, serves as the schema key.
		/// </summary>
		public BXSearchContentFilterItem(BXSearchField field, BXSqlFilterOperators operation, object value)
		{
			this.field = field.ToString();
			this.operation = operation;
			this.value = value;
		}

		public BXSearchContentFilterItem(BXFormFilterItem item)
		{
			field = item.filterName;
			operation = item.filterOperator;
			value = item.filterValue;
		}

		/// <summary>
		/// A field missing from the schema writes nothing; the column is qualified with the
		/// "content." alias, and its SQL type comes from the schema entry.
		/// </summary>
		internal override void MakeWhere(StringBuilder command, SqlParameterCollection parameters)
		{
			BXTableField tf;
			if (BXSearchContentManager.schema.TryGetValue(field, out tf) == false)
				return;

			BXSqlFilter filter = new BXSqlFilter("content." + tf.Name, operation, value, tf.Type.Value);

			command.Append(filter.FilterString);
			parameters.AddRange(filter.FilterParameter);
		}

		/// <summary>
		/// Only the field decides emptiness; the value is not checked, so an item with a null value
		/// still counts as non-empty.
		/// </summary>
		internal override bool CheckEmpty()
		{
			return BXSearchContentManager.schema.ContainsKey(this.field) == false;
		}
	}

	public sealed class BXSearchContentGroupFilter : BXSearchContentFilter
	{
		/// <summary>
		/// Stays null until Add or a list-taking constructor runs; every method treats null as an
		/// empty group.
		/// </summary>
		private List<BXSearchContentFilter> items;
		private BXFilterExpressionCombiningLogic logic;

		public BXSearchContentGroupFilter(BXFilterExpressionCombiningLogic logic)
		{
			this.logic = logic;
		}

		public BXSearchContentGroupFilter(BXFilterExpressionCombiningLogic logic, IEnumerable<BXSearchContentFilter> items)
			: this(logic)
		{
			this.items = new List<BXSearchContentFilter>(items);
		}

		public BXSearchContentGroupFilter(BXFilterExpressionCombiningLogic logic, params BXSearchContentFilter[] items)
			: this(logic, (IEnumerable<BXSearchContentFilter>)items)
		{
		}

		public BXSearchContentGroupFilter(BXFormFilter filter)
			: this(BXFilterExpressionCombiningLogic.And)
		{
			// A null form filter leaves items null, which gives an empty group; each element
			// becomes a leaf through the implicit conversion.
			items = filter != null ? filter.ConvertAll<BXSearchContentFilter>(input => input) : null;
		}

		public void Add(BXSearchContentFilter item)
		{
			(items ?? (items = new List<BXSearchContentFilter>())).Add(item);
		}

		/// <summary>
		/// Null and empty children are skipped before first is cleared, so no operator comes first;
		/// e.g. children a, empty, b with Or give "(a)OR(b)".
		/// </summary>
		internal override void MakeWhere(StringBuilder command, SqlParameterCollection parameters)
		{
			if (items == null)
				return;

			bool first = true;
			foreach (BXSearchContentFilter item in items)
			{
				if (item == null || item.CheckEmpty())
					continue;

				if (first == false)
				{
					switch (logic)
					{
						case BXFilterExpressionCombiningLogic.Or:
							command.Append("OR");
							break;
						default:
							command.Append("AND");
							break;
					}
				}
				else
					first = false;

				command.Append("(");
				item.MakeWhere(command, parameters);
				command.Append(")");
			}
		}

		/// <summary>
		/// A single non-empty child makes the group non-empty; a group holding only nulls or empty
		/// children counts as empty.
		/// </summary>
		internal override bool CheckEmpty()
		{
			if (items == null || items.Count == 0)
				return true;

			foreach (BXSearchContentFilter item in items)
				if (item != null && item.CheckEmpty() == false)
					return false;

			return true;
		}
	}
}
