/*
 * Keeps a stack of dictionary layers so that message processors can temporarily override
 * attributes and later keep or discard the changes. The constructor creates a base layer. Override
 * pushes a layer that shares the current dictionary and returns an opaque key. Any mutation on a
 * layer that is not marked as allocated first copies the dictionary, so layers below keep their
 * contents. Restore(key) returns to the keyed layer and drops everything above it. Cancel(key)
 * drops that layer too and goes back to the one beneath. Lock blocks mutations on the current
 * layer until Restore or Cancel unlocks it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Nordenex.CommunicationUtility
{
	public class BXMessageProcessorAttributes : IDictionary<object, object>
	{
		/// <summary>
		/// One layer of the stack. Because it is a struct, every change to cur must be written back
		/// into states, as Allocate, Restore, Cancel and Lock do.
		/// </summary>
		private struct State
		{
			public bool Allocated;
			public object Key;
			public Dictionary<object, object> Storage;
			public bool Locked;
		}

		private List<State> states;
		/// <summary>
		/// Copy of the top entry of states; all dictionary members read and write through
		/// cur.Storage.
		/// </summary>
		private State cur;

		/// <summary>
		/// The base layer has a null Key, so Restore and Cancel can never match it.
		/// </summary>
		public BXMessageProcessorAttributes()
		{
			states = new List<State>();
			cur = new State();
			cur.Allocated = true;
			cur.Storage = new Dictionary<object, object>();
			states.Add(cur);
		}

		/// <summary>
		/// Copy-on-write step called by every mutator. A non-allocated layer still shares its
		/// dictionary with the layer below, so the dictionary is cloned before the write and the
		/// new reference is stored in the top list slot.
		/// </summary>
		private void Allocate()
		{
			if (cur.Allocated)
				return;
			cur.Storage = new Dictionary<object, object>(cur.Storage);
			states[states.Count - 1] = cur;
		}

		/// <summary>
		/// The new layer starts unlocked and unallocated, even when the layer below was locked.
		/// Example: states [S0] becomes [S0, S1]; S1 shares S0's dictionary until the first Add,
		/// which clones it.
		/// </summary>
		public object Override()
		{
			Dictionary<object, object> attrs = cur.Storage;
			cur = new State();
			cur.Storage = attrs;
			cur.Key = new object();
			states.Add(cur);
			return cur.Key;
		}

		/// <summary>
		/// Keys are matched by reference. Example: with [S0, S1(K1), S2(K2)], Restore(K1) makes S1
		/// current, unlocks it and leaves [S0, S1], keeping S1's changes.
		/// </summary>
		public void Restore(object key)
		{
			if (key == null)
				throw new ArgumentNullException("key");
			int index = -1;
			for (int i = states.Count - 1; i >= 0; i--)
			{
				if (states[i].Key == key)
				{
					index = i;
					break;
				}
			}
			if (index == -1)
				throw new KeyNotFoundException("State with provided key is not found");
			this.cur = states[index];
			cur.Locked = false;
			states[index] = cur;
			index++;
			if (index < states.Count)
				states.RemoveRange(index, states.Count - index);
		}

		/// <summary>
		/// With [S0, S1(K1), S2(K2)], Cancel(K1) makes S0 current, unlocks it and leaves [S0], so
		/// changes made under K1 and K2 are gone. The base layer has no key, so the found index is
		/// at least 1 and index-1 stays in range.
		/// </summary>
		public void Cancel(object key)
		{
			if (key == null)
				throw new ArgumentNullException("key");
			int index = -1;
			for (int i = states.Count - 1; i >= 0; i--)
			{
				if (states[i].Key == key)
				{
					index = i;
					break;
				}
			}
			if (index == -1)
				throw new KeyNotFoundException("State with provided key is not found");
			index--;
			this.cur = states[index];
			cur.Locked = false;
			states[index] = cur;
			index++;
			states.RemoveRange(index, states.Count - index);
		}

		/// <summary>
		/// Only mutators check the flag; reads and the enumerators still work on a locked layer.
		/// </summary>
		public void Lock()
		{
			cur.Locked = true;
			states[states.Count - 1] = cur;
		}

		public void Add(object key, object value)
		{
			if (cur.Locked)
				throw new InvalidOperationException("Collection is locked");
			Allocate();
			cur.Storage.Add(key, value);
		}

		public bool ContainsKey(object key)
		{
			return cur.Storage.ContainsKey(key);
		}

		public ICollection<object> Keys
		{
			get { return cur.Storage.Keys; }
		}

		public bool Remove(object key)
		{
			if (cur.Locked)
				throw new InvalidOperationException("Collection is locked");
			Allocate();
			return cur.Storage.Remove(key);
		}

		public bool TryGetValue(object key, out object value)
		{
			return cur.Storage.TryGetValue(key, out value);
		}

		public ICollection<object> Values
		{
			get { return cur.Storage.Values; }
		}

		public object this[object key]
		{
			get { return cur.Storage[key]; }
			set 
			{
				if (cur.Locked)
					throw new InvalidOperationException("Collection is locked");
				Allocate();
				cur.Storage[key] = value;
			}
		}

		void ICollection<KeyValuePair<object, object>>.Add(KeyValuePair<object, object> item)
		{
			if (cur.Locked)
				throw new InvalidOperationException("Collection is locked");
			Allocate();
			((IDictionary<object, object>)cur.Storage).Add(item);
		}

		public void Clear()
		{
			if (cur.Locked)
				throw new InvalidOperationException("Collection is locked");
			Allocate();
			cur.Storage.Clear();
		}

		bool ICollection<KeyValuePair<object, object>>.Contains(KeyValuePair<object, object> item)
		{
			return ((IDictionary<object, object>)cur.Storage).Contains(item);
		}

		void ICollection<KeyValuePair<object, object>>.CopyTo(KeyValuePair<object, object>[] array, int arrayIndex)
		{
			((IDictionary<object, object>)cur.Storage).CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get { return cur.Storage.Count; }
		}

		bool ICollection<KeyValuePair<object, object>>.IsReadOnly
		{
			// Reports read-only while the current layer is locked, matching the exceptions thrown
			// by the mutators.
			get { return cur.Locked || ((IDictionary<object, object>)cur.Storage).IsReadOnly; }
		}

		bool ICollection<KeyValuePair<object, object>>.Remove(KeyValuePair<object, object> item)
		{
			if (cur.Locked)
				throw new InvalidOperationException("Collection is locked");
			Allocate();
			return ((IDictionary<object, object>)cur.Storage).Remove(item);
		}

		public IEnumerator<KeyValuePair<object, object>> GetEnumerator()
		{
			return ((IDictionary<object, object>)cur.Storage).GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return ((System.Collections.IEnumerable)cur.Storage).GetEnumerator();
		}
	}
}
