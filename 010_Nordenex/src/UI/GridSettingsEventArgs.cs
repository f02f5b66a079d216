using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	/// <summary>
	/// User settings of a BXGridView: the visible fields as indices into the original field list
	/// (in display order), the page size and the sort.
	/// </summary>
	public class GridSettingsEventArgs : EventArgs
	{
		private int[] userFieldsI;
		private List<DataControlField> userFields = new List<DataControlField>();
		private int pageSize;
		private string sortField;
		private string sortOrder;

		public GridSettingsEventArgs(int[] userFieldsI, int pageSize, string sortField, string sortOrder)
		{
			this.userFieldsI = userFieldsI ?? new int[0];
			this.pageSize = pageSize;
			this.sortField = sortField ?? string.Empty;
			this.sortOrder = sortOrder ?? string.Empty;
		}

		public int[] UserFieldsI
		{
			get { return this.userFieldsI; }
		}

		/// <summary>
		/// Filled by MakeFieldsPermutation.
		/// </summary>
		public List<DataControlField> UserFields
		{
			get { return this.userFields; }
		}

		public int PageSize
		{
			get { return this.pageSize; }
		}

		public string SortField
		{
			get { return this.sortField; }
		}

		/// <summary>
		/// "asc" or "desc".
		/// </summary>
		public string SortOrder
		{
			get { return this.sortOrder; }
		}

		/// <summary>
		/// Maps UserFieldsI onto the given fields. Returns false (and leaves UserFields empty) when
		/// there are no indices or one of them is out of range.
		/// </summary>
		public bool MakeFieldsPermutation(IList<DataControlField> originalFields)
		{
			this.userFields.Clear();
			if (originalFields == null || this.userFieldsI.Length == 0)
				return false;

			foreach (int index in this.userFieldsI)
			{
				if (index < 0 || index >= originalFields.Count)
				{
					this.userFields.Clear();
					return false;
				}
				this.userFields.Add(originalFields[index]);
			}
			return true;
		}
	}
}
