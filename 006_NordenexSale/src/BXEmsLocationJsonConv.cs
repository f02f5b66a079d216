/*
 * Turns a JSON object's "type", "value" and "name" entries into a BXEmsLocation for
 * JavaScriptSerializer; it only reads JSON, since serializing throws.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Nordenex.Sale
{
	class BXEmsLocationJsonConv : JavaScriptConverter
	{
		public override IEnumerable<Type> SupportedTypes
		{
			get
			{
				return new Type[] { typeof(BXEmsLocation) };
			}
		}

		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			// Asking for any other type returns null instead of throwing.
			if (type != typeof(BXEmsLocation))
				return null;
			BXEmsLocation emsLoc = new BXEmsLocation();
			object o;
			if (dictionary.TryGetValue("type", out o) && o != null)
			{
				string type0 = o as string;
				// Matching ignores case, so "Cities" gives City; any other string, or a non-string
				// value, leaves LocationType at its default.
				if (String.Equals(type0, "cities", StringComparison.OrdinalIgnoreCase))
					emsLoc.LocationType = BXEmsLocationType.City;
				else if (String.Equals(type0, "regions", StringComparison.OrdinalIgnoreCase))
					emsLoc.LocationType = BXEmsLocationType.Region;
				else if (String.Equals(type0, "countries", StringComparison.OrdinalIgnoreCase))
					emsLoc.LocationType = BXEmsLocationType.Country;
			}
			if (dictionary.TryGetValue("value", out o) && o != null)
				emsLoc.Guid = o as string;
			if (dictionary.TryGetValue("name", out o) && o != null)
				emsLoc.Name = o as string;
			return emsLoc;
		}

		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			// Serializing a BXEmsLocation through a serializer with this converter registered
			// fails.
			throw new NotSupportedException();
		}
	}
}
