/*
 * Makes a sorted list XML-serializable as a List element holding a Key wrapper followed by a Value
 * wrapper for each entry, in key order, each written with the cached serializer for its type.
 * Reading steps inside the enclosing element and pairs each Key with the Value that follows it.
 * Entries are added through SortedList.Add, so a key repeated in the XML throws.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace SiteUpdater
{
public class BXUpdaterSortedList<TKey, TValue> : SortedList<TKey, TValue>, IXmlSerializable
{
	#region ISerializable Members

	void IXmlSerializable.WriteXml(XmlWriter w)
	{
		XmlSerializer keySerializer = BXUpdaterSerializerCache.GetSerializer(typeof(TKey));
		XmlSerializer valSerializer = BXUpdaterSerializerCache.GetSerializer(typeof(TValue));

		w.WriteStartElement("List");
		foreach(KeyValuePair<TKey, TValue> pair in this)
		{
			w.WriteStartElement("Key");
			keySerializer.Serialize(w, pair.Key);
			w.WriteEndElement();
			w.WriteStartElement("Value");
			valSerializer.Serialize(w, pair.Value);
			w.WriteEndElement();
		}
		w.WriteEndElement();
	}

	void IXmlSerializable.ReadXml(XmlReader r)
	{
		XmlSerializer keySerializer = BXUpdaterSerializerCache.GetSerializer(typeof(TKey));
		XmlSerializer valSerializer = BXUpdaterSerializerCache.GetSerializer(typeof(TValue));

		r.Read();
		r.MoveToContent();
		bool isEmpty = r.IsEmptyElement;
		r.ReadStartElement("List");
		if(!isEmpty)
		{
			// The loop stops at the List end tag, and each pass must find a Key element and then a
			// Value element, in that order.
			while(r.NodeType != XmlNodeType.EndElement)
			{
				r.ReadStartElement("Key");
				TKey key = (TKey) keySerializer.Deserialize(r);
				r.ReadEndElement();

				r.ReadStartElement("Value");
				TValue val = (TValue) valSerializer.Deserialize(r);
				r.ReadEndElement();

				this.Add(key, val);

				r.MoveToContent();
			}
			r.ReadEndElement();
		}
		r.ReadEndElement();
	}

	System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema()
	{
		return null;
	}

	#endregion
}
}
