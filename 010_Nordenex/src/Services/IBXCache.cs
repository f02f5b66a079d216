namespace Nordenex.Services
{
	/// <summary>
	/// A cache of objects kept under string keys.
	/// </summary>
	public interface IBXCache
	{
		/// <summary>
		/// Gets a view of the cache that holds objects of type T.
		/// </summary>
		IBXCache<T> GetTyped<T>();

		/// <summary>
		/// Number of items in the cache.
		/// </summary>
		int Count { get; }

		bool SetCacheOpt(string option, object value);

		object GetCacheOpt(string option);

		long EffectivePercentagePhysicalMemoryLimit { get; }

		long EffectivePrivateBytesLimit { get; }

		object this[string key] { get; set; }

		/// <summary>
		/// Name of the cache.
		/// </summary>
		string CacheID { get; }
	}
}
