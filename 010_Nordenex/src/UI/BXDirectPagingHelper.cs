using System;
using Nordenex.DataLayer;

namespace Nordenex.UI
{
	/// <summary>
	/// Pages from the start of the list: page 1 holds the first RecordsPerPage records, the last
	/// page the rest. RecordsPerPage of 0 or less gives one page with all records.
	/// </summary>
	public class BXDirectPagingHelper : BXPagingHelper
	{
		public BXDirectPagingHelper(int totalCount, int recordsPerPage)
			: base(totalCount, recordsPerPage)
		{
		}

		public override int Count
		{
			get
			{
				if (RecordsPerPage <= 0)
					return TotalCount > 0 ? 1 : 0;
				return (TotalCount + RecordsPerPage - 1) / RecordsPerPage;
			}
		}

		public override int DefaultPageIndex
		{
			get { return 1; }
		}

		public override BXPagingOptions GetPagingOptions(int pageIndex)
		{
			if (RecordsPerPage <= 0)
				return new BXPagingOptions(0, TotalCount);
			return new BXPagingOptions((Math.Max(pageIndex, 1) - 1) * RecordsPerPage, RecordsPerPage);
		}
	}
}
