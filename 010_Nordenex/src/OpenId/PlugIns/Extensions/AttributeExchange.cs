using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Nordenex.OpenId.PlugIns.Discovery;

namespace Nordenex.OpenId.PlugIns.Extensions
{
	/// <summary>
	/// Attribute Exchange 1.0 extension: reads the attribute values of a fetch response and gives
	/// them to the user object keyed by their type URI.
	/// </summary>
	[Serializable]
	public class AttributeExchange : IExtension
	{
		private StateContainer parent;

		public AttributeExchange(ClientCore client)
		{
			if (client == null)
				throw new ArgumentNullException("client");

			this.parent = client.StateContainer;
			this.parent.RegisterPlugIn(this);
		}

		public string Name
		{
			get { return "Attribute Exchange 1.0"; }
		}

		public StateContainer Parent
		{
			get { return parent; }
		}

		public Uri NamespaceUri
		{
			get { return ProtocolUri.AttributeExchange1Dot0; }
		}

		/// <summary>
		/// No attributes are requested, so the request carries no AX data.
		/// </summary>
		public NameValueCollection BuildAuthorizationData(DiscoveryResult discResult)
		{
			return new NameValueCollection();
		}

		/// <summary>
		/// Alias under which the response carries AX data, or null when it carries none.
		/// </summary>
		private string GetAlias()
		{
			NameValueCollection arguments = parent.RequestArguments;
			foreach (string key in arguments.AllKeys)
				if (key != null && key.StartsWith("openid.ns.", StringComparison.Ordinal)
					&& string.Equals(arguments[key], NamespaceUri.AbsoluteUri, StringComparison.Ordinal))
					return key.Substring("openid.ns.".Length);
			return null;
		}

		/// <summary>
		/// A response with AX data must be a fetch response.
		/// </summary>
		public bool Validation()
		{
			string alias = GetAlias();
			if (alias == null)
				return true;

			string axMode = parent.RequestArguments["openid." + alias + ".mode"];
			return axMode == null || axMode == "fetch_response";
		}

		private List<AttributeExchangeItem> ReadItems(string alias)
		{
			NameValueCollection arguments = parent.RequestArguments;
			string typePrefix = "openid." + alias + ".type.";
			List<AttributeExchangeItem> items = new List<AttributeExchangeItem>();

			foreach (string key in arguments.AllKeys)
			{
				Uri typeUri;
				if (key == null || !key.StartsWith(typePrefix, StringComparison.Ordinal)
					|| !Uri.TryCreate(arguments[key], UriKind.Absolute, out typeUri))
					continue;

				AttributeExchangeItem item = new AttributeExchangeItem();
				item.IdUri = typeUri;
				item.Alias = key.Substring(typePrefix.Length);

				int count;
				string countValue = arguments["openid." + alias + ".count." + item.Alias];
				if (countValue != null && int.TryParse(countValue, out count))
				{
					List<string> values = new List<string>();
					for (int i = 1; i <= count; i++)
					{
						string value = arguments["openid." + alias + ".value." + item.Alias + "." + i];
						if (value != null)
							values.Add(value);
					}
					item.Values = values.ToArray();
				}
				else
				{
					string value = arguments["openid." + alias + ".value." + item.Alias];
					item.Values = value != null ? new string[] { value } : new string[0];
				}
				item.Count = item.Values.Length;
				items.Add(item);
			}
			return items;
		}

		public void PopulateUserObject(OpenIdUser userObject)
		{
			string alias = GetAlias();
			if (alias == null)
				return;

			foreach (AttributeExchangeItem item in ReadItems(alias))
				foreach (string value in item.Values)
					userObject.ExtensionData.Add(item.IdUri.AbsoluteUri, value);
		}
	}
}
