/*
 * Finds OpenID provider endpoints in the Service elements of an XRDS document. Discover turns each
 * service that has a known OpenID type and an absolute URI into a DiscoveryResult, which
 * Utility.GetProviderUrl then sorts by priority. Malformed XML yields an empty array, so
 * GetProviderUrl moves on to the next plug-in.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Nordenex.OpenId.PlugIns.Discovery
{
	/// <summary>
	/// Yadis discovery: reads the OpenID services of an XRDS document.
	/// </summary>
	[Serializable]
	public class Xrds : IDiscovery
	{
		private StateContainer parent;
		private ProtocolVersion version = ProtocolVersion.V2Dot0;

		public Xrds(StateContainer parent)
		{
			this.parent = parent;
			parent.RegisterPlugIn(this);
		}

		public string Name
		{
			get { return "XRDS Discovery Plugin"; }
		}

		public StateContainer Parent
		{
			get { return parent; }
		}

		public ProtocolVersion Version
		{
			get { return version; }
		}

		public NormalizationEntry ProcessId(string openid)
		{
			string id = Utility.NormalizeUrlId(openid);
			if (id == null)
				return null;

			NormalizationEntry entry = new NormalizationEntry();
			entry.FriendlyId = openid;
			entry.NormalizedId = id;
			entry.DiscoveryUrl = new Uri(id);
			return entry;
		}

		/// <summary>
		/// One result per OpenID service: an OP identifier service gives a directed-identity
		/// result, a sign-on service gives the claimed identifier's endpoint.
		/// </summary>
		public DiscoveryResult[] Discover(string content)
		{
			List<DiscoveryResult> results = new List<DiscoveryResult>();
			XmlDocument document = new XmlDocument();
			try
			{
				document.LoadXml(content);
			}
			catch (XmlException)
			{
				return results.ToArray();
			}

			XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable);
			ns.AddNamespace("xrd", "xri://$xrd*($v*2.0)");
			ns.AddNamespace("openid", "http://openid.net/xmlns/1.0");

			// Reads only the services of an XRD that is the last XRD child of its parent, which
			// skips earlier XRDs in a document that holds several.
			foreach (XmlElement service in document.SelectNodes("//xrd:XRD[last()]/xrd:Service", ns))
			{
				ProtocolVersion serviceVersion = ProtocolVersion.Invalid;
				bool opIdentifier = false;
				foreach (XmlElement type in service.SelectNodes("xrd:Type", ns))
				{
					string value = type.InnerText.Trim();
					// A server type always wins and marks an OP identifier service. Otherwise the
					// first sign-on type found fixes the version, so signon/1.1 followed by
					// auth/2.0/signon gives V1Dot1.
					if (value == ProtocolUri.Server2Dot0.AbsoluteUri)
					{
						serviceVersion = ProtocolVersion.V2Dot0;
						opIdentifier = true;
					}
					else if (value == ProtocolUri.SignOn2Dot0.AbsoluteUri && serviceVersion == ProtocolVersion.Invalid)
						serviceVersion = ProtocolVersion.V2Dot0;
					else if ((value == ProtocolUri.SignOn1Dot1.AbsoluteUri || value == ProtocolUri.SignOn1Dot0.AbsoluteUri) && serviceVersion == ProtocolVersion.Invalid)
						serviceVersion = ProtocolVersion.V1Dot1;
				}
				if (serviceVersion == ProtocolVersion.Invalid)
					continue;

				XmlElement uriElement = service.SelectSingleNode("xrd:URI", ns) as XmlElement;
				Uri serverUrl;
				// Only the first URI element is read. A service without one, or with a relative
				// URI, is skipped.
				if (uriElement == null || !Uri.TryCreate(uriElement.InnerText.Trim(), UriKind.Absolute, out serverUrl))
					continue;

				DiscoveryResult result = new DiscoveryResult();
				result.ServerUrl = serverUrl;
				result.AuthVersion = serviceVersion;

				int priority;
				// A missing or non-numeric priority attribute leaves the priority as the new
				// result has it.
				if (int.TryParse(service.GetAttribute("priority"), out priority))
					result.Priority = priority;

				if (opIdentifier)
				{
					// Both identifiers are filled, so GetProviderUrl keeps them and the request
					// asks the provider to choose the identity.
					result.ClaimedId = ProtocolUri.IdentifierSelect.AbsoluteUri;
					result.LocalId = ProtocolUri.IdentifierSelect.AbsoluteUri;
				}
				else
				{
					// xrd:LocalID is preferred over the 1.x openid:Delegate element.
					XmlNode localId = service.SelectSingleNode("xrd:LocalID", ns) ?? service.SelectSingleNode("openid:Delegate", ns);
					if (localId != null)
						result.LocalId = localId.InnerText.Trim();
				}

				results.Add(result);
			}

			return results.ToArray();
		}
	}
}
