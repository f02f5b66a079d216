/*
 * Reads custom property rows for an entity through BXCustomPropertyQuery, which supplies the
 * select list, the from clause, the where clause and the parameters spliced into one SELECT run by
 * BXSqlCommand. Get with an object id narrows the filter to that ValueId and loads one row into a
 * collection. The reader overload instead loads from a reader the caller has already positioned.
 * GetObjectIds returns the ValueId of every matching row, and GetQuery only builds the query
 * object for callers that run it themselves.
 */
namespace Nordenex
{
	using System;
	using System.Data;
	using System.Collections.Generic;

	using Nordenex.DataLayer;
	using Nordenex.Security;

	internal static class BXCustomPropertyManager
	{
		public static BXCustomPropertyCollection Get(string entityId, int objectId, string[] columns, BXFormFilter filter)
		{
			// A filter passed in by the caller is extended in place, so it still holds the ValueId
			// condition after this call returns.
			if(filter == null) 
				filter = new BXFormFilter(new BXFormFilterItem("Properties.ValueId", objectId, BXSqlFilterOperators.Equal));
			else
				filter.Add(new BXFormFilterItem("Properties.ValueId", objectId, BXSqlFilterOperators.Equal));

			BXCustomPropertyQuery query = new BXCustomPropertyQuery(entityId, columns, filter, null);
			BXCustomPropertyCollection customProperties = new BXCustomPropertyCollection(entityId, objectId);

			string sqlCommand = string.Format("SELECT {0} FROM {1} WHERE {2}", query.Select, query.From, query.Where);
			using(BXSqlCommand command = new BXSqlCommand(sqlCommand)) {
				command.Parameters.AddRange(query.SqlParameters);
				// Any exception from running or reading the query is swallowed, so a failure
				// returns the empty collection created above.
				try {
					using(IDataReader reader = command.ExecuteReader()) {
						// Only the first row is loaded, and any further rows are ignored.
						if(reader.Read())
							customProperties.Load(reader);
					}
				}
				catch {
				}
			}
			return customProperties;
		}

		/// <summary>
		/// Получать объекты поиска - ObjectId, фильтры и данные заполнять снаружи!
		/// </summary>
		public static BXCustomPropertyQuery GetQuery(string entityId, BXFormFilter filter, BXOrderBy_old order, string[] properties)
		{
			return new BXCustomPropertyQuery(entityId, properties, filter, order);
		}

		public static BXCustomPropertyCollection Get(string entityId, int objectId, IDataReader reader)
		{
			BXCustomPropertyCollection customProperties = new BXCustomPropertyCollection(entityId, objectId);
			// Read is not called here, so the caller must already have advanced the reader to the
			// row to load.
			customProperties.Load(reader);
			return customProperties;
		}

		public static int[] GetObjectIds(string entityId, BXFormFilter filter)
		{
			if(String.IsNullOrEmpty(entityId))
				throw new ArgumentException("Is not defined!", "entityId");
			
			// Holds the ids read back, one per result row.
			List<int> columns = new List<int>();

			BXCustomPropertyQuery query = new BXCustomPropertyQuery(
				entityId, new string[]{ "Properties.ValueId" }, filter, null);

			string sqlCommand = string.Format("SELECT {0} FROM {1} WHERE {2}", query.Select, query.From, query.Where);
			using(BXSqlCommand command = new BXSqlCommand(sqlCommand))
			{
				command.Parameters.AddRange(query.SqlParameters);
				using(IDataReader reader = command.ExecuteReader())
				{
					// Column 0 is the single ValueId column selected above, and duplicates are
					// kept as returned. Errors here propagate, unlike in Get.
					while(reader.Read())
						columns.Add(reader.GetInt32(0));
				}
			}

			return columns.ToArray();
		}
	}
}
