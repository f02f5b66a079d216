using System;
using Nordenex.DataLayer;

namespace Nordenex.UI
{
	/// <summary>
	/// Pages counted from the end of the list, so a page keeps its records when new ones are added
	/// at the start: page 1 holds the last RecordsPerPage records, and the highest page (the
	/// default one) holds the first records. When that first page would get fewer than
	/// MinRecordsInverse records they are joined to the next page instead.
	/// </summary>
	public class BXInversePagingHelper : BXPagingHelper
	{
		private int minRecordsInverse;

		public BXInversePagingHelper(int totalCount, int recordsPerPage, int minRecordsInverse)
			: base(totalCount, recordsPerPage)
		{
			this.minRecordsInverse = minRecordsInverse;
		}

		public override int Count
		{
			get
			{
				if (RecordsPerPage <= 0)
					return TotalCount > 0 ? 1 : 0;

				int count = TotalCount / RecordsPerPage;
				int rest = TotalCount % RecordsPerPage;
				if (rest > 0 && (count == 0 || rest >= this.minRecordsInverse))
					count++;
				return count;
			}
		}

		public override int DefaultPageIndex
		{
			get { return Math.Max(Count, 1); }
		}

		public override BXPagingOptions GetPagingOptions(int pageIndex)
		{
			int count = Count;
			if (RecordsPerPage <= 0 || count <= 1)
				return new BXPagingOptions(0, Math.Max(TotalCount, RecordsPerPage));

			pageIndex = Math.Min(Math.Max(pageIndex, 1), count);
			// The highest page starts the list and takes everything the lower pages leave.
			if (pageIndex == count)
				return new BXPagingOptions(0, TotalCount - (count - 1) * RecordsPerPage);

			return new BXPagingOptions(TotalCount - pageIndex * RecordsPerPage, RecordsPerPage);
		}
	}
}
