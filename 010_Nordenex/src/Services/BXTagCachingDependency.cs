/*
 * Provides a cache dependency keyed by string tags, so cached entries can be expired by tag. Each
 * instance copies its tags and registers itself through a weak reference in one static list, which
 * is guarded by a single lock. The static Invalidate finds every live entry holding any given tag,
 * unregisters it and raises the dependency-changed notification. It prunes dead references as it
 * goes. Disposal also unregisters the instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Caching;

namespace Nordenex.Services
{
	public class BXTagCachingDependency : CacheDependency
	{
		public BXTagCachingDependency(params string[] tags)
		{
			if (tags.Length > 0)
			{
				// Copying stops later changes to the caller's array from altering this
				// dependency's tags.
				Array.Copy(tags, this.tags = new string[tags.Length], tags.Length);
			}
			else
			{
				this.tags = new string[0];
			}
			// Registration happens at construction so that the static Invalidate can find this
			// instance.
			AddItem(this);
		}

		public IEnumerable<string> Tags
		{
			get
			{
				return tags ?? (tags = new string[0]);
			}
		}

		public bool ContainsTag(string tag)
		{
			if (tags == null)
			{
				return false;
			}
			return Array.FindIndex(tags, x => String.Equals(x, tag, StringComparison.Ordinal)) >= 0;
		}

		public bool ContainsAnyTag(IEnumerable<string> tags)
		{
			if (tags == null || this.tags == null || this.tags.Length == 0)
			{
				return false;
			}
			foreach (string tag in tags)
			{
				if (Array.FindIndex(this.tags, x => String.Equals(x, tag, StringComparison.Ordinal)) >= 0)
				{
					return true;
				}
			}
			return false;
		}

		protected override void DependencyDispose()
		{
			if (isAdded)
			{
				RemoveItem(this);
			}
			base.DependencyDispose();
		}

		private string[] tags;
		private bool isAdded;

		#region Items collection manipulation

		private static readonly object itemKey = new object();
		/// <summary>
		/// Weak references let collected dependencies vanish without explicit removal. The list is
		/// created lazily on the first registration.
		/// </summary>
		private static List<WeakReference> items = null;

		private static void AddItem(BXTagCachingDependency item)
		{
			if (item == null || item.isAdded)
			{
				return;
			}
			lock (itemKey)
			{
				if (items == null)
				{
					items = new List<WeakReference>();
				}
				items.Add(new WeakReference(item));
				item.isAdded = true;
			}
		}

		private static void RemoveItem(BXTagCachingDependency item)
		{
			if (item == null || !item.isAdded)
			{
				return;
			}
			lock (itemKey)
			{
				if (items == null || items.Count == 0)
				{
					return;
				}
				int index = items.FindIndex(x => (x.Target as BXTagCachingDependency) == item);
				if (index >= 0)
				{
					items.RemoveAt(index);
				}
				item.isAdded = false;
			}
		}

		#endregion

		public static void Invalidate(IEnumerable<string> tags)
		{
			if (tags == null)
			{
				return;
			}
			lock (itemKey)
			{
				if (items == null || items.Count == 0)
				{
					return;
 				}
				// Walking backwards keeps RemoveAt from shifting entries that have not been
				// visited yet.
				for (int i = items.Count - 1; i >= 0; i--)
				{
					BXTagCachingDependency dependency = (BXTagCachingDependency)items[i].Target;
					if (dependency == null)
					{
						items.RemoveAt(i);
					}
					else if (dependency.ContainsAnyTag(tags))
					{
						items.RemoveAt(i);
						// Cleared before the call, so the RemoveItem inside Invalidate returns at
						// once instead of searching the list again.
						dependency.isAdded = false;
 						dependency.Invalidate();
					}
				}
			}
		}

		public void Invalidate()
		{
			RemoveItem(this);
			NotifyDependencyChanged(this, EventArgs.Empty);
		}
	}
}
