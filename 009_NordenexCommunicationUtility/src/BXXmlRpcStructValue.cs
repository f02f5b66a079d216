/*
 * Converts an XML-RPC 'struct' element to and from a dictionary of named values. The reading
 * constructor walks each 'member' element, pairs its 'name' text with the value that ReadValue
 * builds, so nested structs and arrays are read recursively. WriteXml writes the entries back as
 * 'member' elements. GetValue looks up a member and casts it to the requested value class.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// <para>Represents the associated array in XML-RPC enclosed in a 'struct' tag in its XML representation.</para>
	/// </summary>
	public sealed class BXXmlRpcStructValue : BXXmlRpcValue<Dictionary<string, BXXmlRpcValue>>
	{
		internal BXXmlRpcStructValue(XmlNode value)
			: base(BXXmlRpcValueType.Struct)
		{
			var data = new Dictionary<string, BXXmlRpcValue>();
			for (var xmlMember = value.FirstChild; xmlMember != null; xmlMember = xmlMember.NextSibling)
			{
				// Text, comments and any element other than 'member' are skipped, so whitespace
				// between members is tolerated.
				if (xmlMember.NodeType != XmlNodeType.Element || xmlMember.Name != "member")
					continue;
				string memberName = null;
				BXXmlRpcValue memberValue = null;

				for (var node = xmlMember.FirstChild; node != null; node = node.NextSibling)
				{
					if (node.NodeType != XmlNodeType.Element)
						continue;
					switch (node.Name)
					{
						case "name":
							// A second 'name' seen before a value is found throws, but 'value'
							// elements may repeat and each one overwrites the previous one.
							if (memberName != null)
								throw new InvalidOperationException("Member cannot have more than one name");
							memberName = node.InnerText ?? string.Empty;
							break;
						case "value":
							memberValue = ReadValue(node);
							break;
					}
					// Scanning stops once both parts are found, so later children are ignored:
					// name a, value, name b keeps "a" and does not throw.
					if(memberName != null && memberValue != null)
						break;
				}
				// Dictionary.Add throws ArgumentException on a repeated member name, and
				// ArgumentNullException when the member had no 'name' element.
				data.Add(memberName, memberValue);
			}
			this.Value = data;
		}
		public BXXmlRpcStructValue(IEnumerable<KeyValuePair<string, BXXmlRpcValue>> value)
			: base(MakeDictionary(value), BXXmlRpcValueType.Struct)
		{
		}
		public BXXmlRpcStructValue()
			: base(new Dictionary<string, BXXmlRpcValue>(), BXXmlRpcValueType.Struct)
		{}

		/// <summary>
		/// Copies the pairs one by one. A repeated key throws ArgumentException, while null values
		/// are accepted and later skipped by WriteXml.
		/// </summary>
		private static Dictionary<string, BXXmlRpcValue> MakeDictionary(IEnumerable<KeyValuePair<string, BXXmlRpcValue>> value)
		{
			var dictionary = new Dictionary<string, BXXmlRpcValue>();
			foreach (var pair in value)
				dictionary.Add(pair.Key, pair.Value);
			return dictionary;
		}

		/// <summary>
		/// <para>Writes the XML-RPC representation of the value to the specified writer.</para>
		/// </summary>
		/// <param name="xml">The <see cref="XmlWriter"/>.</param>
		public override void WriteXml(XmlWriter xml)
		{
			xml.WriteStartElement("struct");
			if (this.Value != null)
			{
				foreach (var pair in this.Value)
				{
					// Entries with a null value are left out, so writing and reading back drops
					// them.
					if(pair.Key == null || pair.Value == null)
						continue;
					xml.WriteStartElement("member");
					xml.WriteStartElement("name");
					xml.WriteString(pair.Key);
					xml.WriteFullEndElement();
					xml.WriteStartElement("value");
					pair.Value.WriteXml(xml);
					xml.WriteEndElement();
					xml.WriteEndElement();

				}
			}
			xml.WriteEndElement();
		}

		public T GetValue<T>(string key) where T : BXXmlRpcValue
		{
			return GetValue<T>(key, default(T));
		}
		/// <summary>
		/// A null or missing key returns defaultValue. A key holding another value class returns
		/// null, not defaultValue, because of the 'as' cast. For example, a string member read with
		/// GetValue of the integer value class gives null.
		/// </summary>
		public T GetValue<T>(string key, T defaultValue) where T : BXXmlRpcValue
		{
			if (key == null)
			{
				return defaultValue;
			}
			BXXmlRpcValue value;
			if (!this.Value.TryGetValue(key, out value))
			{
				return defaultValue;
			}
			return value as T;
		}
	}
}
