using System;
using System.Data;

namespace Nordenex
{
	/// <summary>
	/// Custom type "Nordenex.System.Text": a string, kept in an nvarchar column.
	/// </summary>
	public class BXCustomTypeText : BXCustomType
	{
		public override string TypeName
		{
			get { return "Nordenex.System.Text"; }
		}

		public override SqlDbType DbType
		{
			get { return SqlDbType.NVarChar; }
		}

		public override BXCustomTypePublicEdit CreatePublicEditor()
		{
			return new BXCustomTypeTextPublicEdit(this);
		}

		public override BXCustomTypePublicView CreatePublicView()
		{
			return new BXCustomTypeTextPublicView();
		}
	}
}
