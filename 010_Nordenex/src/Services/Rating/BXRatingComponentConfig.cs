using System;
using System.Collections.Generic;
using System.Xml;
using System.Web.Script.Serialization;
using Nordenex.Services.Xml;

namespace Nordenex.Services.Rating
{
	/// <summary>
	/// Represents an abstract configuration of a rating component.
	/// </summary>
	public abstract class BXRatingComponentConfig : IBXXmlExternalizable
	{
		/// <summary>
		/// Gets a type of the rating component the configuration is associated with.
		/// </summary>
		public abstract Type Type
		{
			get;
		}

		/// <summary>
		/// Gets a value, determining whether specified configuration equals to the current instance.
		/// </summary>
		/// <param name="item">Configuration to compare with the current instance.</param>
		/// <returns>Value, determining whether specified configuration equals to the current instance.</returns>
		public abstract bool Equals(BXRatingComponentConfig item);

		/// <summary>
		/// Copies the properties of the specified configuration to the current instance.
		/// </summary>
		/// <param name="source">Source configuration to copy the properties from.</param>
		public abstract void Assign(BXRatingComponentConfig source);

		/// <summary>
		/// Creates an array of classes, derived from the <see cref="JavaScriptConverter"/> and used for configuration serialization.
		/// </summary>
		/// <returns>An array of classes, derived from the <see cref="JavaScriptConverter"/> and used for configuration serialization.</returns>
		public abstract JavaScriptConverter[] CreateJsonConverters();

		/// <summary>
		/// Describes an object as name-value collection.
		/// </summary>
		/// <param name="serializer">Serializer, serializing the object.</param>
		/// <returns>Name-value collection, describing the object.</returns>
		public abstract IDictionary<string, object> Serialize(JavaScriptSerializer serializer);

		/// <summary>
		/// Restores an object from a name-value collection.
		/// </summary>
		/// <param name="dictionary">Name-value collection, restoring an object's state.</param>
		/// <param name="serializer">Serializer, serializing the object.</param>
		public abstract void Deserialize(IDictionary<string, object> dictionary, JavaScriptSerializer serializer);

		/// <summary>
		/// Saves an object state in XML.
		/// </summary>
		/// <param name="writer">XML writer, used to write the object.</param>
		/// <param name="context">Serialization and deserialization context.</param>
		public abstract void SaveToXml(XmlWriter writer, BXXmlExternalizationContext context);

		/// <summary>
		/// Restores the state of the object.
		/// </summary>
		/// <param name="reader">XML reader, is used to read the object's XML representation.</param>
		/// <param name="context">Serialization and deserialization context.</param>
		public abstract void ReadFromXml(XmlReader reader, BXXmlExternalizationContext context);
	}
}
