using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Web;

namespace Nordenex
{
	/// <summary>
	/// Описывает пользовательское свойство.
	/// </summary>
	public class BXCustomProperty
	{
		/// <summary>
		/// Null until the first non-null value is set. Readers treat null and an empty list alike.
		/// </summary>
		List<object> values = null;
		bool isMultiple = false;
		bool isFile = false;

		/// <summary>
		///     Конструктор.
		/// </summary>
		/// <param name="propertyName">Имя пользовательского свойства.</param>
		/// <param name="fieldId">Идентификатор описания пользовательского свойства.</param>
		/// <param name="dbType">Тип хранимых данных пользовательского свойства.</param>
		/// <param name="isMultiple">Флаг множественности.</param>
		/// <param name="value">Значение пользовательского свойства.</param>
		public BXCustomProperty(string propertyName, int fieldId, SqlDbType dbType, bool isMultiple, object value)
			: this(propertyName, fieldId, dbType, isMultiple, value, false) { }

		string propertyName = String.Empty;
		string propertyUserLikeName = String.Empty;

		SqlDbType dbType = SqlDbType.NVarChar;

		/// <summary>
		///     Конструктор.
		/// </summary>
		/// <param name="propertyName">Имя пользовательского свойства.</param>
		/// <param name="fieldId">Идентификатор описания пользовательского свойства.</param>
		/// <param name="dbType">Тип хранимых данных пользовательского свойства.</param>
		/// <param name="isMultiple">Флаг множественности.</param>
		/// <param name="value">Значение пользовательского свойства.</param>
		public BXCustomProperty(string propertyName, int fieldId, SqlDbType dbType, bool isMultiple, object value, bool isFile) {
			this.propertyName = propertyName;
			this.fieldId = fieldId;
			this.dbType = dbType;
			this.isMultiple = isMultiple;
			this.isFile = isFile;
			SetValue(value);
		}

		/// <summary>
		///     Возвращает имя пользовательского свойства.
		/// </summary>
		public string Name { get { return propertyName; } }

		/// <summary>
		///     Возвращает и задает название пользовательского свойства. 
		/// </summary>
		public string UserLikeName
		{
			get { return propertyUserLikeName; }
			// Null is stored as an empty string, so the getter never returns null.
			set { propertyUserLikeName = value == null ? String.Empty : value; }
		}

		/// <summary>
		///     Возвращает и задает тип данных для свойства.
		/// </summary>
		public SqlDbType DbType
		{
			get { return dbType; }
			set { dbType = value; }
		}

		/// <summary>
		///     Возвращает все значения свойства.
		/// </summary>
		public List<Object> Values
		{
			// Creates the list on first read so callers can add to it directly. HasValues then
			// counts those additions.
			get { return values ?? (values = new List<object>()); }
		}

		/// <summary>
		///     Возвращает первое значение свойства (фактически единственное для одиночных свойств).
		/// </summary>
		public Object Value
		{
			get { return values == null || values.Count <= 0 ? null : values[0]; }
		}

		/// <summary>
		///     Задает значение свойства. Принимает как единичное значение, так и список.
		/// </summary>
		/// <param name="value">Значение свойства.</param>
		public void SetValue(object value) {
			// Clearing first means SetValue(null) leaves the property with no values.
			if(values != null && values.Count > 0) values.Clear();

			if(value == null) return;

			if(values == null) values = new List<object>();

			System.Collections.IEnumerable enumerable = null;
			// For a multiple property any IEnumerable is flattened. A string is enumerable too, so
			// it is stored as its separate characters.
			if(isMultiple && (enumerable = value as System.Collections.IEnumerable) != null) {
				foreach(object o in enumerable) values.Add(o);
			} else {
				// A single property keeps only the first item of a list. An empty list stores one
				// null, so HasValues is true while Value is null.
				System.Collections.IList colValues = value as System.Collections.IList;
				values.Add(colValues != null ? colValues.Count > 0 ? colValues[0] : null : value);
			}
		}

		/// <summary>
		///     Возвращает или задает флаг множественности.
		/// </summary>
		public bool IsMultiple { get { return isMultiple; } set { isMultiple = value; } }

		public bool IsFile { get { return isFile; } set { isFile = value; } }

