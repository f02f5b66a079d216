/*
 * Gives data-bound controls one page of mail event types at a time. Every type is loaded into a
 * table, which is sorted and then numbered. Only the rows inside the requested window are flagged
 * visible, and the returned view filters on that flag. SelectCount reports the total for paging.
 */
using System.ComponentModel;
using System.Data;

using Nordenex.Modules;

namespace Nordenex.Services
{
	[DataObject]
	public static class BXMailEventTypesDataObject
	{
		[DataObjectMethod(DataObjectMethodType.Select)]
		public static DataView Select(int startRowIndex, int maximumRows, string sortExpression)
		{
			// Without a sort expression, rows are ordered by display name ascending.
			if (string.IsNullOrEmpty(sortExpression))
				sortExpression = @"name ASC";

			DataTable table = CreateTableSchema();
			foreach (BXMailEventType eventType
				in BXMailEventTypeManager.EventTypes)
			{
				DataRow row = table.NewRow();
				row[@"id"] = eventType.Id;
				row[@"name"] = eventType.DisplayName;
				table.Rows.Add(row);
			}

			// Sorting happens before numbering, so num and the page window follow the sorted
			// order.
			table = new DataView(table) { Sort = sortExpression }.ToTable();

			// For example, startRowIndex 10 with maximumRows 5 makes rows i = 10 to 14 visible,
			// with num values 11 to 15.
			for (int i = 0; i < table.Rows.Count; i++)
			{
				DataRow row = table.Rows[i];
				row[@"num"] = i + 1;
				row[@"visible"] = (i >= startRowIndex && i < (startRowIndex + maximumRows));
			}

			return new DataView(table) { RowFilter = @"visible = true" };
		}//Select()

		private static DataTable CreateTableSchema()
		{
			return new DataTable
			{
				Columns = { { @"num", typeof(int) }, { @"id", typeof(string) }, { @"name", typeof(string) }, { @"visible", typeof(bool) } },
			};
		}//CreateTableSchema()

		public static int SelectCount()
		{
			return BXMailEventTypeManager.EventTypes.Count;
		}
	}
}
