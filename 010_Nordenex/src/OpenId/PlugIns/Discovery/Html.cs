/*
 * Finds OpenID provider endpoints in the link tags of the page fetched for a URL identifier.
 * ProcessId turns the identifier into the discovery URL, and Utility.GetProviderUrl fetches that
 * page and hands it to Discover. Discover returns at most one 2.0 and one 1.1 endpoint.
 * ClientCore.Init registers this plug-in after Xrds, so XRDS discovery is tried first.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web;

namespace Nordenex.OpenId.PlugIns.Discovery
{
	/// <summary>
	/// HTML-based discovery: reads the openid2.provider / openid.server link tags of the page the
	/// identifier points at.
	/// </summary>
	[Serializable]
	public class Html : IDiscovery
	{
		private static readonly Regex linkRegex = new Regex(@"<link\s[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Accepts values in double quotes, in single quotes or unquoted, and matches attribute
		/// names without regard to case.
		/// </summary>
		private static readonly Regex attributeRegex = new Regex(@"(?<name>rel|href)\s*=\s*(?:""(?<value>[^""]*)""|'(?<value>[^']*)'|(?<value>[^\s>]+))", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		private StateContainer parent;

		public Html(StateContainer parent)
		{
			this.parent = parent;
			parent.RegisterPlugIn(this);
		}

		public string Name
		{
			get { return "HTML Discovery Plugin"; }
		}

		public StateContainer Parent
		{
			get { return parent; }
		}

		public ProtocolVersion Version
		{
			get { return ProtocolVersion.V1Dot1; }
		}

		public NormalizationEntry ProcessId(string openid)
		{
			string id = Utility.NormalizeUrlId(openid);
			// A null result, from an empty or unparsable identifier, makes GetProviderUrl skip
			// this plug-in.
			if (id == null)
				return null;

			NormalizationEntry entry = new NormalizationEntry();
			entry.FriendlyId = openid;
			entry.NormalizedId = id;
			entry.DiscoveryUrl = new Uri(id);
			return entry;
		}

		/// <summary>
		/// OpenID 2.0 links come before 1.1 links.
		/// </summary>
		public DiscoveryResult[] Discover(string content)
		{
			string server2 = null, local2 = null, server1 = null, local1 = null;

			foreach (Match link in linkRegex.Matches(content ?? string.Empty))
			{
				string rel = null, href = null;
				foreach (Match attr in attributeRegex.Matches(link.Value))
				{
					if (string.Equals(attr.Groups["name"].Value, "rel", StringComparison.OrdinalIgnoreCase))
						rel = attr.Groups["value"].Value;
					else
						href = HttpUtility.HtmlDecode(attr.Groups["value"].Value);
				}
				if (rel == null || href == null)
					continue;

				// A rel with several tokens, such as "openid2.provider openid.server", sets both
				// endpoints from one href. For each token the first link found wins.
				foreach (string r in rel.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
					switch (r.ToLowerInvariant())
					{
						case "openid2.provider": server2 = server2 ?? href; break;
						case "openid2.local_id": local2 = local2 ?? href; break;
						case "openid.server": server1 = server1 ?? href; break;
						case "openid.delegate": local1 = local1 ?? href; break;
					}
			}

			List<DiscoveryResult> results = new List<DiscoveryResult>();
			Uri url;
			if (server2 != null && Uri.TryCreate(server2, UriKind.Absolute, out url))
			{
				DiscoveryResult result = new DiscoveryResult();
				result.ServerUrl = url;
				result.LocalId = local2;
				result.AuthVersion = ProtocolVersion.V2Dot0;
				// Priority 0 sorts ahead of 1 in GetProviderUrl, so a 2.0 endpoint is chosen over
				// a 1.1 one. ClaimedId is left empty for GetProviderUrl to fill.
				result.Priority = 0;
				results.Add(result);
			}
			if (server1 != null && Uri.TryCreate(server1, UriKind.Absolute, out url))
			{
				DiscoveryResult result = new DiscoveryResult();
				result.ServerUrl = url;
				result.LocalId = local1;
				result.AuthVersion = ProtocolVersion.V1Dot1;
				result.Priority = 1;
				results.Add(result);
			}
			return results.ToArray();
		}
	}
}
