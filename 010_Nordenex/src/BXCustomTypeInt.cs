/*
 * Defines the whole-number custom type: it is stored in an int column, shown by the plain text
 * view, and edited by the text editor, which turns each posted text into an int through the parser
 * below.
 */
using System;
using System.Data;
using System.Globalization;

namespace Nordenex
{
	/// <summary>
	/// Custom type "Nordenex.System.Int": a whole number, kept in an int column.
	/// </summary>
	public class BXCustomTypeInt : BXCustomType
	{
		public override string TypeName
		{
			get { return "Nordenex.System.Int"; }
		}

		public override SqlDbType DbType
		{
			get { return SqlDbType.Int; }
		}

		public override BXCustomTypePublicEdit CreatePublicEditor()
		{
			return new PublicEdit(this);
		}

		public override BXCustomTypePublicView CreatePublicView()
		{
			return new BXCustomTypeTextPublicView();
		}

		private sealed class PublicEdit : BXCustomTypeTextPublicEdit
		{
			public PublicEdit(BXCustomType type)
				: base(type)
			{
			}

			protected override bool TryParse(string text, out object value)
			{
				int number;
				// NumberStyles.Integer allows only surrounding spaces and a sign, so " -7 " gives
				// -7, while "1,200" or "3.5" gives null and the base editor leaves that value out.
				value = int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out number) ? (object)number : null;
				return value != null;
			}

			protected override string InvalidValueMessageId
			{
				get { return "FieldValueMustBeNumber"; }
			}
		}
	}
}
