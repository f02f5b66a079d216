/*
 * Wraps up to three delegates that build SQL fragments with their parameters for a calculated
 * field's filter, order by and select. The base is told which delegates exist. Each Do method
 * returns false when its delegate is null, so the caller knows the field can't serve that use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Вычисляемое поле схемы: условие, сортировку и выборку строят заданные функции.
	/// </summary>
	/// <remarks>
	/// The field can only be used in the sections it has a function for.
	/// </remarks>
	public class BXCalculatedField : BXCalculatedFieldBase
	{
		private Func<BXSqlFilterOperators, object, KeyValuePair<string, SqlParameter[]>> filter;
		private Func<BXOrderByDirection, KeyValuePair<string, SqlParameter[]>> orderBy;
		private Func<KeyValuePair<string, SqlParameter[]>> select;

		public BXCalculatedField(
			string name,
			SqlDbType? type,
			Func<BXSqlFilterOperators, object, KeyValuePair<string, SqlParameter[]>> filter,
			Func<BXOrderByDirection, KeyValuePair<string, SqlParameter[]>> orderBy = null,
			Func<KeyValuePair<string, SqlParameter[]>> select = null)
			: base(name, type, filter != null, orderBy != null, select != null)
		{
			this.filter = filter;
			this.orderBy = orderBy;
			this.select = select;
		}

		internal override bool DoFilter(BXSqlFilterOperators operation, object value, out KeyValuePair<string, SqlParameter[]> p)
		{
			if (filter == null)
			{
				// The out parameter must be assigned on every path, so a default pair with null
				// text and parameters goes back with false.
				p = new KeyValuePair<string, SqlParameter[]>();
				return false;
			}
			// The delegate's pair is passed through unchanged, and true is returned whatever
			// fragment it holds.
			p = filter(operation, value);
			return true;
		}

		internal override bool DoSelect(out KeyValuePair<string, SqlParameter[]> p)
		{
			if (select == null)
			{
				p = new KeyValuePair<string, SqlParameter[]>();
				return false;
			}
			p = select();
			return true;
		}

		internal override bool DoOrderBy(BXOrderByDirection direction, out KeyValuePair<string, SqlParameter[]> p)
		{
			if (orderBy == null)
			{
				p = new KeyValuePair<string, SqlParameter[]>();
				return false;
			}
			p = orderBy(direction);
			return true;
		}

		internal override BXSchemeFieldBase Clone(BXAssignField[] assignTo)
		{
			// The clone is built from the same name, type and delegates, then handed with assignTo
			// to CopyTo in the base.
			return CopyTo(new BXCalculatedField(Name, Type, filter, orderBy, select), assignTo);
		}
	}
}
