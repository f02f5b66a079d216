using System;
using System.Data;
using System.Web.UI;

namespace Nordenex
{
	/// <summary>
	/// Describes a kind of custom field value: its id, how it is stored and the controls that
	/// edit and show it.
	/// </summary>
	public abstract class BXCustomType
	{
		/// <summary>
		/// Type id stored with each field, for example "Nordenex.System.Text".
		/// </summary>
		public abstract string TypeName { get; }

		/// <summary>
		/// Column type of the field's values in the value tables.
		/// </summary>
		public abstract SqlDbType DbType { get; }

		/// <summary>
		/// Values are ids of stored files.
		/// </summary>
		public virtual bool IsFile
		{
			get { return false; }
		}

		/// <summary>
		/// The edit control can be cloned to enter several values.
		/// </summary>
		public virtual bool IsClonable
		{
			get { return false; }
		}

		/// <summary>
		/// Control that edits one value in the control panel.
		/// </summary>
		public Control Edit
		{
			get { return new BXCustomTypeEditControl(this); }
		}

		public abstract BXCustomTypePublicEdit CreatePublicEditor();

		public abstract BXCustomTypePublicView CreatePublicView();
	}
}
