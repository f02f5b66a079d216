using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Nordenex.Services
{
	/// <summary>
	/// Provides methods for creation and control the work of a caching scope.
	/// </summary>
	public class BXTagCachingScope : IDisposable
	{
		/// <summary>
		/// Occurs when the state of the caching scope changes.
		/// </summary>
		public event EventHandler StateChanged;

		private string key = string.Empty;
		private string siteId = string.Empty;
		/// <summary>
		/// A scope starts closed; only Open sets it, and nested scopes can be opened only while it
		/// is open.
		/// </summary>
		private bool isOpened = false;

		/// <summary>
		/// Gets or sets the key of the caching scope.
		/// </summary>
		public string Key
		{
			get
			{
				return key;
			}
			set
			{
				key = (value == null) ? string.Empty : value;
			}
		}

		/// <summary>
		/// Gets a value, determining whether the query caching scope is opened.
		/// </summary>
		public bool IsOpened
		{
			get
			{
				return isOpened;
			}
			internal set
			{
				isOpened = value;
			}
		}

		/* TAGS */

		private List<string> tags = null;
		private ReadOnlyCollection<string> tagsRO = null;

		/// <summary>
		/// Gets a list that contains tags of the current query caching scope.
		/// </summary>
		internal List<string> InternalTags
		{
			get
			{
				// Created on first use so scopes that never get tags allocate no list.
				return tags ?? (tags = new List<string>());
			}
		}

		/// <summary>
		/// Gets a list that contains tags of the current query caching scope.
		/// </summary>
		public IList<string> Tags
		{
			get
			{
				// The read-only wrapper views the same list, so later AddTag calls show through
				// it.
				return tagsRO ?? (tagsRO = new ReadOnlyCollection<string>(InternalTags));
			}
		}

		/// <summary>
		/// Adds the specified tag to the <b>Tags</b> list.
		/// </summary>
		/// <param name="tag">A tag that is added to the <b>Tags</b> list.</param>
		public void AddTag(string tag)
		{
			// Null, empty and duplicate tags are ignored; duplicates are compared ordinally and
			// case-sensitively. Each add scans the whole list.
			if (!string.IsNullOrEmpty(tag) && InternalTags.FindIndex(delegate(string s){return string.Equals(s, tag, StringComparison.Ordinal);}) < 0)
				InternalTags.Add(tag);
		}

		/// <summary>
		/// Adds the specified array of tags to the <b>Tags</b> list.
		/// </summary>
		/// <param name="tags">An array of tags that will be added to the <b>Tags</b> list.</param>
		public void AddTags(IEnumerable<string> tags)
		{
			if (tags != null)
				foreach (string tag in tags)
					AddTag(tag);
		}

		/// <summary>
		/// Removes the specified tag from the <b>Tags</b> list.
		/// </summary>
		/// <param name="tag">A tag that is removed from the <b>Tags</b> list.</param>
		public void RemoveTag(string tag)
		{
			if (string.IsNullOrEmpty(tag))
				return;
			// Only the first match is removed; AddTag guarantees there is at most one.
			int index = InternalTags.FindIndex(delegate(string s) { return string.Equals(s, tag, StringComparison.Ordinal); });
			if (index >= 0)
				InternalTags.RemoveAt(index);
		}

		/// <summary>
		/// Clears the <b>Tags</b> list.
		/// </summary>
		public void ClearTags()
		{
			if (tags != null && tags.Count > 0)
				tags.Clear();
		}
		
		/* NESTED SCOPES */
		
		private List<BXTagCachingScope> nestedScopes = null;
		private ReadOnlyCollection<BXTagCachingScope> nestedScopesRO = null;

		/// <summary>
		/// Gets a list that contains nested query caching scopes.
		/// </summary>
		internal List<BXTagCachingScope> InternalNestedScopes
		{
			get
			{
				return nestedScopes ?? (nestedScopes = new List<BXTagCachingScope>());
			}
		}

		/// <summary>
		/// Gets a list that contains nested query caching scopes.
		/// </summary>
		public IList<BXTagCachingScope> NestedScopes
		{
			get
			{
				return nestedScopesRO ?? (nestedScopesRO = new ReadOnlyCollection<BXTagCachingScope>(InternalNestedScopes));
			}
		}

		/* SITE ID */

		/// <summary>
		/// Gets or sets the ID of the working site of the query caching scope.
		/// </summary>
		public string SiteId
		{
			get
			{
				return siteId;
			}
			set
			{
				siteId = (value == null) ? string.Empty : value;
			}
		}

		/* METHODS */

		/// <summary>
		/// Creates an array that contains tags of the current query caching scope
		/// and all nested query caching scopes.
		/// </summary>
		/// <returns>An array that contains tags of the current query caching scope
		/// and all nested query caching scopes.</returns>
		public string[] GetAllTags()
		{
			// Shortcut without nesting: the own tags are returned as they are, already unique.
			if (nestedScopes == null || nestedScopes.Count == 0)
			{
				if (tags == null)
					return new string[0];
				return tags.ToArray();
			}

			List<string> tagList = new List<string>();
			if (tags != null && tags.Count > 0)
				tagList.AddRange(tags);

			foreach (BXTagCachingScope nestedScope in nestedScopes)
			{
				string[] nestedTags = nestedScope.GetAllTags();
				foreach (string nestedTag in nestedTags)
				{
					// Kept as a copy so the delegate captures this iteration's value.
					string tag = nestedTag; // prevent closure problem
					// The combined list stays duplicate-free: own tags first, then each nested
					// scope's tags in order of first appearance.
					if (tagList.FindIndex(delegate(string s) { return string.Equals(s, tag, StringComparison.Ordinal); }) < 0)
						tagList.Add(nestedTag);
				}
			}

			return tagList.ToArray();
		}

		/// <summary>
		/// Initializes a new instance of the <b>BXTagCachingScope</b> class with 
		/// the specified unique key.
		/// </summary>
		/// <param name="key">Unique key of the current query caching scope.</param>
		internal BXTagCachingScope(string key)
		{
			Key = key;
		}

		/// <summary>
		/// Opens query caching scope with the specified key and returns opened query
		/// caching scope.
		/// </summary>
		/// <param name="key">Key of the query caching scope that must opened.</param>
		/// <returns>Opened query caching scope with the specified key.</returns>
		public static BXTagCachingScope Open(string key)
		{
			return BXTagCachingManager.OpenCachingScope(key);
		}

		/// <summary>
		/// Opens query caching scope with the specified key and tags and returns opened
		/// query caching scope.
		/// </summary>
		/// <param name="key">Query caching scope key.</param>
		/// <param name="tags">Tags, that will be added to the query caching scope.</param>
		/// <returns>Opened query caching scope with the specified key and tags.</returns>
		public static BXTagCachingScope Open(string key, params string[] tags)
		{
			BXTagCachingScope scope = BXTagCachingManager.OpenCachingScope(key);
			if (tags.Length > 0)
			{
				foreach (string tag in tags)
					scope.AddTag(tag);
			}
			return scope;
		}

		/// <summary>
		/// Opens the current query caching scope.
		/// </summary>
		public void Open()
		{
			isOpened = true;
			if (StateChanged != null)
				StateChanged.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// Opens nested query caching scope with the specified identifier and returns
		/// it.
		/// </summary>
		/// <param name="uniqueId">Identifier of the nested query caching scope that is to opened.</param>
		/// <returns>Opened nested query caching scope with the specified identifier.</returns>
		public BXTagCachingScope OpenNested(string uniqueId)
		{
			if (!isOpened)
				throw new InvalidOperationException("Could not open nested scope - this scope is closed!");

			BXTagCachingScope nested = new BXTagCachingScope(uniqueId);
			// The new scope is attached to the innermost open scope, not necessarily this one, so
			// nesting follows the currently active depth.
			GetCurrent().InternalNestedScopes.Add(nested);
			nested.Open();
			return nested;
		}

		/// <summary>
		/// Closes the query caching scope.
		/// </summary>
		public void Close()
		{
			// Closing only marks the scope and raises StateChanged; nested scopes and tags are
			// kept for GetAllTags.
			isOpened = false;
			if (StateChanged != null)
				StateChanged.Invoke(this, new EventArgs());
		}

		/// <summary>
		/// Removes the query caching scope from its manager.
		/// </summary>
		public void Unregister()
		{
			BXTagCachingManager.UnregisterCachingScope(key);
		}

		/// <summary>
		/// Returns the nested query caching scope with the specified key.
		/// </summary>
		/// <param name="key">Nested query caching scope key.</param>
		/// <param name="recursive">Indicates whether current query caching scope and all nested 
		/// query caching scopes must be checked (true), or only current query caching 
		/// scope (false).</param>
		/// <returns>Nested query caching scope with the specified key.</returns>
		public BXTagCachingScope GetNestedByKey(string key, bool recursive)
		{
			if (nestedScopes == null || nestedScopes.Count == 0)
				return null;
			
			if (key == null)
				key = string.Empty;

			BXTagCachingScope result = null;
			for (int i = 0; i < nestedScopes.Count; i++)
			{
				// Keys are compared ordinally; a null key searches for the empty key. The search
				// is depth-first and returns the first match.
				if (string.Equals(nestedScopes[i].key, key, StringComparison.Ordinal))
				{
					result = nestedScopes[i];
					break;
				}
				else if (recursive)
				{
					if ((result = nestedScopes[i].GetNestedByKey(key, true)) != null)
						break;
				}
			}
			return result;
		}

		/// <summary>
		/// Gets the current query caching scope.
		/// </summary>
		/// <returns>The current query caching scope.</returns>
		public BXTagCachingScope GetCurrent()
		{
			// A closed scope has no current scope, even if some of its nested scopes are still
			// open.
			if (!isOpened)
				return null;
			if (nestedScopes == null || nestedScopes.Count == 0)
				return this;

			BXTagCachingScope current = null;
			for (int i = 0; i < nestedScopes.Count; i++)
			{
				// The first open nested branch wins; if all nested scopes are closed, this scope
				// is current.
				if ((current = nestedScopes[i].GetCurrent()) != null)
					break;
			}
			
			return current ?? this;
		}

		/// <summary>
		/// Creates the query caching tag dependency that contains tags of the current 
		/// query caching scope and nested scopes.
		/// </summary>
		/// <returns>The query caching tag dependency that contains tags of the current 
		/// query caching scope and nested scopes.</returns>
		public BXTagCachingDependency CreateDependency()
		{
			return new BXTagCachingDependency(this.GetAllTags());
		}

		/// <summary>
		/// Disposing closes the scope before removing it from the manager, so StateChanged handlers
		/// still see a registered scope.
		/// </summary>
		public void Dispose()
		{
			Close();
			Unregister();
		}
	}
}
