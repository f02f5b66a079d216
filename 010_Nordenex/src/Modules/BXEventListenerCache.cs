/*
 * Pairs each event key with a receiver and remembers the receiver's runtime type, and keeps those
 * entries in a list that can be sorted by key length first and then by case-insensitive text.
 * FindEventHandlers depends on that order. It scans from the shortest keys and stops at the first
 * key longer than the event name. A key matches an event when it equals the event name, ignoring
 * case, or is a dotted prefix of it. An optional filter keeps only receivers whose type's full
 * name contains one of the given substrings.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.Modules
{
	public class BXEventListenerCacheEntry : IComparable<BXEventListenerCacheEntry>
	{
		private string _key;
		private IBXMessageReceiver _value;
		/// <summary>
		/// Set by the Value setter from the receiver's GetType; FilterEventHandlers matches against
		/// its FullName.
		/// </summary>
		private Type _valueType;
		private string note;

		internal string Note
		{
			get { return this.note; }
		}

		public BXEventListenerCacheEntry(string key, IBXMessageReceiver listener)
		{
			this.Key = key;
			this.Value = listener;
		}

		public BXEventListenerCacheEntry(string key, IBXMessageReceiver listener, string note)
			: this(key, listener)
		{
			this.note = note;
		}

		public Type CachedType
		{
			get { return this._valueType; }
		}

		public IBXMessageReceiver Value
		{
			get { return _value; }
			set 
			{
				this._value = value;
				if (this._value != null)
				{
					try
					{
						this._valueType = this._value.GetType();
					}
					catch
					{
						this._valueType = null;
					}
				}
			}
		}

		public string Key
		{
			get { return _key; }
			set { _key = value; }
		}

		/// <summary>
		/// Orders by key length, then by case-insensitive text, and treats keys equal apart from
		/// case as equal. For example, "Main" against "Main.Save" gives 4 - 9 = -5, so shorter keys
		/// sort first.
		/// </summary>
		protected virtual int CompareTo(BXEventListenerCacheEntry other)
		{
			if (this.Key.Equals(other.Key, StringComparison.OrdinalIgnoreCase))
				return 0;

			if ((this.Key.Length > other.Key.Length) || (this.Key.Length < other.Key.Length))
				return (this.Key.Length - other.Key.Length);

			return string.Compare(this.Key, other.Key, true);
		}

		#region IComparable<BXEventListenerCacheEntry> Members
		/// <summary>
		/// Sort() on the cache uses this explicit implementation, which forwards to the overridable
		/// CompareTo.
		/// </summary>
		int IComparable<BXEventListenerCacheEntry>.CompareTo(BXEventListenerCacheEntry other) 
		{
			return this.CompareTo(other);
		}
		#endregion
	}

	public class BXEventListenerCache : List<BXEventListenerCacheEntry>
	{
		/// <summary>
		/// For example, listener "Main" matches event "main" and "Main.Save", but not "MainSave" or
		/// "Mains.Save", because the prefix must end with a dot.
		/// </summary>
		public virtual bool IsEventListener(string listener, string inEvent)
		{
			if (inEvent.Equals(listener, StringComparison.OrdinalIgnoreCase))
				return true;

			if (inEvent.StartsWith(listener + @".", StringComparison.OrdinalIgnoreCase))
				return true;

			return false;
		}

		public virtual BXEventCollection FindEventHandlers(string inEvent)
		{
			return FindEventHandlers(inEvent, null);
		}

		/// <summary>
		/// Each match becomes a BXEvent that carries the entry's position i in the sorted list, the
		/// requested event name and the receiver. The result is empty when nothing matches.
		/// </summary>
		public virtual BXEventCollection FindEventHandlers(string inEvent, string[] filter)
		{
			BXEventCollection res = new BXEventCollection();
			BXEventListenerCacheEntry entry;
			string key;
			// The early break is correct only while the list is sorted with CompareTo. A key
			// longer than the event can neither equal it nor be a dotted prefix of it.
			for (int i = 0; i < this.Count; i++)
			{
				entry = this[i];
				key = entry.Key;
				if (key.Length > inEvent.Length)		// we reached the area with identifiers with bigger length
					break;
				if (this.IsEventListener(key, inEvent)  && FilterEventHandlers(entry, filter))
					res.Add(new BXEvent(i, inEvent, entry.Value));
			}
			return res;
		}

		/// <summary>
		/// A null filter lets every entry through, while an empty array lets none through. Each
		/// substring test is case-sensitive and ordinal, and the first hit passes the entry.
		/// </summary>
		public virtual bool FilterEventHandlers(BXEventListenerCacheEntry entry, string[] filter)
		{
			if (filter == null)
				return true;

			foreach (string s
				in filter)
			{
				if (entry.CachedType.FullName.Contains(s))
					return true;
			}
			return false;
		}
	}
}
