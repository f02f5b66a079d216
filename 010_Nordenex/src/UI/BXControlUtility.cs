using System;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// Searches in the control tree.
	/// </summary>
	public static class BXControlUtility
	{
		/// <summary>
		/// Finds a control by ID anywhere below root, looking through all naming containers (the
		/// plain FindControl looks only inside the naming container of root). The ID may also be
		/// a path with '$' that FindControl resolves.
		/// </summary>
		public static Control FindControlEx(string id, Control root)
		{
			if (string.IsNullOrEmpty(id) || root == null)
				return null;

			Control found = root.FindControl(id);
			return found ?? FindById(id, root);
		}

		private static Control FindById(string id, Control root)
		{
			foreach (Control child in root.Controls)
			{
				if (string.Equals(child.ID, id, StringComparison.Ordinal))
					return child;
				Control found = FindById(id, child);
				if (found != null)
					return found;
			}
			return null;
		}

		/// <summary>
		/// Nearest parent of the control that is of type T, or null.
		/// </summary>
		public static T FindParentControlOfType<T>(Control control) where T : Control
		{
			for (Control c = control != null ? control.Parent : null; c != null; c = c.Parent)
			{
				T result = c as T;
				if (result != null)
					return result;
			}
			return null;
		}
	}
}
