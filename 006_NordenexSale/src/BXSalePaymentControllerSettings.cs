/*
 * Holds payment settings as a string-to-string parameter bag and resolves each parameter against a
 * bound order when it is read. A parameter value is either a literal or a reference of the form
 * letter:id. O reads the order, P reads the order's customer property values and U reads the
 * order's user. The typed getters share this lookup and differ only in the conversion they apply.
 * Setting Order clears the cached customer fields and user so they reload for the new order, and
 * the bag round-trips through XML as the attributes of one settings element.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Web;
using Nordenex.DataLayer;

using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Security;




namespace Nordenex.Sale
{
public class BXSalePaymentControllerSettings : IXmlSerializable
	{
		#region Fields
		
		/// <summary>
		/// Params and AddParam create the bag lazily. While it is null, ParamCount, RemoveParam and
		/// ClearParams treat it as empty.
		/// </summary>
		private BXParamsBag <string> paramBag;
		private BXSaleOrder order;
	
		private BXSaleOrderFieldCollection customerFields;
		private BXCustomPropertyCollection customProperties;
		private BXUser orderUser;
		
		#endregion
		
		#region Properties
		
		protected internal BXParamsBag <string> Params
		{
			get
			{
				if (this.paramBag == null)
					this.paramBag = new BXParamsBag<string>();
				return this.paramBag;
			}
		}
		
		public int ParamCount
		{
			get
			{
				if(this.paramBag == null)
					return 0;
				
				return this.paramBag.Count;
			}
		}
		#endregion

		/// <summary>
		/// Setting an existing name overwrites its value instead of adding a second entry.
		/// </summary>
		public void AddParam(string name, string value)
		{
			if(this.paramBag == null)
				this.paramBag = new BXParamsBag<string>();

			this.paramBag[name] = value;
		}

		public bool RemoveParam(string name)
		{
			if (this.paramBag == null)
				return false;

			return this.paramBag.Remove(name);
		}

		public void ClearParams()
		{
			if (this.paramBag == null)
				return;
			this.paramBag.Clear();
		}

		/// <summary>
		/// This replaces rather than merges: the bag is cleared first, so copying from null or from
		/// an empty source leaves it empty.
		/// </summary>
		public void Copy(BXSalePaymentControllerSettings source)
		{
			if (this.paramBag != null && this.paramBag.Count > 0)
				this.paramBag.Clear();

			if (source == null || source.paramBag == null || source.paramBag.Count == 0)
				return;

			if (this.paramBag == null)
				this.paramBag = new BXParamsBag<string>();

			foreach(KeyValuePair<string, string> pair in source.paramBag)
				this.paramBag.Add(pair.Key, pair.Value);
		}
		
		/// <summary>
		/// Returns false with an empty array when the key is missing or its value is empty, so
		/// callers fall back to their default. Split keeps empty entries: ":Total" gives ["",
		/// "Total"], and "O:a:b" gives three parts, of which callers use only the first two.
		/// </summary>
		private bool TryGetParts(string key, out string[] parts)
		{
			string value;
			if(!this.Params.TryGetValue<string>(key, out value) || string.IsNullOrEmpty(value))
			{
				parts = new string[]{};
				return false;
			}

			parts = value.Split(new string[]{ ":" }, StringSplitOptions.None);
			return true;
		}
		
#region MyRegion
		public BXSaleOrder Order
		{
			get
			{
				return this.order;
			}
			set
			{
				if(this.order == value)
					return;

				this.order = value;

				this.customerFields = null;
				this.customProperties = null;
				this.orderUser = null;
			}
		}
#endregion
		
		
		protected BXSaleOrderFieldCollection InternalCustomerFields
		{
			get
			{
				if (this.order == null)
					return null;

				// Customer fields depend on the order's customer type and stay cached until Order
				// changes.
				return (this.customerFields == null) ? (this.customerFields = BXSaleOrderField.GetCustomerFields(this.order.CustomerTypeId)) : this.customerFields;
			}
		}
		
		public BXCustomPropertyCollection InternalCustomProperties
		{
			get
			{
				if (this.order == null || InternalCustomerFields == null)
					return null;

				// Values are fetched again through BXSaleOrderValueManager on each read of this
				// property, even when the field is already set.
				return (this.customProperties = BXSaleOrderValueManager.GetValues(this.order.Id, InternalCustomerFields, null));
			}
		}
		
		
		public BXUser OrderUser
		{
			get
			{
				if (this.orderUser != null)
					return this.orderUser;

				if (this.order == null)
					return null;

				// The user is cached after the first non-null result. A null user is not cached,
				// so it is looked up again on the next access.
				return (this.orderUser = this.order.User);
			}
		}
		
#region MyRegion
		public string GetString(string key, string defaultValue)
		{
			// Both checks throw before any lookup, so an order must be set even when the parameter
			// holds a plain literal.
			if (string.IsNullOrEmpty(key))
			    throw new ArgumentException("Is not defined", "key");

			if (this.order == null)
			    throw new InvalidOperationException("Could not find order");

			string[] parts;
			if(!TryGetParts(key, out parts))
				return defaultValue;
			// A value without a colon is a literal and is returned unchanged. A literal that
			// contains a colon, such as "10:30", is read as a reference with key "10" and ends in
			// the default.
			if(parts.Length == 1)
				return parts[0];

			// The key letter is case-insensitive: "p:EMAIL" selects customer property EMAIL, while
			// the id part keeps its case.
			string keyPart = parts[0].ToUpperInvariant();
			string idPart  = parts[1];

			if(string.IsNullOrEmpty(keyPart) || string.IsNullOrEmpty(idPart))
				return defaultValue;

			if (string.Equals(keyPart, "O", StringComparison.Ordinal))
			{
				return this.order.GetValueOrDefault<string>(idPart, defaultValue);
			}
			else if (string.Equals(keyPart, "P", StringComparison.Ordinal))
			{
				string value;
				// The default is returned both when the order has no customer fields and when the
				// property id is absent or cannot be read as text.
				if (this.InternalCustomProperties == null || !this.InternalCustomProperties.TryGetString(idPart, out value))
					return defaultValue;

				return value;
			}
			else if (string.Equals(keyPart, "U", StringComparison.Ordinal))
			{
				if (this.OrderUser == null)
					return defaultValue;

				return this.OrderUser.GetValueOrDefault<string>(idPart, defaultValue);
			}

			// Any key letter other than O, P or U yields the default.
			return defaultValue;
		}
#endregion
		
#region MyRegion
		public DateTime GetDateTime(string key, DateTime defaultValue)
		{
			if (string.IsNullOrEmpty(key))
			    throw new ArgumentException("Is not defined", "key");

			if (this.order == null)
			    throw new InvalidOperationException("Could not find order");

			string[] parts;
			if(!TryGetParts(key, out parts))
				return defaultValue;
			if(parts.Length == 1)
			{
				// Literal dates are parsed by Convert using the current culture. Any parse failure
				// returns the default instead of throwing.
				try
				{
					return Convert.ToDateTime(parts[0]);
				}
				catch
				{
					return defaultValue;
				}
			}

			string keyPart = parts[0].ToUpperInvariant();
			string idPart  = parts[1];

			if(string.IsNullOrEmpty(keyPart) || string.IsNullOrEmpty(idPart))
				return defaultValue;

			if (string.Equals(keyPart, "O", StringComparison.Ordinal))
			{
				return this.order.GetValueOrDefault<DateTime>(idPart, defaultValue);
			}
			else if (string.Equals(keyPart, "P", StringComparison.Ordinal))
			{
				DateTime value;
				if (this.InternalCustomProperties == null || !this.InternalCustomProperties.TryGetDateTime(idPart, out value))
					return defaultValue;

				return value;
			}
			else if (string.Equals(keyPart, "U", StringComparison.Ordinal))
			{
				if (this.OrderUser == null)
					return defaultValue;

				return this.OrderUser.GetValueOrDefault<DateTime>(idPart, defaultValue);
			}

			return defaultValue;
		}
#endregion
		
#region MyRegion
		public decimal GetDecimal(string key, decimal defaultValue)
		{
			if (string.IsNullOrEmpty(key))
			    throw new ArgumentException("Is not defined", "key");

			if (this.order == null)
			    throw new InvalidOperationException("Could not find order");

			string[] parts;
			if(!TryGetParts(key, out parts))
				return defaultValue;
			if(parts.Length == 1)
			{
				// Literal decimals are parsed with the current culture, so the decimal separator
				// the parse expects depends on it. A failed parse returns the default.
				try
				{
					return Convert.ToDecimal(parts[0]);
				}
				catch
				{
					return defaultValue;
				}
			}

			string keyPart = parts[0].ToUpperInvariant();
			string idPart  = parts[1];

			if(string.IsNullOrEmpty(keyPart) || string.IsNullOrEmpty(idPart))
				return defaultValue;

			if (string.Equals(keyPart, "O", StringComparison.Ordinal))
			{
				return this.order.GetValueOrDefault<decimal>(idPart, defaultValue);
			}
			else if (string.Equals(keyPart, "P", StringComparison.Ordinal))
			{
				decimal value;
				if (this.InternalCustomProperties == null || !this.InternalCustomProperties.TryGetDecimal(idPart, out value))
					return defaultValue;

				return value;
			}
			else if (string.Equals(keyPart, "U", StringComparison.Ordinal))
			{
				if (this.OrderUser == null)
					return defaultValue;

				return this.OrderUser.GetValueOrDefault<decimal>(idPart, defaultValue);
			}

			return defaultValue;
		}
#endregion
		
#region MyRegion
		public int GetInt32(string key, int defaultValue)
		{
			if (string.IsNullOrEmpty(key))
			    throw new ArgumentException("Is not defined", "key");

			if (this.order == null)
			    throw new InvalidOperationException("Could not find order");

			string[] parts;
			if(!TryGetParts(key, out parts))
				return defaultValue;
			if(parts.Length == 1)
			{
				// Non-integral or out-of-range literals make Convert throw, so the default is
				// returned. Examples are "1.5" and "3000000000".
				try
				{
					return Convert.ToInt32(parts[0]);
				}
				catch
				{
					return defaultValue;
				}
			}

			string keyPart = parts[0].ToUpperInvariant();
			string idPart  = parts[1];

			if(string.IsNullOrEmpty(keyPart) || string.IsNullOrEmpty(idPart))
				return defaultValue;

			if (string.Equals(keyPart, "O", StringComparison.Ordinal))
			{
				return this.order.GetValueOrDefault<int>(idPart, defaultValue);
			}
			else if (string.Equals(keyPart, "P", StringComparison.Ordinal))
			{
				int value;
				if (this.InternalCustomProperties == null || !this.InternalCustomProperties.TryGetInt(idPart, out value))
					return defaultValue;

				return value;
			}
			else if (string.Equals(keyPart, "U", StringComparison.Ordinal))
			{
				if (this.OrderUser == null)
					return defaultValue;

				return this.OrderUser.GetValueOrDefault<int>(idPart, defaultValue);
			}

			return defaultValue;
		}
#endregion
		
#region IXmlSerializable Members

		public XmlSchema GetSchema()
		{
			// is said that:
			// This method is reserved and should not be used. When implementing the IXmlSerializable interface, you should return null (Nothing in Visual Basic) from this method, and instead, if specifying a custom schema is required, apply the XmlSchemaProviderAttribute to the class.
			return null; 
		}		

		public void ReadXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// The method reads only when the reader is positioned on a settings element. Otherwise
			// the current parameters are kept and nothing is read.
			if (reader.NodeType != XmlNodeType.Element || !string.Equals(reader.Name, "settings", StringComparison.Ordinal))
				return;

			// Existing parameters are cleared, so the attributes replace the bag rather than add
			// to it.
			this.Params.Clear();

			bool hasAttributes = reader.MoveToFirstAttribute();
			while (hasAttributes)
			{
				this.Params.Add(reader.Name, reader.Value);

				// When no attribute is left, the reader stays on the last attribute and is not
				// moved past the element.
				hasAttributes = reader.MoveToNextAttribute();
			}
		}
		public void WriteXml(XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			// Each parameter becomes an attribute of a single settings element, which is the shape
			// ReadXml reads back.
			writer.WriteStartElement("settings");

			foreach (KeyValuePair<string, string> pair in this.Params)
				writer.WriteAttributeString(pair.Key, pair.Value);
			
			writer.WriteEndElement();
		}
		#endregion
	}
}
