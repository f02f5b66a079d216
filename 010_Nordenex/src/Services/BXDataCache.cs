/*
 * Wraps the ASP.NET application-wide cache (HttpRuntime.Cache) in static helpers that read, store
 * and remove entries by string key. Every store goes through Cache.Insert, so storing under a key
 * that already exists replaces the earlier entry instead of failing. The cache can drop entries at
 * any time, so a read may return null even after a store.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Web.Caching;

namespace Nordenex.Services
{
    public static class BXDataCache
    {
		/************************************************
		 * Получение кеша
		 ************************************************/
		public static object GetCache(string cacheKey)
		{
			// Returns null when the key has no entry, including after the entry has expired or
			// been evicted.
			return HttpRuntime.Cache[cacheKey];
		}

		/************************************************
		 * установка кеша
		 ************************************************/
		public static void SetCache(string cacheKey, object cacheValue)
		{
			System.Web.HttpRuntime.Cache.Insert(cacheKey, cacheValue);
		}

		/************************************************
		 * установка кеша
		 ************************************************/
		public static void SetCache(string cacheKey, object cacheValue, CacheDependency cacheDependency)
		{
			System.Web.HttpRuntime.Cache.Insert(cacheKey, cacheValue, cacheDependency);
		}

		/************************************************
		 * установка кеша
		 ************************************************/
		public static void SetCache(string cacheKey, object cacheValue, CacheDependency cacheDependency, DateTime absoluteExpiration, TimeSpan slidingExpiration)
		{
			System.Web.HttpRuntime.Cache.Insert(cacheKey, cacheValue, cacheDependency, absoluteExpiration, slidingExpiration);
		}

		/************************************************
		 * установка кеша
		 ************************************************/
		public static void SetCache(string cacheKey, object cacheValue, DateTime	absoluteExpiration)
		{
			// Sliding expiration is switched off because Cache.Insert rejects an absolute time and
			// a sliding window set together; the entry disappears at absoluteExpiration.
			System.Web.HttpRuntime.Cache.Insert(cacheKey, cacheValue, null, absoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration);
		}

		/************************************************
		 * Сброс кеша
		 ************************************************/
		public static void RemoveCache(string cacheKey)
		{
			if (HttpRuntime.Cache[cacheKey] != null)
			{
				HttpRuntime.Cache.Remove(cacheKey);
			}
		}
    }
}
