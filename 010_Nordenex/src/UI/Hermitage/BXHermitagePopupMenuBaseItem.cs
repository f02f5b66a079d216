using System;

namespace Nordenex.UI.Hermitage
{
	/// <summary>
	/// Base of every entry of a panel popup menu. Each entry writes itself out as a JavaScript
	/// object literal and can be cloned.
	/// </summary>
	public abstract class BXHermitagePopupMenuBaseItem : ICloneable
	{
		private string id = string.Empty;
		private int sort;
		private BXHermitagePopupMenuLayoutFlag layoutFlags;

		public string Id
		{
			get { return this.id; }
			set { this.id = value ?? string.Empty; }
		}

		public int Sort
		{
			get { return this.sort; }
			set { this.sort = value; }
		}

		public abstract string Title { get; set; }

		public abstract string Text { get; set; }

		/// <summary>
		/// True when the item carries any of the given flags.
		/// </summary>
		public bool CheckLayoutFlag(BXHermitagePopupMenuLayoutFlag flag)
		{
			return (this.layoutFlags & flag) != 0;
		}

		public abstract string ToJson();

		public abstract object Clone();
	}
}
