/*
 * Serializes order fields to JSON with only their code and name, decoded and then JS-encoded.
 * Anything that is not an order field becomes an empty object, and deserialization always throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;

using Nordenex;
using Nordenex.Services.Js;

namespace Nordenex.Sale
{
	public class BXSaleOrderFieldJsonConv : JavaScriptConverter
	{
		public override IEnumerable<Type> SupportedTypes
		{
			get { return new Type[] { typeof(BXSaleOrderField) }; }
		}

		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			BXSaleOrderField field = obj as BXSaleOrderField;
			if (field == null)
				return new Dictionary<string, object>();

			return new Dictionary<string, object>
			{
				{ "code", BXJSUtility.Encode(field.TextEncoder.Decode(field.Code)) },
				{ "name", BXJSUtility.Encode(field.TextEncoder.Decode(field.Name)) },
			};
		}

		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			throw new NotSupportedException();
		}
	}
}
