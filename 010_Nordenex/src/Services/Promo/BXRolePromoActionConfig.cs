using System;
using System.Collections.Generic;
using System.Xml;
using System.Web.UI;
using System.Web.Script.Serialization;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Main;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services.TypeInfo;
using Nordenex.Services.Xml;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// The configuration of a BXRolePromoAction instance.
	/// </summary>
	public class BXRolePromoActionConfig : BXPromoActionConfig
	{
		/// <summary>
		/// Never null: the setter maps null to empty, which Equals and SaveToXml rely on.
		/// </summary>
		private string roleName = string.Empty;
		/// <summary>
		/// By default both flags are set, so a fresh config both promotes and demotes.
		/// </summary>
		private BXPromoActionPolicy policy = BXPromoActionPolicy.Promotion | BXPromoActionPolicy.Demotion;

		/// <summary>
		/// Gets the name of the tag used to serialize instance of the class.
		/// </summary>
		public static string GetXmlTagName()
		{
			return "rolePromoActionConfig";
		}

		/// <summary>
		/// Gets the name of the tag that is used to serialize the instance of the class.
		/// </summary>
		public virtual string XmlTagName
		{
			get
			{
				return GetXmlTagName();
			}
		}

		/// <summary>
		/// Gets or sets the name of the role, that will be linked to the user as the result of the promo action processing.
		/// </summary>
		public string RoleName
		{
			get
			{
				return roleName;
			}
			set
			{
				roleName = value ?? string.Empty;
			}
		}

		/// <summary>
		/// Gets the type of the promo action, that corresponds to the configuration.
		/// </summary>
		public override Type Type
		{
			get
			{
				return typeof(BXRolePromoAction);
			}
		}

		/// <summary>
		/// Gets or sets policy of the promo action.
		/// </summary>
		public override BXPromoActionPolicy Policy
		{
			get
			{
				return policy;
			}
			set
			{
				policy = value;
			}
		}

		/// <summary>
		/// Gets a value, determining whether specified type configuration equals to the current instance.
		/// </summary>
		/// <param name="item">Medium object to compare with the current instance.</param>
		/// <returns>Value, determining whether specified type configuration equals to the current instance.</returns>
		public override bool Equals(BXNestedTypeConfig item)
		{
			BXRolePromoActionConfig conf = item as BXRolePromoActionConfig;
			if (conf == null)
				return false;

			// Role names are compared case-insensitively, so "Editors" and "editors" make equal
			// configs.
			return string.Equals(roleName, conf.roleName, StringComparison.InvariantCultureIgnoreCase)
				&& policy == conf.policy;
		}

		/// <summary>
		/// Copies the properties of the specified type configuration to the current instance.
		/// </summary>
		/// <param name="item">Source type configuration to copy the properties from.</param>
		public override void Assign(BXNestedTypeConfig item)
		{
			BXRolePromoActionConfig conf = item as BXRolePromoActionConfig;
			if (conf == null)
				throw new ArgumentException("Must belong to type BXRolePromoActionConfig.");

			this.roleName = conf.roleName;
			this.policy = conf.policy;
		}

		/// <summary>
		/// Writes the XML representation of the object to the specified writer.
		/// </summary>
		/// <param name="writer">XML writer, used to write the object.</param>
		/// <param name="context">Serialization and deserialization context.</param>
		public override void SaveToXml(XmlWriter writer, BXXmlExternalizationContext context)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			writer.WriteStartElement(XmlTagName);
			writer.WriteAttributeString("roleName", roleName);
			// "F" writes flag names, e.g. "Promotion, Demotion", which Enum.Parse in ReadFromXml
			// accepts back.
			writer.WriteAttributeString("policy", policy.ToString("F"));
			writer.WriteEndElement();
		}

		/// <summary>
		/// Converts the state of the object from its XML representation.
		/// </summary>
		/// <param name="reader">XML reader, is used to read the object's XML representation.</param>
		/// <param name="context">Serialization and deserialization context.</param>
		public override void ReadFromXml(System.Xml.XmlReader reader, BXXmlExternalizationContext context)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// A reader not positioned on this tag leaves the instance unchanged rather than
			// failing.
			if (reader.MoveToContent() != XmlNodeType.Element || !string.Equals(reader.Name, XmlTagName, StringComparison.Ordinal))
				return;

			// A missing roleName attribute resets the name to empty, whereas a missing policy
			// attribute keeps the current policy.
			this.roleName = (reader.MoveToAttribute("roleName")) ? reader.Value : string.Empty;

			// Parsing here is case-sensitive, unlike the JSON path; an unknown name throws
			// ArgumentException.
			if (reader.MoveToAttribute("policy"))
				this.policy = (BXPromoActionPolicy)Enum.Parse(typeof(BXPromoActionPolicy), reader.Value);

			// Returns the reader to the element so the caller can continue from it.
			reader.MoveToElement();
		}

		/// <summary>
		/// Describes an object as name-value collection.
		/// </summary>
		/// <param name="serializer">Serializer, serializing the object.</param>
		/// <returns>Name-value collection, describing the object.</returns>
		public override IDictionary<string, object> Serialize(JavaScriptSerializer serializer)
		{
			BXRolePromoActionConfigJsonConv conv = new BXRolePromoActionConfigJsonConv();
			return conv.Serialize(this, serializer);
		}

		/// <summary>
		/// Describes an object as name-value collection.
		/// </summary>
		/// <param name="dictionary">Name-value collection, restoring an object's state.</param>
		/// <param name="serializer">Serializer, serializing the object.</param>
		public override void Deserialize(IDictionary<string, object> dictionary, JavaScriptSerializer serializer)
		{
			BXRolePromoActionConfigJsonConv conv = new BXRolePromoActionConfigJsonConv();
			BXRolePromoActionConfig cfg = (BXRolePromoActionConfig)conv.Deserialize(dictionary, this.GetType(), serializer);
			// Deserialization goes through a fresh instance and copies it back, so this object
			// keeps its identity.
			Assign(cfg);
		}

		/// <summary>
		/// Gets the list of the internal JSON converters, that are used for the serialization.
		/// </summary>
		/// <returns>The list of the internal JSON converters.</returns>
		public override JavaScriptConverter[] CreateJsonConverters()
		{
			return new JavaScriptConverter[]
			{
				new BXRolePromoActionConfigJsonConv(),
				new BXRoleInfoJsonConv(),
				new BXPromoActionPolicyInfoJsonConv()
			};
		}
	}
}
