/*
 * Translates a tree of tag conditions into SQL WHERE text plus parameters. A
 * BXContentTagFilterItem leaf maps one field, operator and value to a column expression through
 * BXSqlFilter. It appends that filter's text and parameters to the shared builder and collection.
 * A BXContentTagGroupFilter wraps each non-empty child in parentheses and joins the children with
 * AND or OR, recursing through nested groups. The caller's count column and last-update flag pass
 * unchanged down to every leaf.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Data;
using System.Data.SqlClient;

using Nordenex.DataLayer;

namespace Nordenex.Search
{
	public sealed class BXContentTagFilterItem : BXContentTagFilter
	{
		BXContentTagField field;
		BXSqlFilterOperators operation;
		object value;

        public BXContentTagFilterItem(BXContentTagField field, BXSqlFilterOperators operation, object value)
        {
            this.field = field;
            this.operation = operation;
            this.value = value;
        }

		internal override void MakeWhere(
			StringBuilder command, SqlParameterCollection parameters, string countField,
			bool aggregateLastUpdate)
		{
			BXSqlFilter filter;
			switch (field)
			{
				case BXContentTagField.Id:
					filter = new BXSqlFilter("tt.id", operation, value, SqlDbType.Int);
					break;
				case BXContentTagField.Name:
					string name;
					// A null value or a name that NormalizeTag rejects writes nothing. CheckEmpty
					// reports the same case, so the parent group skips this leaf and no empty "()"
					// appears.
					if (value == null || (name = BXContentTag.NormalizeTag(value.ToString())) == null)
						return;
					filter = new BXSqlFilter("tt.nameLower", operation, name, SqlDbType.NVarChar);
					break;
				case BXContentTagField.Status:
					filter = new BXSqlFilter("tt.status", operation, value, SqlDbType.Int);
					break;
				case BXContentTagField.TagCount:
					// The count column is not fixed here; the caller's countField text is used as
					// the compared expression.
					filter = new BXSqlFilter(countField, operation, value, SqlDbType.Int);
					break;
				case BXContentTagField.LastUpdate:
					// With aggregateLastUpdate the value is compared to the latest c.contentDate
					// of the group; otherwise it is compared to the current server time.
					filter = new BXSqlFilter(aggregateLastUpdate ? "MAX(c.contentDate)" : "GETDATE()",
						operation, value, SqlDbType.DateTime);
					break;
				default:
					return;
			}
			command.Append(filter.FilterString);
			parameters.AddRange(filter.FilterParameter);
		}

		/// <summary>
		/// A leaf counts as non-empty, except a name condition for which MakeWhere appends nothing.
		/// </summary>
		internal override bool CheckEmpty()
		{
			return field == BXContentTagField.Name
				&& (value == null || BXContentTag.NormalizeTag(value.ToString()) == null);
		}
	}

	public sealed class BXContentTagGroupFilter : BXContentTagFilter
	{
		List<BXContentTagFilter> items;
		BXFilterExpressionCombiningLogic logic;

		public BXContentTagGroupFilter(BXFilterExpressionCombiningLogic logic)
		{
			this.logic = logic;
		}

		public BXContentTagGroupFilter(BXFilterExpressionCombiningLogic logic, IEnumerable<BXContentTagFilter> items)
			: this(logic)
		{
			this.items = new List<BXContentTagFilter>(items);
		}

		public BXContentTagGroupFilter(BXFilterExpressionCombiningLogic logic, params BXContentTagFilter[] items)
			: this(logic, (IEnumerable<BXContentTagFilter>)items)
		{ }

		public void Add(BXContentTagFilter item)
		{
			(items ?? (items = new List<BXContentTagFilter>())).Add(item);
		}

		/// <summary>
		/// Null and empty items are skipped. The operator goes only between written items, with no spaces,
		/// e.g. "(a)AND(b)". The parentheses keep the tokens apart.
		/// </summary>
		internal override void MakeWhere(
			StringBuilder command, SqlParameterCollection parameters, string countField, bool aggregateLastUpdate)
		{
			// A group built with only the logic constructor and never given an Add call has a null
			// list and writes nothing.
			if (items == null)
				return;
			bool first = true;
			foreach (var item in items)
				if (item != null && !item.CheckEmpty())
				{
					if (!first)
					{
						// Any logic value other than Or joins with AND.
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
					else first = false;
					command.Append("(");
					item.MakeWhere(command, parameters, countField, aggregateLastUpdate);
					command.Append(")");
				}
		}

		internal override bool CheckEmpty()
		{
			if (items != null && items.Count > 0)
				foreach (var item in items)
					if (item != null && !item.CheckEmpty())
						return false;
			return true;
		}
	}
}
