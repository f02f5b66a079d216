using System;
using System.Data;
using System.Globalization;

namespace Nordenex
{
	/// <summary>
	/// Custom type "Nordenex.System.Double": a number with a fraction, kept in a float column.
	/// </summary>
	public class BXCustomTypeDouble : BXCustomType
	{
		public override string TypeName
		{
			get { return "Nordenex.System.Double"; }
		}

		public override SqlDbType DbType
		{
			get { return SqlDbType.Float; }
		}

		public override BXCustomTypePublicEdit CreatePublicEditor()
		{
			return new PublicEdit(this);
		}

		public override BXCustomTypePublicView CreatePublicView()
		{
			return new BXCustomTypeTextPublicView();
		}

		/// <summary>
		/// Reads and shows numbers in the current culture, as the user writes them.
		/// </summary>
		private sealed class PublicEdit : BXCustomTypeTextPublicEdit
		{
			public PublicEdit(BXCustomType type)
				: base(type)
			{
			}

			protected override bool TryParse(string text, out object value)
			{
				double number;
				value = double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out number) ? (object)number : null;
				return value != null;
			}

			protected override string InvalidValueMessageId
			{
				get { return "FieldValueMustBeNumber"; }
			}
		}
	}
}
