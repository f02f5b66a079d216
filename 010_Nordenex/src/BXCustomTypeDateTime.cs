using System;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;

namespace Nordenex
{
	/// <summary>
	/// Custom type "Nordenex.System.DateTime": a date, with its time of day when the field's
	/// "showTime" setting is on, kept in a datetime column.
	/// </summary>
	public class BXCustomTypeDateTime : BXCustomType
	{
		public override string TypeName
		{
			get { return "Nordenex.System.DateTime"; }
		}

		public override SqlDbType DbType
		{
			get { return SqlDbType.DateTime; }
		}

		public override BXCustomTypePublicEdit CreatePublicEditor()
		{
			return new PublicEdit(this);
		}

		public override BXCustomTypePublicView CreatePublicView()
		{
			return new PublicView();
		}

		/// <summary>
		/// "G" (date and time) or "d" (date) in the current culture.
		/// </summary>
		private static string Format(object value, BXCustomField field)
		{
			if (!(value is DateTime))
				return Convert.ToString(value, CultureInfo.CurrentCulture);
			return ((DateTime)value).ToString(field.Settings.GetBool("showTime") ? "G" : "d", CultureInfo.CurrentCulture);
		}

		private sealed class PublicEdit : BXCustomTypeTextPublicEdit
		{
			public PublicEdit(BXCustomType type)
				: base(type)
			{
			}

			protected override string FormatValue(object value)
			{
				return Format(value, Field);
			}

			/// <summary>
			/// Without "showTime" the time of day is dropped. Dates outside the column's range
			/// (SqlDateTime starts at 1753) are refused.
			/// </summary>
			protected override bool TryParse(string text, out object value)
			{
				DateTime date;
				value = null;
				if (!DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out date)
					|| date < SqlDateTime.MinValue.Value || date > SqlDateTime.MaxValue.Value)
					return false;
				value = Field.Settings.GetBool("showTime") ? date : date.Date;
				return true;
			}

			protected override string InvalidValueMessageId
			{
				get { return "FieldValueMustBeDate"; }
			}
		}

		private sealed class PublicView : BXCustomTypeTextPublicView
		{
			protected override string FormatValue(object value)
			{
				return Format(value, Field);
			}
		}
	}
}
