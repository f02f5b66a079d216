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
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");

			Name = name;
			Type = type;
			this.filter = filter;
			this.orderBy = orderBy;
			this.select = select;

			BXSchemeFieldUsing usage = 0;
			if (select != null)
				usage |= BXSchemeFieldUsing.UsableInSelect;
			if (filter != null)
				usage |= BXSchemeFieldUsing.UsableInWhere;
			if (orderBy != null)
				usage |= BXSchemeFieldUsing.UsableInOrderBy;
			FieldUsing = usage;
		}

		internal override bool DoFilter(BXSqlFilterOperators operation, object value, out KeyValuePair<string, SqlParameter[]> p)
		{
			if (filter == null)
			{
				p = new KeyValuePair<string, SqlParameter[]>();
				return false;
			}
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
			BXCalculatedField field = new BXCalculatedField(Name, Type, filter, orderBy, select);
			field.Key = Key;
			field.Table = Table;
			field.TableAlias = TableAlias;
			field.FieldUsing = FieldUsing;
			field.AssignTo.AddRange(AssignTo);
			if (assignTo != null)
				field.AssignTo.AddRange(assignTo);
			return field;
		}
	}
}
