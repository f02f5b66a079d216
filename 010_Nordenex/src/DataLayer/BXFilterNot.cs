/*
 * Negates a wrapped condition by putting NOT ( … ) around each of its keyed condition strings and
 * its raw string. Tables, parameters, key and field search pass straight through, so the same
 * parameters stay bound under the negated text.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Делает логическое отрицание вложенного выражения.
	/// </summary>
	[Serializable]
	public class BXFilterNot : IBXFilterItem
	{
		private IBXFilterItem item;

		public BXFilterNot(IBXFilterItem item)
		{
			if (item == null)
				throw new ArgumentNullException("item");
			this.item = item;
		}

		/// <summary>
		/// Each keyed condition of the inner item is negated as a whole.
		/// </summary>
		public Dictionary<string, string> FilterString
		{
			get
			{
				Dictionary<string, string> result = new Dictionary<string, string>();
				// Empty conditions are dropped rather than becoming an empty NOT ().
				foreach (KeyValuePair<string, string> pair in item.FilterString)
					if (!string.IsNullOrEmpty(pair.Value))
						result[pair.Key] = "NOT (" + pair.Value + ")";
				return result;
			}
		}

		public Dictionary<string, List<BXFrom>> FilterTables
		{
			get { return item.FilterTables; }
		}

		public SqlParameter[] FilterParameter
		{
			get { return item.FilterParameter; }
		}

		public string FilterKey
		{
			get { return item.FilterKey; }
		}

		public KeyValuePair<BXSqlFilterOperators, object>? SearchItem(BXSchemeFieldBase field)
		{
			return item.SearchItem(field);
		}

		public string GetRawFilterString()
		{
			string raw = item.GetRawFilterString();
			return string.IsNullOrEmpty(raw) ? string.Empty : "NOT (" + raw + ")";
		}
	}
}
