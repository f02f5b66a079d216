/*
 * Describes one cache entry's expiry rules. Name, both expirations and Priority are written as XML
 * attributes. Size, last access and the serialized data are marked XmlIgnore, so they exist only
 * in memory.
 */
using System;
using System.Xml.Serialization;

namespace Nordenex.Services
{
	#region class BXFCRestriction
	/// <summary>
	/// The <c>BXFCRestriction</c> class specifies key existibility for an item in a cache.
	/// </summary>
	[Serializable]
	public class BXFCRestriction
	{
		[XmlAttribute("Name")]
		public string Name;

		[XmlAttribute("AbsoluteExpiration")]
		public string AbsoluteExpiration;

		[XmlAttribute("SlidingExpiration")]
		public string SlidingExpiration;

		[XmlAttribute("Priority")]
		public System.Web.Caching.CacheItemPriority Priority = System.Web.Caching.CacheItemPriority.Normal;

		[System.Xml.Serialization.XmlIgnore]
		public long PhysicalSize = 0;

		[System.Xml.Serialization.XmlIgnore]
		public DateTime LastAccessTime = new DateTime(0);

		[System.Xml.Serialization.XmlIgnore]
		public BXASerializer.SerializationResult refData = null;

		public BXFCRestriction() { }

		public BXFCRestriction(string name, string absoluteExpiration, string slidingExpiration, System.Web.Caching.CacheItemPriority priority)
		{
			this.Name = name;
			// Empty inputs are replaced by the file cache's no-expiration values, so after this
			// constructor both fields hold text. The absolute value is formatted with the
			// invariant culture's date format, so the stored string does not depend on server
			// locale.
			if (string.IsNullOrEmpty(absoluteExpiration))
			{
				absoluteExpiration = BXFileCache.NoAbsoluteExpiration.ToString(System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat);
			}
			if (string.IsNullOrEmpty(slidingExpiration))
			{
				slidingExpiration = BXFileCache.NoSlidingExpiration.ToString();
			}
			this.AbsoluteExpiration = absoluteExpiration;
			this.SlidingExpiration = slidingExpiration;
			this.Priority = priority;
		}
	}
	#endregion
}
