using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.Script.Serialization;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Provides simple JSON converter suitable for serialization of BXRoleInfo instances.
	/// </summary>
	public class BXRoleInfoJsonConv : JavaScriptConverter
	{
		/// <summary>
		/// Gets an array of types that represents serializable type of the converter.
		/// </summary>
		public override IEnumerable<Type> SupportedTypes
		{
			get
			{
				// Only BXRoleInfo is handled; other types reach the serializer's other converters.
				return new Type[] { typeof(BXRoleInfo) };
			}
		}

		/// <summary>
		/// Describes an object as name-value collection.
		/// </summary>
		/// <param name="obj">An object, that is being serialized.</param>
		/// <param name="serializer">Serializer, serializing the object.</param>
		/// <returns>Name-value collection, describing the object.</returns>
		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			BXRoleInfo info = obj as BXRoleInfo;
			// A wrong object type serializes as an empty object instead of throwing.
			if (info == null)
				return new Dictionary<string, object>();

			return new Dictionary<string, object>()
			{
				{ "name", info.Name },
				{ "title", info.Title }
			};
		}

		/// <summary>
		/// Deserializes an object from the specified object.
		/// </summary>
		/// <param name="dictionary">Name-value collection, restoring an object's state.</param>
		/// <param name="type">Deserializes an instance to specified type.</param>
		/// <param name="serializer">Serializer, serializing the object.</param>
		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			// Serialization is one-way: role lists are sent out for display and never read back.
			throw new NotSupportedException();
		}
	}
}
