/*
 * Works like the untyped calculated field, but each delegate receives the field itself, so it can
 * reach the scheme through Scheme. The delegates return result objects, which are unpacked into
 * SQL text and parameters. Each Do method reports false when its delegate is missing or returns
 * null, leaving a default pair in the out parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Вычисляемое поле схемы T: функции получают само поле, а через него и схему, к которой
	/// оно привязано.
	/// </summary>
	public class BXCalculatedField<T> : BXCalculatedFieldBase where T : BXSchemeBase
	{
		private BXCalculatedFieldFilter<T> filter;
		private BXCalculatedFieldOrderBy<T> orderBy;
		private BXCalculatedFieldSelect<T> select;

		public BXCalculatedField(string name, SqlDbType? type, BXCalculatedFieldFilter<T> filter, BXCalculatedFieldOrderBy<T> orderBy, BXCalculatedFieldSelect<T> select)
			: base(name, type, filter != null, orderBy != null, select != null)
		{
			this.filter = filter;
			this.orderBy = orderBy;
			this.select = select;
		}

		/// <summary>
		/// The scheme the field was taken from (set when the scheme hands the field out).
		/// </summary>
		public T Scheme
		{
			// origin is a base-class field. The as cast gives null when origin is unset or is a
			// scheme of another type.
			get { return origin as T; }
		}

		internal override bool DoFilter(BXSqlFilterOperators operation, object value, out KeyValuePair<string, SqlParameter[]> p)
		{
			// Assigned first, so every early return leaves a default pair with null text and
			// parameters.
			p = new KeyValuePair<string, SqlParameter[]>();
			if (filter == null)
				return false;
			// A null result lets the delegate refuse a given operator or value even though the
			// field has a filter.
			BXCalculatedFieldFilterResult result = filter(this, operation, value);
			if (result == null)
				return false;
			p = new KeyValuePair<string, SqlParameter[]>(result.FilterString, result.SqlParameters);
			return true;
		}

		internal override bool DoSelect(out KeyValuePair<string, SqlParameter[]> p)
		{
			p = new KeyValuePair<string, SqlParameter[]>();
			if (select == null)
				return false;
			BXCalculatedFieldSelectResult result = select(this);
			if (result == null)
				return false;
			p = new KeyValuePair<string, SqlParameter[]>(result.SelectString, result.SqlParameters);
			return true;
		}

		internal override bool DoOrderBy(BXOrderByDirection direction, out KeyValuePair<string, SqlParameter[]> p)
		{
			p = new KeyValuePair<string, SqlParameter[]>();
			if (orderBy == null)
				return false;
			BXCalculatedFieldOrderByResult result = orderBy(this, direction);
			if (result == null)
				return false;
			p = new KeyValuePair<string, SqlParameter[]>(result.OrderString, result.SqlParameters);
			return true;
		}

		internal override BXSchemeFieldBase Clone(BXAssignField[] assignTo)
		{
			// The clone gets the same delegates, so when it is used they receive the clone, not
			// this field.
			return CopyTo(new BXCalculatedField<T>(Name, Type, filter, orderBy, select), assignTo);
		}
	}
}
