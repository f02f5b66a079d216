/*
 * Describes scheme columns used to build SQL: the query sections each one may appear in, its SQL
 * and CLR types, and how its SQL names are derived. Each field keeps an ordered list of
 * BXAssignField join steps. QueryName, QueryTableAlias, QueryAlias, GetQueryAlias and GetQueryName
 * all prefix their result with each step's alias, or the joined field's name when it has none,
 * followed by an underscore. That prefix keeps a column reached through joins apart from the same
 * column in the root table. Calculated fields declare DoFilter, DoSelect and DoOrderBy, which hand
 * back SQL text paired with SqlParameter arrays.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Web;

namespace Nordenex.DataLayer
{
    /// <summary>
	/// Значения данного типа используются для того что бы указать в какой секции SQL-запроса можно задействовать
	/// данное поле.
    /// </summary>
	[FlagsAttribute]
	public enum BXSchemeFieldUsing : short
	{
		/// <summary>
		/// Данное поле можно выводить в SQL-запросе.
		/// </summary>
		UsableInSelect		= 0x1, // 00000000 00000001 b = 1
		/// <summary>
		/// Данное поле можно задействовать во WHERE-секции SQL-запроса.
		/// </summary>
		UsableInWhere		= 0x2, // 00000000 00000010 b = 2
		/// <summary>
		/// Данное поле можно задействовать в ORDER BY-секции SQL-запроса.
		/// </summary>
		UsableInOrderBy		= 0x4  // 00000000 00000100 b = 4
	}

	/// <summary>
	/// Base of every scheme column. Two fields are equal when their unbracketed query aliases match
	/// ignoring case, so the join prefix and Key decide equality rather than Name or Table.
	/// </summary>
	public abstract class BXSchemeFieldBase : IEquatable<BXSchemeFieldBase>
	{
		/// <summary>
		/// Класс, содержащий все необходимое для составления JOIN-выражений в SQL-запросе.
		/// </summary>
		public class BXAssignField
		{
			/// <summary>
			/// Поле, по которому нужно присоединить таблицу.
			/// </summary>
			private BXSchemeFieldBase assignTo;
			/// <summary>
			/// Поле, по которому присоединяется таблица.
			/// </summary>
			private string joinField;
			/// <summary>
			/// Тип присоединения ({@link BXSchemeJoinType}).
			/// </summary>
			private BXSchemeJoinType joinType = BXSchemeJoinType.Inner;
			/// <summary>
			/// Псевдоним таблицы к которой присоединяетяс.
			/// </summary>
			private string assignAlias;
			/// <summary>
			/// Если <code>true</code>, то JOIN-выражение будет вынесено в отдельный запрос.
			/// </summary>
			private bool separateQuery;
			private string originFieldKey = string.Empty;
			/// <summary>
			/// The dynamic join data keeps these defaults until MarkAsDynamic sets all four values
			/// together.
			/// </summary>
			private bool isDynamic = false;
			private BXSchemeBase joinScheme = null;
			private BXSchemeRelationship joinRelationship = BXSchemeRelationship.Undefined;
			private string joinPath = string.Empty;

			public BXSchemeFieldBase AssignTo
			{
				get { return this.assignTo; }
				set { this.assignTo = value; }
			}
			public string AssignAlias
			{
				get { return this.assignAlias; }
				set { this.assignAlias = value; }
			}
			public string JoinField
			{
				get { return this.joinField; }
				set { joinField = value; }
			}
			public BXSchemeJoinType JoinType
			{
				get { return joinType; }
				set { joinType = value; }
			}

			/// <summary>
			/// Any value other than the five named join types falls back to INNER JOIN, the same as
			/// the field's default.
			/// </summary>
			public static string GetJoinType(BXSchemeJoinType joinType)
			{
				string retVal;
				switch (joinType)
				{
					case BXSchemeJoinType.Inner:
						retVal = "INNER JOIN";
						break;
					case BXSchemeJoinType.Left:
						retVal = "LEFT JOIN";
						break;
					case BXSchemeJoinType.Right:
						retVal = "RIGHT JOIN";
						break;
					case BXSchemeJoinType.Full:
						retVal = "FULL JOIN";
						break;
					case BXSchemeJoinType.Cross:
						retVal = "CROSS JOIN";
						break;
					default:
						retVal = "INNER JOIN";
						break;
				}
				return retVal;
			}

			public bool SeparateQuery
			{
				get { return this.separateQuery; }
				set { this.separateQuery = value; }
			}

			/// <summary>
			/// Without further arguments, the step is an inner join that is not split into a
			/// separate query.
			/// </summary>
			public BXAssignField(BXSchemeFieldBase assignTo, string joinField, string assignAlias)
				: this(assignTo, joinField, assignAlias, false)
			{
			}
			public BXAssignField(BXSchemeFieldBase assignTo, string joinField, string assignAlias, bool separateQuery)
			{
				this.assignTo = assignTo;
				this.joinField = joinField;
				this.assignAlias = assignAlias;
				this.separateQuery = separateQuery;
			}
			public BXAssignField(BXSchemeFieldBase assignTo, string joinField, string assignAlias, bool separateQuery, BXSchemeJoinType joinType)
				: this(assignTo, joinField, assignAlias, separateQuery)
			{
				this.joinType = joinType;
			}
			/// <summary>
			/// Copies all ten fields, dynamic join data included; a null source throws.
			/// </summary>
			public BXAssignField(BXAssignField src)
			{
				if (src == null)
				{
					throw new ArgumentNullException("src");
				}
				assignTo = src.assignTo;
				joinField = src.joinField;
				joinType = src.joinType;
				assignAlias = src.assignAlias;
				separateQuery = src.separateQuery;

				this.originFieldKey = src.originFieldKey;
				this.isDynamic = src.isDynamic;
				this.joinRelationship = src.joinRelationship;
				this.joinPath = src.joinPath;
				this.joinScheme = src.joinScheme;
			}
			public string GetOriginFieldKey()
			{
				return originFieldKey;
			}

			internal void SetOriginFieldKey(string originFieldKey)
			{
				this.originFieldKey = originFieldKey;
			}
			public bool IsDynamic
			{
				get { return isDynamic; }
			}
			public BXSchemeBase JoinScheme
			{
				get { return joinScheme; }
			}
			public string JoinPath
			{
				get { return joinPath; }
			}
			public BXSchemeRelationship JoinRelationship
			{
				get { return joinRelationship; }
			}
			/// <summary>
			/// A null path is stored as empty, so JoinPath never returns null.
			/// </summary>
			public void MarkAsDynamic(BXSchemeBase joinScheme, string joinPath, BXSchemeRelationship joinRelationship)
			{
				this.joinScheme = joinScheme;
				this.joinPath = joinPath ?? string.Empty;
				this.joinRelationship = joinRelationship;
				this.isDynamic = true;
			}
		}

		/// <summary>
		/// Set only by Clone(BXSchemeBase); the abstract Clone overload leaves it unset.
		/// </summary>
		internal BXSchemeBase origin;

		public abstract bool IsTableField { get; }

		internal abstract BXSchemeFieldBase Clone(BXAssignField[] assignTo);

		public bool IsDefault
		{
			get
			{
				// Until a value is assigned, a field counts as default exactly when it is a table
				// field.
				return isDefault == null ? this.IsTableField : (bool)isDefault;
			}
			protected internal set
			{
				isDefault = value;
			}
		}

		public string Key
		{
			get { return key; }
			set { key = value != null ? value : string.Empty; }
		}

		public string Name
		{
			get { return this.name; }
			set
			{
				this.name = value != null ? value : string.Empty;
				// Clears the cached SafeName so the next read rebuilds it from the new name.
				safeName = null;
			}
		}

		private string safeName = null;
		public string SafeName
		{
			get
			{
				if (safeName != null) { return safeName; }

				if (string.IsNullOrEmpty(name)) { return safeName = string.Empty; }
				
				// Brackets the name only when it neither starts with '[' nor ends with ']'. For
				// example, 'order' becomes '[order]', while '[order]' and '[x' are both returned
				// unchanged.
				return safeName = (name[0] != '[' && name[name.Length - 1] != ']' ? "[" + name + "]" : name);
			}
		}

		public SqlDbType? Type
		{
			get { return this.type; }
			set { this.type = value; }
		}

		/// <summary>
		/// With no SQL type set, the result is Object. Any SQL type not listed, such as VarBinary,
		/// maps to String.
		/// </summary>
		public Type DataType
		{
			get
			{
				Type result = typeof(Object);
				if (type != null)
				{
					switch ((SqlDbType)type)
					{
						case SqlDbType.BigInt: result = typeof(Int64); break;
						case SqlDbType.Int: result = typeof(Int32); break;
						case SqlDbType.SmallInt: result = typeof(Int16); break;
						case SqlDbType.TinyInt: result = typeof(Byte); break;
						case SqlDbType.Bit: result = typeof(Boolean); break;
						case SqlDbType.Char:
						case SqlDbType.NChar:
						case SqlDbType.NText:
						case SqlDbType.NVarChar:
						case SqlDbType.Text:
						case SqlDbType.VarChar:
						case SqlDbType.Xml: result = typeof(String); break;
						case SqlDbType.DateTime:
						case SqlDbType.SmallDateTime: result = typeof(DateTime); break;
						case SqlDbType.Decimal:
						case SqlDbType.Money:
						case SqlDbType.SmallMoney: result = typeof(Decimal); break;
						case SqlDbType.Float: result = typeof(Double); break;
						case SqlDbType.Real: result = typeof(Single); break;
						case SqlDbType.UniqueIdentifier: result = typeof(Guid); break;
						default: result = typeof(String); break;
					}
				}
				return result;
			}
		}

		public BXSchemeFieldUsing FieldUsing
		{
			get { return this.fieldUsing; }
			set { this.fieldUsing = value; }
		}

		public bool IsUsableInSelect
		{
			// Each test checks one bit. The default usage has all three bits set, value 7, so a
			// new field passes all three tests.
			get { return (fieldUsing & BXSchemeFieldUsing.UsableInSelect) == BXSchemeFieldUsing.UsableInSelect; }
		}

		public bool IsUsableInWhere
		{
			get { return (fieldUsing & BXSchemeFieldUsing.UsableInWhere) == BXSchemeFieldUsing.UsableInWhere; }
		}

		public bool IsUsableInOrderBy
		{
			get { return (fieldUsing & BXSchemeFieldUsing.UsableInOrderBy) == BXSchemeFieldUsing.UsableInOrderBy; }
		}

		/// <summary>
		/// Ordered join steps; every name builder below reads them in list order to form the
		/// prefix.
		/// </summary>
		public List<BXSchemeFieldBase.BXAssignField> AssignTo
		{
			get { return this.assignTo; }
			set { this.assignTo = value; }
		}

		/// <summary>
		/// Вычисляемое имя столбца.
		/// </summary>
		public virtual string QueryName
		{
			get
			{
				// Take steps aliased 'u' and 'g', table alias 'T' and name 'ID': the prefix
				// becomes 'u_g_T'. The prefix is bracketed only when the whole string is an SQL
				// keyword, then '.[ID]' from SafeName is appended, giving 'u_g_T.[ID]'.
				StringBuilder sb = new StringBuilder();
				foreach (BXSchemeFieldBase.BXAssignField item in this.assignTo)
				{
					sb.Append(string.IsNullOrEmpty(item.AssignAlias) ? item.AssignTo.Name : item.AssignAlias).Append('_');
				}
				sb.Append(this.TableAlias != null ? this.TableAlias : this.Table);
				if (SqlServerHelper.IsKeyword(sb.ToString()))
				{
					sb.Insert(0, '[').Append("]");
				}
				sb.Append('.').Append(SafeName);
				return sb.ToString();
			}
		}
		/// <summary>
		/// Вычисляемое имя псевдонима таблицы
		/// </summary>
		public virtual string QueryTableAlias
		{
			get
			{
				// Same prefix as QueryName without the keyword check or column, so the example
				// gives 'u_g_T'. Table is used only when TableAlias is null, not when it is empty.
				StringBuilder sb = new StringBuilder();
				foreach (BXSchemeFieldBase.BXAssignField item in assignTo)
				{
					sb.AppendFormat("{0}_", string.IsNullOrEmpty(item.AssignAlias) ? item.AssignTo.Name : item.AssignAlias);
				}
				return string.Format("{0}{1}", sb.ToString(), this.TableAlias != null ? this.TableAlias : this.Table);
			}
		}
		/// <summary>
		/// Вычисляемый псевдоним поля.
		/// </summary>
		public virtual string QueryAlias
		{
			get
			{
				// Always bracketed and built from Key, not Name: key 'UserId' reached through step
				// 'u' gives '[u_UserId]'.
				StringBuilder sb = new StringBuilder();
				foreach (BXSchemeFieldBase.BXAssignField item in this.assignTo)
				{
					sb.AppendFormat("{0}_", string.IsNullOrEmpty(item.AssignAlias) ? item.AssignTo.Name : item.AssignAlias);
				}
				return string.Format("[{0}{1}]", sb.ToString(), this.Key);
			}
		}

		public string GetQueryAlias(bool squareBrackets)
		{
			return GetQueryAlias(null, squareBrackets);
		}

		public string GetQueryAlias(string key, bool squareBrackets)
		{
			// A null or empty key falls back to Key. squareBrackets only decides whether the
			// result is wrapped, and Equals uses the unwrapped form.
			if (string.IsNullOrEmpty(key)) { key = this.Key; }
			StringBuilder sb = new StringBuilder();
			foreach (BXSchemeFieldBase.BXAssignField item in this.assignTo)
			{
				sb.AppendFormat("{0}_", string.IsNullOrEmpty(item.AssignAlias) ? item.AssignTo.Name : item.AssignAlias);
			}
			return string.Format(squareBrackets ? "[{0}{1}]" : "{0}{1}", sb.ToString(), key);
		}

		public string GetQueryName(string name)
		{
			// Unlike QueryName, the given or current name is appended raw, with no SafeName
			// bracketing and no keyword check on the prefix.
			if (string.IsNullOrEmpty(name)) { name = this.Name; }
			StringBuilder sb = new StringBuilder();
			foreach (BXSchemeFieldBase.BXAssignField item in this.assignTo)
			{
				sb.AppendFormat("{0}_", string.IsNullOrEmpty(item.AssignAlias) ? item.AssignTo.Name : item.AssignAlias);
			}
			return string.Format("{0}{1}.{2}", sb.ToString(), TableAlias != null ? TableAlias : this.Table, name);
		}

		public virtual string ParameterName
		{
			get
			{
				// Replaces '.', '[' and ']' with '_', so 'u_g_T.[ID]' becomes 'u_g_T__ID_'.
				return this.QueryName.Replace(".", "_").Replace("[", "_").Replace("]", "_");
			}
		}

		public string Table
		{
			get { return this.table; }
			set { this.table = value; }
		}

		public string TableAlias
		{
			get { return this.tableAlias; }
			set { this.tableAlias = value; }
		}

		internal BXSchemeFieldBase Clone(BXSchemeBase origin)
		{
			// The clone receives the target scheme's join steps and records that scheme as its
			// origin; origin must not be null.
			BXSchemeFieldBase retval = this.Clone(origin.AssignField);
			retval.origin = origin;
			return retval;
		}

		private string key = string.Empty;
		private string name = string.Empty;
		private SqlDbType? type = null;
		private BXSchemeFieldUsing fieldUsing = (BXSchemeFieldUsing.UsableInSelect | BXSchemeFieldUsing.UsableInWhere | BXSchemeFieldUsing.UsableInOrderBy);
		private List<BXSchemeFieldBase.BXAssignField> assignTo = new List<BXSchemeFieldBase.BXAssignField>();
		private string table;
		private string tableAlias;
		protected bool? isDefault = null;

		protected BXSchemeFieldBase() { }

		#region IEquatable<BXSchemeFieldBase> Members

		public bool Equals(BXSchemeFieldBase other)
		{
			// other must not be null, since its alias is read. The comparison uses the current
			// culture, ignoring case.
			return string.Equals(this.GetQueryAlias(false), other.GetQueryAlias(false), StringComparison.CurrentCultureIgnoreCase);
		}

		#endregion
	}

	/// <summary>
	/// Base for fields that lead to another scheme. Subclasses supply that scheme, the relationship
	/// to it, and an adapter for the joined entity's state.
	/// </summary>
	public abstract class BXSchemeRelationshipField : BXSchemeFieldBase
	{
		public abstract BXSchemeBase GetScheme();
		public abstract IBXJoinedEntityAdapter CreateJoinStateAdapter();
		public abstract BXSchemeRelationship GetRelationship();
		protected BXSchemeRelationshipField() { }
	}

	public abstract class BXCalculatedFieldBase : BXSchemeFieldBase
	{
		/// <summary>
		/// Each method hands back an SQL fragment paired with its parameters through p.
		/// </summary>
		internal abstract bool DoFilter(BXSqlFilterOperators operation, object value, out KeyValuePair<string, SqlParameter[]> p);
		internal abstract bool DoSelect(out KeyValuePair<string, SqlParameter[]> p);
		internal abstract bool DoOrderBy(BXOrderByDirection direction, out KeyValuePair<string, SqlParameter[]> p);

		internal BXCalculatedFieldBase() { }

		/// <summary>
		/// The field is usable in each section it has a function for.
		/// </summary>
		internal BXCalculatedFieldBase(string name, SqlDbType? type, bool filter, bool orderBy, bool select)
		{
			// An empty name also throws ArgumentNullException, not only a null one.
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");

			Name = name;
			Type = type;

			// Usage starts with no flags, so a section passed as false stays disallowed. For
			// example, filter=true, orderBy=false, select=true gives 1|2 = 3.
			BXSchemeFieldUsing usage = 0;
			if (select)
				usage |= BXSchemeFieldUsing.UsableInSelect;
			if (filter)
				usage |= BXSchemeFieldUsing.UsableInWhere;
			if (orderBy)
				usage |= BXSchemeFieldUsing.UsableInOrderBy;
			FieldUsing = usage;
		}

		/// <summary>
		/// Gives the copy this field's key, table, usage and joins, then the joins passed in.
		/// </summary>
		internal BXSchemeFieldBase CopyTo(BXCalculatedFieldBase field, BXAssignField[] assignTo)
		{
			field.Key = Key;
			field.Table = Table;
			field.TableAlias = TableAlias;
			field.FieldUsing = FieldUsing;
			// This field's own steps are added before the passed ones, so they form the front of
			// the copy's name prefix. Name and Type are not copied here.
			field.AssignTo.AddRange(AssignTo);
			if (assignTo != null)
				field.AssignTo.AddRange(assignTo);
			return field;
		}

		public override bool IsTableField { get { return false; } }
	}

	public sealed class BXCalculatedFieldFilterResult
	{
		public string FilterString
		{
			get;
			set;
		}
		public SqlParameter[] SqlParameters
		{
			get;
			set;
		}
	}
}
