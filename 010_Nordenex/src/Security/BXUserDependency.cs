namespace Nordenex.Security
{
	using System;
	using System.Collections.Generic;
	using System.Web;
	using System.Web.Caching;

	/// <summary>
	/// Represents a cache dependency on a system.user.
	/// </summary>
	/// <remarks>
	/// This dependency might be used for pages that contain PropertyControls that render system user's data.
	/// Such pages should be updated as soon as some user is changed or deleted. Hence we have the class.
	/// </remarks>
	internal class BXUserDependency : CacheDependency
	{
		private struct UserKey : IEquatable<UserKey>
		{
			public string Name;
			public string Provider;

			public UserKey(string name, string provider)
			{
				// Names and providers are lower-cased and empty ones become null, so different
				// spellings of the same user share one key.
				this.Name = string.IsNullOrEmpty(name) ? null : name.ToLowerInvariant();
				// "self" is mapped to the current default provider's name, so it matches keys that
				// use that provider explicitly.
				if (BXUserManager.Provider != null && string.Equals(provider, "self", StringComparison.InvariantCultureIgnoreCase))
				{
					provider = BXUserManager.Provider.Name;
				}
				this.Provider = string.IsNullOrEmpty(provider) ? null : provider.ToLowerInvariant();
			}

			public override int GetHashCode()
			{
				// Combining the already lower-cased fields keeps the hash consistent with the
				// case-insensitive Equals.
				return (this.Name + this.Provider).GetHashCode();
			}

			public override bool Equals(object obj)
			{
				if (obj == null || !(obj is UserKey))
				{
					return false;
				}
				return this.Equals((UserKey)obj);
			}

			public bool Equals(UserKey other)
			{
				return string.Equals(this.Name, other.Name, StringComparison.InvariantCultureIgnoreCase) && string.Equals(this.Provider, other.Provider, StringComparison.InvariantCultureIgnoreCase);
			}
		}

		// There is no straightforward way to get a cache notification for all cached users
		// - so we create the custom dependency for each cache request and then use one of the dependencies to reset all
		// others.
		private static object gate = new object();
		/// <summary>
		/// Maps each user key to the live dependencies for that user. Access is guarded by gate.
		/// </summary>
		private static Dictionary<UserKey, List<BXUserDependency>> users = new Dictionary<UserKey, List<BXUserDependency>>();

		private bool disposed;

		private UserKey user;

		/// <summary>
		/// Reset the dependency.
		/// </summary>
		public static void Reset()
		{
			lock (gate)
			{
				foreach (List<BXUserDependency> dependencies in users.Values)
				{
					// Iterates a copy because a reset can dispose the dependency, and
					// DependencyDispose removes it from this same list.
					List<BXUserDependency> dependenciesCopy = new List<BXUserDependency>(dependencies);
					foreach (BXUserDependency dependency in dependenciesCopy)
					{
						dependency.ResetDependency();
					}
					dependenciesCopy.Clear();
					// Cleared after the reset so the notified dependencies are no longer tracked;
					// the key itself stays in the map.
					dependencies.Clear();
				}
			}
		}

		/// <summary>
		/// Reset the dependency.
		/// </summary>
		/// <param name="username">Name of the user.</param>
		/// <param name="provider">Name of the membership provider.</param>
		public static void Reset(string username, string provider)
		{
			UserKey key = new UserKey(username, provider);

			lock (gate)
			{
				List<BXUserDependency> dependencies;
				if (users.TryGetValue(key, out dependencies))
				{
					// Iterates a copy, because the reset may trigger disposal that edits this
					// list.
					List<BXUserDependency> dependenciesCopy = new List<BXUserDependency>(dependencies);
					foreach (BXUserDependency dependency in dependenciesCopy)
					{
						dependency.ResetDependency();
					}
					dependenciesCopy.Clear();
					dependencies.Clear();
				}
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXUserDependency"/> class.
		/// </summary>
		public BXUserDependency(string username, string provider)
		{
			this.user = new UserKey(username, provider);

			lock (gate)
			{
				List<BXUserDependency> dependencies;
				if (!users.TryGetValue(this.user, out dependencies))
				{
					// Registered before FinishInit, so a reset from another thread can reach this
					// dependency as soon as it is listed.
					users.Add(this.user, dependencies = new List<BXUserDependency>());
				}
				dependencies.Add(this);
			}

			// FinishInit must be the last step of a CacheDependency constructor.
			this.FinishInit();
		}

		private void ResetDependency()
		{
			// Setting the last-modified time before notifying gives the cache a fresh timestamp
			// for the change.
			this.SetUtcLastModified(DateTime.UtcNow);
			base.NotifyDependencyChanged(this, EventArgs.Empty);
		}

		/// <summary>
		/// When overridden in a derived class, releases the unmanaged resources used by the <see cref="T:System.Web.Caching.CacheDependency"/> class and optionally releases the managed resources.
		/// </summary>
		protected override void DependencyDispose()
		{
			// Guards against removing twice. Emptied user keys are left in the map.
			if (this.disposed)
			{
				return;
			}

			lock (gate)
			{
				List<BXUserDependency> dependencies;
				if (users.TryGetValue(this.user, out dependencies))
				{
					dependencies.Remove(this);
				}
			}

			base.DependencyDispose();

			this.disposed = true;
		}
	}
}
