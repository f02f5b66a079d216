/*
 * Keeps an ordered list of sort pairs in which no two pairs share a Field, and writes them as
 * ORDER BY text. AddItem and InsertItem return false for null and for duplicate fields. RemoveItem
 * matches pairs by Field, not by reference. MakeOrderBy lets each pair write its own text and
 * joins the results with ", ".
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Nordenex.Search
{
	public class BXSearchOrderBy
	{
		private List<BXSearchOrderByPair> items;
		/// <summary>
		/// Created lazily, with capacity 1.
		/// </summary>
		protected List<BXSearchOrderByPair> InternalItems
		{
			get
			{
				return items ?? (items = new List<BXSearchOrderByPair>(1));
			}
		}
		public System.Collections.Generic.IList<BXSearchOrderByPair> Items
		{
			get
			{
				// Each call wraps the live list in a new read-only view, so the view shows later
				// changes but cannot make them.
				return new System.Collections.ObjectModel.ReadOnlyCollection<BXSearchOrderByPair>(InternalItems);
			}
		}

		public bool InsertItem(int position, BXSearchOrderByPair item)
		{
			if (item == null)
				return false;

			for (int i = 0; i < InternalItems.Count; i++)
				if (InternalItems[i].Field == item.Field)
					return false;

			// Out-of-range positions are clamped rather than rejected; a position past the end
			// appends after the last item, e.g. with 3 items position 7 becomes 3.
			if (position < 0) position = 0;
			else if (position > InternalItems.Count) position = InternalItems.Count;

			InternalItems.Insert(position, item);
			return true;
		}

		public bool AddItem(BXSearchOrderByPair item)
		{
			if (item == null)
				return false;

			for (int i = 0; i < InternalItems.Count; i++)
				if (InternalItems[i].Field == item.Field)
					return false;

			InternalItems.Add(item);
			return true;
		}

		/// <summary>
		/// Removes the first pair with the same Field, which need not be the same instance as item.
		/// </summary>
		public bool RemoveItem(BXSearchOrderByPair item)
		{
			if (item == null)
				return false;

			int r = -1;
			for (int i = 0; i < InternalItems.Count && r < 0; i++)
				if (InternalItems[i].Field == item.Field)
					r = i;

			if (r < 0)
				return false;

			InternalItems.RemoveAt(r);
			return true;
		}

		public BXSearchOrderBy()
		{
		}

		public BXSearchOrderBy(params BXSearchOrderByPair[] items)
		{
			if (items == null || items.Length == 0)
				return;

			// The params array is added directly, without the null and duplicate checks that
			// AddItem makes.
			InternalItems.AddRange(items);
		}

		internal void MakeOrderBy(StringBuilder command)
		{
			if (command == null)
				throw new ArgumentNullException("command");

			StringBuilder ob = new StringBuilder();
			for (int i = 0; i < InternalItems.Count; i++)
			{
				// ", " goes before every pair but the first, so two pairs give "a, b"; an empty
				// list appends nothing to command.
				if (ob.Length > 0)
					ob.Append(", ");

				InternalItems[i].MakeOrderBy(ob);
			}

			if (ob.Length > 0)
				command.Append(ob.ToString());
		}
	}
}
