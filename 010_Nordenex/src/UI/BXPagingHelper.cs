using System;
using Nordenex.DataLayer;

namespace Nordenex.UI
{
	/// <summary>
	/// Splits a record list into pages. Page indices are 1-based; Count is the number of pages.
	/// </summary>
	public abstract class BXPagingHelper
	{
		private int totalCount;
		private int recordsPerPage;

		protected BXPagingHelper(int totalCount, int recordsPerPage)
		{
			this.totalCount = Math.Max(totalCount, 0);
			this.recordsPerPage = recordsPerPage;
		}

		public int TotalCount
		{
			get { return this.totalCount; }
		}

		public int RecordsPerPage
		{
			get { return this.recordsPerPage; }
		}

		/// <summary>
		/// Number of pages.
		/// </summary>
		public abstract int Count { get; }

		/// <summary>
		/// Page shown when no page is requested.
		/// </summary>
		public abstract int DefaultPageIndex { get; }

		/// <summary>
		/// Page index for a page number from the request.
		/// </summary>
		public virtual int GetPageIndex(int page)
		{
			return page;
		}

		/// <summary>
		/// Rows of the page.
		/// </summary>
		public abstract BXPagingOptions GetPagingOptions(int pageIndex);
	}
}
