/*
 * Makes a generic list XML-serializable as a List element with one Item wrapper per entry, each
 * written with the cached serializer for the element type. Reading starts on an enclosing element,
 * steps inside it and consumes its end tag, appending items after any the list already holds.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace SiteUpdater
{
public class BXUpdaterList<TValue> : List<TValue>, IXmlSerializable
{
	#region ISerializable Members

	void IXmlSerializable.WriteXml(XmlWriter w)
	{
		XmlSerializer valSerializer = BXUpdaterSerializerCache.GetSerializer(typeof(TValue));

		w.WriteStartElement("List");
		foreach(TValue element in this)
		{
			w.WriteStartElement("Item");
			valSerializer.Serialize(w, element);
			w.WriteEndElement();
		}
		w.WriteEndElement();
	}

	void IXmlSerializable.ReadXml(XmlReader r)
	{
		XmlSerializer valSerializer = BXUpdaterSerializerCache.GetSerializer(typeof(TValue));

		r.Read();
		r.MoveToContent();
		// Read before ReadStartElement, because an empty List element has no end tag of its own to
		// consume.
		bool isEmpty = r.IsEmptyElement;
		r.ReadStartElement("List");
		if(!isEmpty)
		{
			while(r.NodeType != XmlNodeType.EndElement)
			{
				r.ReadStartElement("Item");
				TValue val = (TValue) valSerializer.Deserialize(r);
				r.ReadEndElement();

				this.Add(val);

				r.MoveToContent();
			}
			r.ReadEndElement();
		}
		r.ReadEndElement();
	}

	XmlSchema IXmlSerializable.GetSchema()
	{
		return null;
	}

	#endregion

	public List<TValue> ToList()
	{
		// Returns this same instance, not a copy.
		return this;
	}

	public BXUpdaterList()
	{ }

	public BXUpdaterList(List<TValue> list)
		: base(list)
	{ }
}
}
