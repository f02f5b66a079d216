namespace Nordenex.Services
{
	/// <summary>
	/// Entry point to the caches of the system.
	/// </summary>
	public static class BXCacheManager
	{
		private static readonly BXMemoryCache memoryCache = new BXMemoryCache(false);

		/// <summary>
		/// The cache in the memory of the process.
		/// </summary>
		public static BXMemoryCache MemoryCache
		{
			get { return memoryCache; }
		}
	}
}
