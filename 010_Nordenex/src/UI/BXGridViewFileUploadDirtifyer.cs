using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	/// <summary>
	/// Marks a row dirty when one of its file uploads has received a file.
	/// </summary>
	public class BXGridViewFileUploadDirtifyer : BXGridViewDirtyfier
	{
		private List<FileUpload> uploads = new List<FileUpload>();

		public List<FileUpload> Uploads
		{
			get { return this.uploads; }
		}

		public override void FillDirtyRows(Collection<int> dirtyRows)
		{
			foreach (FileUpload upload in this.uploads)
				if (upload.HasFile)
					AddRow(dirtyRows, GetRowIndex(upload));
		}
	}
}