		/// <summary>
		///     Возвращает признак, задано ли хотя бы одно значение.
		/// </summary>
		public bool HasValues { get { return values != null && values.Count > 0; } }

		/// <summary>
		///     Возвращает все значения свойства, приведенные к типу <see cref="System.Int32"/>.
		/// </summary>
		/// <returns>Список значений, приведенные к типу <see cref="System.Int32"/>.</returns>
		public int[] GetValuesAsInt32() { return GetValuesAsInt32(false); }

		/// <summary>
		///     Возвращает все значения свойства, приведенные к типу <see cref="System.Int32"/>.
		/// </summary>
		/// <param name="distinct">Признак, нужно ли исключать дублирующиеся значения.</param>
		/// <returns>Список значений, приведенные к типу <see cref="System.Int32"/>.</returns>
		public int[] GetValuesAsInt32(bool distinct) {
			int count = values == null ? 0 : values.Count;
			if(count == 0) return new int[0];
			// A single property converts only its first value, even if more were added through
			// Values.
			if(!isMultiple && count > 1) count = 1;
			List<int> list = new List<int>();
			// The catch is outside the loop, so the first value that fails to convert ends it. The
			// values converted so far are returned. Example: {1, "x", 3} gives [1].
			try {
				for(int i = 0; i < count; i++) {
					int value = Convert.ToInt32(values[i]);
					// Distinct keeps the first occurrence and the original order.
					if(!distinct || !list.Contains(value)) list.Add(value);
				}
			} catch { }
			return list.ToArray();
		}


		private int fieldId;

		/// <summary>
		///     Получает или задает ID поля в таблице тимплейта поля.
		/// </summary>
		public int FieldId {
			get { return fieldId; }
			set {
				// The cached field is dropped only when the id actually changes.
				if(fieldId == value) return;
				fieldId = value;
				this.field = null;
			}
		}

		private BXCustomField field;

		/// <summary>
		///     Получает описание поля данным тимплейта поля.
		/// </summary>
		public BXCustomField Field {
			// Ids of zero or less give null without a lookup. A null result from GetById is not
			// cached and is looked up again on the next read.
			get { return this.field ?? (fieldId <= 0 ? null : (this.field = BXCustomField.GetById(fieldId))); }
		}

		public string ToHtml(string substituteForEmptyHtml, string separatorHtml) {
			int count = values == null ? 0 : values.Count;

			if(count == 0)
				return substituteForEmptyHtml == null ? String.Empty : substituteForEmptyHtml;

			BXCustomType type = Field == null ? null : BXCustomTypeManager.GetCustomType(Field.CustomTypeId);

			// Without a custom type the plain text path is used. Substitute and separator are
			// decoded first so that, once the whole string is encoded, "&amp;" comes out as
			// "&amp;" and not "&amp;amp;".
			if(type == null)
				return HttpUtility.HtmlEncode(ToString(HttpUtility.HtmlDecode(substituteForEmptyHtml), HttpUtility.HtmlDecode(separatorHtml)));

			BXCustomTypePublicView view = type.CreatePublicView();
			view.Init(this, Field);

			// The substitute is returned as given, so it must already be HTML.
			return view.IsEmpty ? (substituteForEmptyHtml == null ? String.Empty : substituteForEmptyHtml) : view.GetHtml(separatorHtml);
		}

		public string ToHtml() {
			return ToHtml(null, null);
		}

		/// <summary>
		///     Возвращает строковое представление пользовательских свойств
		/// </summary>
		public string ToString(string substituteForEmpty, string separator) {
			int count = values == null ? 0 : values.Count;

			if(count == 0) return substituteForEmpty == null ? String.Empty : substituteForEmpty;

			if(!isMultiple) {
				object value = values[0];
				return value == null ? (substituteForEmpty == null ? String.Empty : substituteForEmpty) : value.ToString();
			}

			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			int i = 0;
			while(i < count) {
				object value = values[i];
				// A null separator falls back to ", ", and null items become the substitute.
				if(i != 0) sb.Append(separator ?? ", ");
				sb.Append(value == null ? substituteForEmpty ?? String.Empty : value.ToString());
				i++;
			}
			return sb.ToString();
		}

		/// <summary>
		///     Возвращает строковое представление пользовательских свойств
		/// </summary>
		public override string ToString() {
			return ToString(null, null);
		}

	}
}
