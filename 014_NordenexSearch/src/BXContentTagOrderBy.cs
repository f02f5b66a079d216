/*
 * Holds an ordered list of tag fields with sort directions and turns it into an ORDER BY clause.
 * Entries come from a parsed text expression, from explicit pairs or from Add. BuildSql writes
 * them in list order, so the first entry is the primary sort key.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Nordenex.DataLayer;

namespace Nordenex.Search
{
	public sealed class BXContentTagOrderBy : List<KeyValuePair<BXContentTagField, BXOrderByDirection>>
	{
		public BXContentTagOrderBy() { }

		public BXContentTagOrderBy(string expression)
			: this()
		{
			var ex = BXDatabaseHelper.ConvertOrderBy(expression);
			// Keys match field names case-insensitively, and unknown keys are skipped. Only a
			// value equal to DESC, in any case, gives descending; anything else gives ascending.
			// For example, the pair ("TagCount", "desc") adds (TagCount, Desc), which BuildSql
			// writes as "[tagCount] DESC".
			foreach (KeyValuePair<string, string> item in (Dictionary<string, string>)ex)
			{
				BXContentTagField field;
				switch (item.Key.ToLowerInvariant())
				{
					case "id":
						field = BXContentTagField.Id;
						break;
					case "name":
						field = BXContentTagField.Name;
						break;
					case "status":
						field = BXContentTagField.Status;
						break;
					case "tagcount":
						field = BXContentTagField.TagCount;
						break;
					case "lastupdate":
						field = BXContentTagField.LastUpdate;
						break;
					default:
						continue;
				}
				Add(field, String.Equals(item.Value, "DESC", StringComparison.OrdinalIgnoreCase)
					? BXOrderByDirection.Desc : BXOrderByDirection.Asc);
			}
		}

		public BXContentTagOrderBy(IEnumerable<KeyValuePair<BXContentTagField, BXOrderByDirection>> values)
			: base(values)
		{ }

		public BXContentTagOrderBy(params KeyValuePair<BXContentTagField, BXOrderByDirection>[] values)
			: this((IEnumerable<KeyValuePair<BXContentTagField, BXOrderByDirection>>)values)
		{ }

		public BXContentTagOrderBy(BXContentTagField field, BXOrderByDirection direction)
			: this()
		{
			Add(field, direction);
		}

		public void Add(BXContentTagField field, BXOrderByDirection direction)
		{
			Add(new KeyValuePair<BXContentTagField, BXOrderByDirection>(field, direction));
		}

		internal void BuildSql(StringBuilder q)
		{
			// An empty list writes nothing, not even ORDER BY.
			if (Count <= 0)
				return;
			q.Append("ORDER BY ");
			for (int i = 0; i < Count; i++)
			{
				if (i > 0)
					q.Append(", ");
				switch (this[i].Key)
				{
					case BXContentTagField.Id:
						q.Append("tt.id");
						break;
					case BXContentTagField.Name:
						q.Append("tt.nameLower");
						break;
					case BXContentTagField.Status:
						q.Append("tt.status");
						break;
					case BXContentTagField.TagCount:
						// Tag count and last update are sorted by bracketed result names rather
						// than by tt columns.
						q.Append("[tagCount]");
						break;
					case BXContentTagField.LastUpdate:
						q.Append("[lastUpdate]");
						break;
				}
				q.AppendLine(this[i].Value == BXOrderByDirection.Desc ? " DESC" : " ASC");
			}
		}
	}
}
