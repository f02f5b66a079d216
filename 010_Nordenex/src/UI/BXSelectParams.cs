/*
 * Defines event argument types that pass data between a data-backed control and the code that
 * handles its select, count, insert, update and delete requests. Inputs such as keys, old and new
 * values, sort expression and paging options are fixed in the constructor and exposed read-only.
 * Each result is a settable member the handler fills in: Data for a select, a count for the other
 * operations.
 */
using System;
using System.Collections.Generic;
using Nordenex.DataLayer;
using System.Collections;
using Nordenex.Security;

namespace Nordenex.UI
{
	public class BXSelectEventArgs : EventArgs
	{
		private IEnumerable result;

		private String sortExpression;
		private BXPagingOptions pagingOptions;

		#region Properties
		/// <summary>
		/// This is the select result: it stays null until the handler assigns it, and any
		/// IEnumerable is accepted.
		/// </summary>
		public IEnumerable Data
		{
			get
			{
				return result;
			}
			set
			{
				result = value;
			}
		}

		public String SortExpression
		{
			get
			{
				return sortExpression;
			}
		}

		public BXPagingOptions PagingOptions
		{
			get
			{
				return pagingOptions;
			}
		}
		#endregion

		/// <summary>
		/// Both inputs are stored as given, and neither is checked for null.
		/// </summary>
		public BXSelectEventArgs(
			String sortExpression,
			BXPagingOptions pagingOptions
		)
		{
			this.pagingOptions = pagingOptions;
			this.sortExpression = sortExpression;
		}
	}

	public class BXDeleteEventArgs : EventArgs
	{
		/// <summary>
		/// The handler sets this to the number of rows it removed; it starts at 0 when the handler
		/// leaves it unset.
		/// </summary>
		private Int32 itemsAffected;

		private IDictionary keys;
		private IDictionary oldValues;

		#region Properties
		public Int32 DeletedCount
		{
			get
			{
				return itemsAffected;
			}
			set
			{
				itemsAffected = value;
			}
		}

		public IDictionary Keys
		{
			get
			{
				return keys;
			}
		}

		public IDictionary OldValues
		{
			get
			{
				return oldValues;
			}
		}
		#endregion

		/// <summary>
		/// The dictionaries are kept as the references passed in, so later changes made by the
		/// caller through them stay visible here.
		/// </summary>
		public BXDeleteEventArgs(
			IDictionary keys,
			IDictionary oldValues
		)
		{
			this.keys = keys;
			this.oldValues = oldValues;
		}
	}

	public class BXUpdateEventArgs : EventArgs
	{
		private Int32 itemsAffected;

		private IDictionary keys;
		private IDictionary oldValues;
		private IDictionary newValues;

		#region Properties
		public Int32 UpdatedCount
		{
			get
			{
				return itemsAffected;
			}
			set
			{
				itemsAffected = value;
			}
		}

		public IDictionary Keys
		{
			get
			{
				return keys;
			}
		}

		public IDictionary OldValues
		{
			get
			{
				return oldValues;
			}
		}

		public IDictionary NewValues
		{
			get
			{
				return newValues;
			}
		}
		#endregion

		/// <summary>
		/// Keys pick the row, and OldValues and NewValues carry the values before and after the
		/// change, all stored as the caller's references.
		/// </summary>
		public BXUpdateEventArgs(
			IDictionary keys,
			IDictionary oldValues,
			IDictionary newValues  
		)
		{
			this.keys = keys;
			this.oldValues = oldValues;
			this.newValues = newValues;
		}
	}

	public class BXInsertEventArgs : EventArgs
	{
		private Int32 itemsAffected;

		private IDictionary values;

		#region Properties
		public Int32 InsertedCount
		{
			get
			{
				return itemsAffected;
			}
			set
			{
				itemsAffected = value;
			}
		}

		public IDictionary Values
		{
			get
			{
				return values;
			}
		}
		#endregion

		/// <summary>
		/// Values holds the field values for the new row; InsertedCount is left for the handler to
		/// fill in.
		/// </summary>
		public BXInsertEventArgs(IDictionary values)
		{
			this.values = values;
		}
	}

	/// <summary>
	/// There is no constructor input here: Count starts at 0 and is only an output that the handler
	/// sets.
	/// </summary>
	public class BXSelectCountEventArgs : EventArgs
	{
		#region Properties
		private Int32 count;

		public Int32 Count
		{
			get
			{
				return count;
			}
			set
			{
				count = value;
			}
		}
		#endregion
	}
}
