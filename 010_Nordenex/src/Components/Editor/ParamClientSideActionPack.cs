/*
 * Groups several client-side actions so they are registered and scripted as one. The list stays
 * null until a non-null collection is passed in, an item is added or the pack is enumerated, and
 * every member treats null as empty. The indexer, RegisterClientScripts and
 * GetRegistratorConstructionScript walk the same list in insertion order, forwarding each call to
 * the items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;

namespace Nordenex.Components.Editor
{
	public class ParamClientSideActionPack : ParamClientSideAction, IEnumerable<ParamClientSideAction>
	{
		private List<ParamClientSideAction> _items;

		public ParamClientSideActionPack()
			: base(ParamClientSideActionType.Pack)
		{
		}

		public ParamClientSideActionPack(IEnumerable<ParamClientSideAction> items)
			: base(ParamClientSideActionType.Pack)
		{
			if (items != null)
			{
				_items = new List<ParamClientSideAction>(items);
			}
		}

		public ParamClientSideActionPack(params ParamClientSideAction[] items)
			: base(ParamClientSideActionType.Pack)
		{
			if (items != null)
			{
				_items = new List<ParamClientSideAction>(items);
			}
		}

		/// <summary>
		/// Returns a copy, so changing the array does not change the pack. An empty pack gives a
		/// zero-length array.
		/// </summary>
		public ParamClientSideAction[] GetItems()
		{
			int count = _items != null ? _items.Count : 0;
			ParamClientSideAction[] items = new ParamClientSideAction[count];

			for (int i = 0; i < count; i++)
			{
				items[i] = _items[i];
			}

			return items;
		}

		public ParamClientSideAction this[int index]
		{
			get
			{
				int count = _items != null ? _items.Count : 0;
				if (index < 0 || index >= count)
				{
					throw new ArgumentOutOfRangeException("index", string.Format("Index is out of range! Items count is '{0}', index is '{1}'.", count, index));
				}

				return _items[index];
			}
			set
			{
				int count = _items != null ? _items.Count : 0;
				if (index < 0 || index >= count)
				{
					throw new ArgumentOutOfRangeException("index", string.Format("Index is out of range! Items count is '{0}', index is '{1}'.", count, index));
				}

				_items[index] = value;
			}
		}

		public void AddItem(ParamClientSideAction item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}

			// Duplicates are detected with List.IndexOf, so the same instance, or an equal one if
			// equality is overridden, cannot be added twice.
			if (_items != null && _items.Count > 0 && _items.IndexOf(item) >= 0)
			{
				throw new InvalidOperationException("Item already exists!");
			}

			if (_items == null)
			{
				_items = new List<ParamClientSideAction>();
			}

			_items.Add(item);
		}

		/// <summary>
		/// Removing an item that is not in the list does nothing and does not throw.
		/// </summary>
		public void RemoveItem(ParamClientSideAction item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}

			if (_items == null || _items.Count == 0)
			{
				return;
			}

			_items.Remove(item);
		}

		public void RemoveItemByIndex(int index)
		{
			int count = _items != null ? _items.Count : 0;

			if (index < 0 || index >= count)
			{
				throw new ArgumentOutOfRangeException("index", string.Format("Index is out of range! Items count is '{0}', index is '{1}'.", count, index));
			}

			_items.RemoveAt(index);
		}

		IEnumerator<ParamClientSideAction> IEnumerable<ParamClientSideAction>.GetEnumerator()
		{
			// Enumerating creates the empty list as a side effect.
			if (_items == null)
			{
				_items = new List<ParamClientSideAction>();
			}

			return _items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			if (_items == null)
			{
				_items = new List<ParamClientSideAction>();
			}

			return ((IEnumerable)_items).GetEnumerator();
		}

		public override void RegisterClientScripts(Page page)
		{
			// Base registration runs first, then each item in list order.
			base.RegisterClientScripts(page);

			int count = _items != null ? _items.Count : 0;
			if (count == 0)
			{
				return;
			}

			for (int i = 0; i < count; i++)
			{
				_items[i].RegisterClientScripts(page);
			}
		}

		public override string GetRegistratorConstructionScript()
		{
			StringBuilder sb = new StringBuilder();
			// Builds one JS object whose register function passes its own el, itemElementByIdFunc
			// and contextId to each item's registrator. Item scripts that mention el, such as the
			// group view ones, see this function's parameter.
			sb.Append("new Object({ register: function(el, itemElementByIdFunc, contextId){");

			int nCount = (_items != null ? _items.Count : 0);
			for (int i = 0; i < nCount; i++)
			{
				string script = _items[i].GetRegistratorConstructionScript();
				if (!string.IsNullOrEmpty(script))
				{
					// The variable suffix is the list index, so items without a script leave gaps:
					// scripts from items 0 and 2 give registrator_0 and registrator_2. register is
					// called only when the variable holds an object with a register function.
					sb.AppendFormat("var registrator_{0} = {1} ", i.ToString(), script);
					sb.AppendFormat("if(typeof(registrator_{0}) == \"object\" && typeof(registrator_{0}.register) == \"function\"){{ registrator_{0}.register(el, itemElementByIdFunc, contextId); }} ", i.ToString(), script);
				}
			}

			sb.Append("} });");

			return sb.ToString();
		}
	}
}
