using System;

namespace Nordenex.OpenId.PlugIns.Discovery
{
	/// <summary>
	/// Represents the results of a XRDS discovery for a specific
	/// OpenID endpoint
	/// </summary>
	[Serializable]
	public class DiscoveryResult
	{
		private Uri _ServerUrl;
		private string _LocalId;
		private string _ClaimedId;
		/// <summary>
		/// Defaults to protocol 1.1 and priority 0 unless discovery sets them.
		/// </summary>
		private ProtocolVersion _AuthVersion = ProtocolVersion.V1Dot1;
		private int _Priority = 0;

		/// <summary>
		/// The URL of the OpenID provider endpoint.
		/// </summary>
		public Uri ServerUrl
		{
			get { return this._ServerUrl; }
			set { this._ServerUrl = value; }
		}

		/// <summary>
		/// The local identifier used at the provider.
		/// </summary>
		public string LocalId
		{
			get { return this._LocalId; }
			set { this._LocalId = value; }
		}

		public string ClaimedId
		{
			get { return this._ClaimedId; }
			set { this._ClaimedId = value; }
		}

		public ProtocolVersion AuthVersion
		{
			get { return this._AuthVersion; }
			set { this._AuthVersion = value; }
		}

		public int Priority
		{
			get { return this._Priority; }
			set { this._Priority = value; }
		}
	}
}
