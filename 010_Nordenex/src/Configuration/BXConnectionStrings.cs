/*
 * Exposes a connection-strings configuration section of an XML document as a string dictionary.
 * Each key is the name attribute of an <add> element and each value is its connectionString
 * attribute. Writes go straight into the underlying XmlDocument, and every lookup goes through
 * FindNodeByKey.
 */
using System;
using System.Collections.Generic;
using Nordenex.DataTypes;
using System.Xml;

using System.Web.Configuration;

namespace Nordenex.Configuration
{
	public class BXConnectionStrings : BXWebConfigSection<string>
	{
		public BXConnectionStrings(XmlNode connectionStringsRoot)
			: base(connectionStringsRoot)
		{

		}

		protected override void AddNode(string key, string value)
		{
			// Reuses the existing element for this key, otherwise creates an <add> element and
			// appends it. Appending an attribute whose name is already present replaces the old
			// one, so an update still leaves a single name and connectionString pair.
			XmlNode sectionNode = this.FindNodeByKey(key);
			if (sectionNode == null)
			{
				sectionNode = sectionRoot.OwnerDocument.CreateElement("add");
				sectionRoot.AppendChild(sectionNode);
			}
			XmlAttribute nameAttribute = (XmlAttribute)sectionRoot.OwnerDocument.CreateNode(XmlNodeType.Attribute, "name", sectionNode.NamespaceURI);
			nameAttribute.Value = key;
			sectionNode.Attributes.Append(nameAttribute);
			XmlAttribute typeAttribute = (XmlAttribute)sectionRoot.OwnerDocument.CreateNode(XmlNodeType.Attribute, "connectionString", sectionNode.NamespaceURI);
			typeAttribute.Value = value;
			sectionNode.Attributes.Append(typeAttribute);
		}
		protected override XmlNode FindNodeByKey(string key)
		{
			BXParamsBag<string> parameters = new BXParamsBag<string>();
			parameters.Add("name", key);
			return this.FindNode("add", parameters);
		}

		public override string this[string key]
		{
			get
			{
				// Throws KeyNotFoundException both when no element has this name and when the
				// element has no connectionString attribute.
				if (ContainsKey(key) && FindNodeByKey(key).Attributes["connectionString"] != null)
					return FindNodeByKey(key).Attributes["connectionString"].Value;

				throw new KeyNotFoundException();
			}
			set
			{
				Add(key, value);
			}
		}
	}
}
