using System;

using Nordenex.UI;

namespace Nordenex.UI.Hermitage
{
	/// <summary>
	/// Separator line between the entries of a panel popup menu. It has no title and no text.
	/// </summary>
	public class BXHermitagePopupMenuSeparator : BXHermitagePopupMenuBaseItem
	{
		public BXHermitagePopupMenuSeparator() { }

		public BXHermitagePopupMenuSeparator(BXPopupMenuSeparator separator)
		{
			if (separator == null)
				throw new ArgumentNullException("separator");

			this.Id = separator.ID;
		}

		public override string Title
		{
			get { return string.Empty; }
			set { }
		}

		public override string Text
		{
			get { return string.Empty; }
			set { }
		}

		public override string ToJson()
		{
			return "{'SEPARATOR':true}";
		}

		public override object Clone()
		{
			BXHermitagePopupMenuSeparator item = new BXHermitagePopupMenuSeparator();
			item.Id = this.Id;
			item.Sort = this.Sort;
			return item;
		}
	}
}
