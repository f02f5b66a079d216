using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Сортировка выборки: упорядоченный список полей с направлениями.
	/// </summary>
	[Serializable]
	public class BXOrderBy : List<BXOrderByPair>
	{
		public BXOrderBy()
		{
		}

		public BXOrderBy(params BXOrderByPair[] items)
		{
			if (items != null)
				foreach (BXOrderByPair item in items)
					if (item != null)
						Add(item);
		}

		public BXOrderBy(BXSchemeFieldBase field)
			: this(new BXOrderByPair(field, BXOrderByDirection.Asc))
		{
		}

		/// <summary>
		/// Parses text such as "Name ASC, Date DESC": each part is a field key (a dotted path
		/// is allowed) and an optional direction; keys the scheme does not know are skipped.
		/// </summary>
		public BXOrderBy(BXSchemeBase scheme, string orderBy)
		{
			if (scheme == null)
				throw new ArgumentNullException("scheme");
			if (string.IsNullOrEmpty(orderBy))
				return;

			foreach (string part in orderBy.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] words = part.Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0)
					continue;

				BXOrderByDirection direction = BXOrderByDirection.Asc;
				if (words.Length > 1 && string.Equals(words[words.Length - 1], "DESC", StringComparison.OrdinalIgnoreCase))
					direction = BXOrderByDirection.Desc;

				BXSchemeFieldBase field = scheme.SearchField(words[0]);
				if (field != null)
					Add(field, direction);
			}
		}

		public void Add(BXSchemeFieldBase field, BXOrderByDirection direction)
		{
			Add(new BXOrderByPair(field, direction));
		}

		/// <summary>
		/// Builds "expr ASC, expr DESC"; calculated fields give their own expression, and fields
		/// that may not be used in ORDER BY are left out.
		/// </summary>
		private void Build(out string orderString, out SqlParameter[] parameters)
		{
			StringBuilder sb = new StringBuilder();
			List<SqlParameter> list = new List<SqlParameter>();
			foreach (BXOrderByPair pair in this)
			{
				BXSchemeFieldBase field = pair.Field;
				if (!field.IsUsableInOrderBy)
					continue;

				string expression;
				BXCalculatedFieldBase calculated = field as BXCalculatedFieldBase;
				if (calculated != null)
				{
					KeyValuePair<string, SqlParameter[]> result;
					if (!calculated.DoOrderBy(pair.Direction, out result) || string.IsNullOrEmpty(result.Key))
						continue;
					// The calculated expression already carries its direction.
					expression = result.Key;
					if (result.Value != null)
						list.AddRange(result.Value);
				}
				else
					expression = field.QueryName + (pair.Direction == BXOrderByDirection.Desc ? " DESC" : " ASC");

				if (sb.Length > 0)
					sb.Append(", ");
				sb.Append(expression);
			}
			orderString = sb.ToString();
			parameters = list.ToArray();
		}

		public string OrderByString
		{
			get
			{
				string orderString;
				SqlParameter[] parameters;
				Build(out orderString, out parameters);
				return orderString;
			}
		}

		public SqlParameter[] OrderByParameters
		{
			get
			{
				string orderString;
				SqlParameter[] parameters;
				Build(out orderString, out parameters);
				return parameters;
			}
		}

		/// <summary>
		/// Joins needed by the sort fields, in the order BXFrom.GetFrom gives them.
		/// </summary>
		public List<BXFrom> OrderByTables
		{
			get
			{
				List<BXFrom> result = new List<BXFrom>();
				foreach (BXOrderByPair pair in this)
				{
					if (pair.Field.AssignTo.Count == 0)
						continue;
					foreach (BXFrom from in BXFrom.GetFrom(pair.Field))
						if (!result.Contains(from))
							result.Add(from);
				}
				return result;
			}
		}
	}
}
