using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SiteUpdater
{
	/// <summary>
	/// One XmlSerializer per type for the whole domain. Building a serializer compiles code, so
	/// the lists and the manifest reuse the cached one on every read and write.
	/// </summary>
	internal static class BXUpdaterSerializerCache
	{
		private static readonly Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();
		private static readonly object syncLock = new object();

		public static XmlSerializer GetSerializer(Type type)
		{
			if (type == null)
				throw new ArgumentNullException("type");

			lock (syncLock)
			{
				XmlSerializer serializer;
				if (!serializers.TryGetValue(type, out serializer))
				{
					serializer = new XmlSerializer(type);
					serializers.Add(type, serializer);
				}
				return serializer;
			}
		}
	}
}
