/*
 * Gives data-bound controls one sortable, paged DataView of every event subscription. It merges
 * three sources into a single table: listeners registered with BXEventManager, each event of each
 * mail event type, and each listener of each component event. Select builds all of these rows,
 * sorts them, numbers them in sorted order and filters out rows outside the requested page.
 * SelectCount adds up the same three sources, so its total matches the row count Select builds
 * before paging.
 */
using System;
using System.Data;
using System.ComponentModel;
using Nordenex.Components;
using Nordenex.UI;

namespace Nordenex.Modules
{
	[DataObject]
	public static class BXModuleEventDataObject
	{
		[DataObjectMethod(DataObjectMethodType.Select)]
		public static DataView Select(int startRowIndex, int maximumRows, string sortExpression )
		{
			// With no sort requested, rows are ordered by class name.
			if (String.IsNullOrEmpty(sortExpression))
				sortExpression = "classname ASC";

			DataTable dataTable = CreateTableSchema();

			DataRow dataRow;
			foreach (BXEventListenerCacheEntry listener in BXEventManager.Listeners)
			{
				dataRow = dataTable.NewRow();
				// Each row records the listening type, a note, the message it handles and the
				// assembly of that type.
				dataRow["classname"] = listener.CachedType.FullName;
				dataRow["note"] = listener.Note;
				dataRow["request"] = listener.Key;
				dataRow["assemblyname"] = listener.CachedType.Assembly.FullName;

				dataTable.Rows.Add(dataRow);
			}

			DataRow dataRow2;
			foreach (BXMailEventType mailEventType in BXMailEventTypeManager.EventTypes)
			{
				foreach (string mailEvent in mailEventType.Events)
				{
					dataRow2 = dataTable.NewRow();
					// Mail rows all report BXMailEventType itself. The type's Id goes in the note
					// and the event name goes in the request.
					dataRow2["classname"] = typeof(BXMailEventType).FullName;
					dataRow2["note"] = mailEventType.Id;
					dataRow2["request"] = mailEvent;
					dataRow2["assemblyname"] = typeof(BXMailEventType).Assembly.FullName;

					dataTable.Rows.Add(dataRow2);
				}
			}

			DataRow dataRow3;
			BXComponent component;
			Type realComponentType;
			foreach (BXComponentEvent componentEvent in BXComponentEventManager.GetList())
			{
				foreach (BXComponentEventListener listener in componentEvent.Listeners)
				{
					dataRow3 = dataTable.NewRow();
					// A component is created only to learn its real type. If creation yields null,
					// the row reports BXComponentEventListener instead.
					component = BXComponentManager.CreateInstance(listener.ComponentName);
					realComponentType = (component == null) ? typeof(BXComponentEventListener) : component.GetType();
					dataRow3["classname"] = realComponentType.FullName;
					dataRow3["note"] = listener.ComponentName + "@" + listener.Path;
					dataRow3["request"] = componentEvent.Message;
					dataRow3["assemblyname"] = realComponentType.Assembly.FullName;

					dataTable.Rows.Add(dataRow3);
				}
			}

			DataView dataView = new DataView(dataTable);
			dataView.Sort = sortExpression;

			// ToTable copies the rows in view order, so row index i below equals sort position i.
			dataTable = dataView.ToTable();

			for (int i = 0; i < dataTable.Rows.Count; i++)
			{
				DataRow dataRow4 = dataTable.Rows[i];
				dataRow4["num"] = i + 1;
				// Example: with startRowIndex 20 and maximumRows 10, rows 20 to 29 are visible and
				// numbered 21 to 30.
				dataRow4["visible"] = (i >= startRowIndex && i < startRowIndex + maximumRows);
			}

			dataView = new DataView(dataTable);
			dataView.RowFilter = "visible = true";

			return dataView;
		}

		private static DataTable CreateTableSchema()
		{
			return new DataTable()
			{
				Columns = 
				{
					{ "num", typeof(int) },
					{ "classname", typeof(string) },
					{ "note", typeof(string) },
					{ "request", typeof(string) },
					{ "assemblyname", typeof(string) },
					{ "visible", typeof(bool) } 
				}
			};
		}

		/// <summary>
		/// Counts entries without creating component instances.
		/// </summary>
		public static int SelectCount()
		{
			int listenerCount = BXEventManager.Listeners.Count;

			foreach (BXMailEventType mailEventType in BXMailEventTypeManager.EventTypes)
			{
				listenerCount += mailEventType.Events.Count;
			}

			foreach (BXComponentEvent componentEvent in BXComponentEventManager.GetList())
			{
				listenerCount += componentEvent.Listeners.Count;
			}

			return listenerCount;
		}
	}
}
