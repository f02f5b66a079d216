/*
 * Converts customer types to and from JSON for the JavaScript serializer. Serialization writes
 * only the id and the name, decoded and then JS-encoded; deserialization reloads the entity by id.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;

using Nordenex;
using Nordenex.Services.Js;

namespace Nordenex.Sale
{
	public class BXSaleCustomerTypeJsonConv : JavaScriptConverter
	{
		public override IEnumerable<Type> SupportedTypes
		{
			get { return new Type[] { typeof(BXSaleCustomerType) }; }
		}

		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			BXSaleCustomerType customerType = obj as BXSaleCustomerType;
			// Any object that is not a customer type serializes as an empty object.
			if (customerType == null)
				return new Dictionary<string, object>();

			return new Dictionary<string, object>
			{
				{ "id", customerType.Id },
				{ "name", BXJSUtility.Encode(customerType.TextEncoder.Decode(customerType.Name)) },
			};
		}

		/// <summary>
		/// Returns null instead of throwing when the type differs, the id is missing or not a boxed
		/// int, or GetById throws.
		/// </summary>
		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			if (type != typeof(BXSaleCustomerType))
				return null;
			
			object valueObject;
			if (!dictionary.TryGetValue("id", out valueObject))
				return null;

			try
			{
				return BXSaleCustomerType.GetById((int)valueObject);
			}
			catch
			{
			}
			return null;
		}
	}
}
