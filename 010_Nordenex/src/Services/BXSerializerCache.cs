using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Nordenex.Services
{
	/// <summary>
	/// Keeps one XmlSerializer per type, because building a serializer is costly.
	/// </summary>
	public static class BXSerializerCache
	{
		private static readonly Dictionary<Type, XmlSerializer> serializers = new Dictionary<Type, XmlSerializer>();

		public static XmlSerializer GetSerializer(Type type)
		{
			if (type == null)
				throw new ArgumentNullException("type");

			lock (serializers)
			{
				XmlSerializer serializer;
				if (!serializers.TryGetValue(type, out serializer))
					serializers[type] = serializer = new XmlSerializer(type);
				return serializer;
			}
		}
	}
}
