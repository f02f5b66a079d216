/*
 * Adapts an object that implements ISelectProvider to an ASP.NET DataSourceView. Delete, update,
 * insert, total-row counting, sorting and paging are enabled only when the same object also
 * implements the matching interface. ExecuteSelect passes paging options and the sort expression
 * to the select provider and fills the total row count from the count provider or by enumerating.
 */
using System;
using System.Collections;
using System.Web.UI;
using Nordenex.DataLayer;
using Nordenex.Services;

namespace Nordenex.UI
{
	public class InterfacedDataView : DataSourceView
	{
		/// <summary>
		/// Walks the whole sequence once just to count it. For a query-backed list, this is a full
		/// extra read.
		/// </summary>
		int CountEnumerable(IEnumerable e)
		{
			int c = 0;
			IEnumerator i = e.GetEnumerator();
			while (i.MoveNext()) c++;
			return c;
		}

		ISelectProvider selector;
		IDeleteProvider deleter;
		IUpdateProvider updater;
		IInsertProvider inserter;
		ISelectCountProvider counter;
		bool sortable;
		bool pageable;

		public InterfacedDataView(IDataSource owner, string viewName, object source)
			: base(owner, viewName)
		{
			// The source must at least support selecting, otherwise construction fails. The other
			// roles are optional and stay null when missing.
			if (source == null)
				throw new ArgumentNullException("source");

			this.selector = source as ISelectProvider;
			if (this.selector == null)
				throw new InvalidCastException("Can't convert source object to ISelectProvider");

			this.deleter = source as IDeleteProvider;
			this.updater = source as IUpdateProvider;
			this.inserter = source as IInsertProvider;
			this.counter = source as ISelectCountProvider;

			this.sortable = (source is ISortingCapable);
			this.pageable = (source is IPagingCapable);
		}

		#region Capabilities

		public override bool CanDelete { get { return this.deleter != null; } }
		public override bool CanUpdate { get { return this.updater != null; } }
		public override bool CanInsert { get { return this.inserter != null; } }

		public override bool CanRetrieveTotalRowCount
		{
			get
			{
				return this.counter != null;
			}
		}

		public override bool CanSort { get { return this.sortable; } }
		public override bool CanPage { get { return this.pageable; } }
		#endregion

		#region Overrides

		protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
		{
			// Empty arguments mean an unpaged, unsorted select, with no capability checks and no
			// count.
			if (arguments.Equals(DataSourceSelectArguments.Empty))
				return this.selector.Select(null, null);

			// Only capabilities that the source declares are marked as supported.
			// RaiseUnsupportedCapabilitiesError then throws if the caller asked for sorting or
			// paging beyond them.
			if (this.sortable)
				arguments.AddSupportedCapabilities(DataSourceCapabilities.Sort);
			if (this.pageable)
				arguments.AddSupportedCapabilities(DataSourceCapabilities.Page);

			arguments.RaiseUnsupportedCapabilitiesError(this);

			// Fast result count
			bool retrieved = true;
			if (arguments.RetrieveTotalRowCount)
			{
				// Without a count provider, the total comes from a separate unpaged select that is
				// counted item by item.
				if (this.counter != null)
					arguments.TotalRowCount = this.counter.SelectCount();
				else if (!arguments.Equals(DataSourceSelectArguments.Empty))
					arguments.TotalRowCount = CountEnumerable(this.selector.Select(null, null));
				else
					retrieved = false;
			}

			// Select data
			BXPagingOptions options = null;
			// Paging options are passed only when the source can page; otherwise the provider
			// receives null and returns all rows, sorted by the expression.
			if (this.pageable)
				options = new BXPagingOptions(arguments.StartRowIndex, arguments.MaximumRows);
			IEnumerable result = this.selector.Select(options, arguments.SortExpression);

			// If LazyList slow result count
			if (arguments.RetrieveTotalRowCount && !retrieved)
				arguments.TotalRowCount = CountEnumerable(result);

			return result;
		}

		protected override int ExecuteDelete(IDictionary keys, IDictionary oldValues)
		{
			// Each Execute method forwards to the provider found in the constructor. CanDelete,
			// CanUpdate and CanInsert report whether that provider exists.
			return this.deleter.Delete(keys, oldValues);
		}

		protected override int ExecuteUpdate(IDictionary keys, IDictionary values, IDictionary oldValues)
		{
			return this.updater.Update(keys, values, oldValues);
		}

		protected override int ExecuteInsert(IDictionary values)
		{
			return this.inserter.Insert(values);
		}
		#endregion
	}
}
