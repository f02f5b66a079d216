using System;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Параметры выполнения запроса: постраничный вывод и транзакция.
	/// </summary>
	public class BXQueryParams
	{
		private BXPagingOptions pagingOptions;
		private BXSqlTransaction transaction;

		public BXQueryParams()
		{
		}

		public BXQueryParams(BXPagingOptions pagingOptions)
		{
			this.pagingOptions = pagingOptions;
		}

		/// <summary>
		/// Paging applies only when options with a positive row count are set.
		/// </summary>
		public bool AllowPaging
		{
			get { return pagingOptions != null && pagingOptions.maximumRows > 0; }
		}

		public int PagingStartIndex
		{
			get { return pagingOptions != null ? pagingOptions.startRowIndex : 0; }
		}

		public int PagingRecordCount
		{
			get { return pagingOptions != null ? pagingOptions.maximumRows : 0; }
		}

		/// <summary>
		/// The transaction the query runs in; null means its own connection.
		/// </summary>
		public BXSqlTransaction Transaction
		{
			get { return transaction; }
			set { transaction = value; }
		}
	}
}
