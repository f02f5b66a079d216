using System.Web;
using System.Web.Caching;

namespace Nordenex.Services
{
	/// <summary>
	/// Cache in the memory of the process. The instance itself and <see cref="Application"/> are
	/// shared by the whole application; <see cref="Request"/> lives as long as the current request.
	/// </summary>
	public class BXMemoryCache
	{
		private static readonly BXMemoryCache request = new BXMemoryCache(true);
		private readonly bool requestScope;

		internal BXMemoryCache(bool requestScope)
		{
			this.requestScope = requestScope;
		}

		/// <summary>
		/// The application-wide cache.
		/// </summary>
		public Cache Application
		{
			get { return HttpRuntime.Cache; }
		}

		/// <summary>
		/// The cache of the current request; without a request nothing is kept.
		/// </summary>
		public BXMemoryCache Request
		{
			get { return request; }
		}

		public object this[string key]
		{
			get
			{
				if (!requestScope)
					return HttpRuntime.Cache[key];

				HttpContext context = HttpContext.Current;
				return context != null ? context.Items[key] : null;
			}
		}

		public void Insert(string key, object value)
		{
			if (!requestScope)
			{
				HttpRuntime.Cache.Insert(key, value);
				return;
			}

			HttpContext context = HttpContext.Current;
			if (context != null)
				context.Items[key] = value;
		}

		public object Remove(string key)
		{
			if (!requestScope)
				return HttpRuntime.Cache.Remove(key);

			HttpContext context = HttpContext.Current;
			if (context == null)
				return null;
			object value = context.Items[key];
			context.Items.Remove(key);
			return value;
		}
	}
}
