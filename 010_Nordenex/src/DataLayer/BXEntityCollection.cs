/*
 * Exposes a list of entities as a DataTable, either in full or one page at a time, and forwards
 * SetValue and both Save overloads to each entry in list order.
 */
using System.Collections.Generic;
using System.Data;

namespace Nordenex.DataLayer
{
	public abstract class BXEntityCollection<EntityType, EntityCollectionType, EntryScheme> : List<EntityType>, IBXEntityCollection
		where EntityType : BXEntity<EntityType, EntityCollectionType, EntryScheme>, new()
		where EntityCollectionType : BXEntityCollection<EntityType, EntityCollectionType, EntryScheme>, new()
		where EntryScheme : BXScheme<EntryScheme>, new()
	{
		public BXEntityCollection() : base() {}
		public BXEntityCollection(IEnumerable<EntityType> list) : base(list) {}

		public virtual DataTable ToDataTable()
		{
			return ToDataTable(null);
		}
		public virtual DataTable ToDataTable(BXPagingOptions paging)
		{
			// Columns come only from the first entity's Values: an int "num" column, then one
			// column per key. Each key's column takes its type from Fields, or is a string when
			// Fields lacks that key. An empty collection gives a table with no columns.
			DataTable result = new DataTable();

			bool isFirst = true;
			// Holds the zero-based position in the whole collection, so "num" keeps the absolute
			// index even when earlier entries are skipped.
			int rowNum = -1;
			foreach (EntityType entity in this)
			{
				if (isFirst)
				{
					result.Columns.Add("num", typeof(int));
					foreach (KeyValuePair<string, object> pair in entity.Values)
					{
						if (BXEntity<EntityType, EntityCollectionType, EntryScheme>.Fields.ContainsKey(pair.Key))
							result.Columns.Add(pair.Key, BXEntity<EntityType, EntityCollectionType, EntryScheme>.Fields[pair.Key].DataType);
						else
							result.Columns.Add(pair.Key, typeof(string));
					}

					isFirst = false;
				}

				rowNum++;
				if (paging == null || paging.startRowIndex <= rowNum)
				{
					DataRow row = result.NewRow();
					row["num"] = rowNum;
					foreach (KeyValuePair<string, object> pair in entity.Values)
						row[pair.Key] = pair.Value;
					result.Rows.Add(row);

					// With startRowIndex 10 and maximumRows 5, rows 10 to 14 are kept and the loop
					// stops at 14. A maximumRows of zero or less sets no upper limit.
					if (paging != null && paging.maximumRows > 0 && rowNum == paging.startRowIndex + paging.maximumRows - 1)
						break;
				}
			}

			return result;
		}

		public void SetValue(string columnName, object value)
		{
			foreach (BXEntity<EntityType, EntityCollectionType, EntryScheme> entry in this)
				entry.SetValue(columnName, value);
		}

		public void Save()
		{
			foreach (BXEntity<EntityType, EntityCollectionType, EntryScheme> entry in this)
				entry.Save();
		}
		public void Save(BXSqlConnection conn, BXSqlTransaction trans)
		{
			foreach (BXEntity<EntityType, EntityCollectionType, EntryScheme> entry in this)
				entry.Save(conn, trans);
		}
	}
}
