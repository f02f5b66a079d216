/*
 * Presents an httpModules configuration section as a string dictionary. Each <add> element's name
 * attribute is the key and its type attribute is the value. Edits change the XML document
 * directly.
 */
using System;
using System.Collections.Generic;
using Nordenex.DataTypes;
using System.Xml;

using System.Web.Configuration;

namespace Nordenex.Configuration
{
	public class BXHttpModules : BXWebConfigSection<string>
	{
		public BXHttpModules(XmlNode httpModulesRoot)
			: base(httpModulesRoot)
		{

		}

		protected override void AddNode(string key, string value)
		{
			// Updates the existing element in place or creates a new <add> element. Appending an
			// attribute that already exists replaces it, so repeated sets never duplicate name or
			// type.
			XmlNode sectionNode = this.FindNodeByKey(key);
			if (sectionNode == null)
			{
				sectionNode = sectionRoot.OwnerDocument.CreateElement("add");
				sectionRoot.AppendChild(sectionNode);
			}
			XmlAttribute nameAttribute = (XmlAttribute)sectionRoot.OwnerDocument.CreateNode(XmlNodeType.Attribute, "name", sectionNode.NamespaceURI);
			nameAttribute.Value = key;
			sectionNode.Attributes.Append(nameAttribute);
			XmlAttribute typeAttribute = (XmlAttribute)sectionRoot.OwnerDocument.CreateNode(XmlNodeType.Attribute, "type", sectionNode.NamespaceURI);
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
				// A module that exists but has no type attribute is treated as missing and raises
				// KeyNotFoundException.
				if (ContainsKey(key) && FindNodeByKey(key).Attributes["type"] != null)
					return FindNodeByKey(key).Attributes["type"].Value;

				throw new KeyNotFoundException();
			}
			set
			{
				Add(key, value);
			}
		}
	}
}
