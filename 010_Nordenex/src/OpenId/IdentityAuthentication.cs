/*
 * Supplies the identity arguments of the checkid request and reads the asserted identity back from
 * the answer. Creating it registers it with the StateContainer. ClientCore.CreateRequest then
 * merges its data into the request, and ValidateResponse calls Validation once the provider has
 * confirmed the signature.
 */
using System;
using System.Collections.Specialized;
using Nordenex.OpenId.PlugIns.Discovery;

namespace Nordenex.OpenId
{
	/// <summary>
	/// Base OpenID authentication as an extension: asks for the identity found by discovery and
	/// gives the asserted identity to the user object.
	/// </summary>
	[Serializable]
	public class IdentityAuthentication : IExtension
	{
		private StateContainer parent;

		public IdentityAuthentication(StateContainer parent)
		{
			this.parent = parent;
			parent.RegisterPlugIn(this);
		}

		public string Name
		{
			get { return "OpenID Authentication"; }
		}

		public StateContainer Parent
		{
			get { return parent; }
		}

		public Uri NamespaceUri
		{
			get { return ProtocolUri.OpenId2Dot0; }
		}

		public NameValueCollection BuildAuthorizationData(DiscoveryResult discResult)
		{
			NameValueCollection data = new NameValueCollection();
			if (discResult == null)
				return data;

			// The local identifier wins over the claimed one, and claimed_id is sent only for 2.0.
			// So LocalId a and ClaimedId b give identity=a and claimed_id=b under 2.0, but just
			// identity=a under 1.1.
			string localId = !string.IsNullOrEmpty(discResult.LocalId) ? discResult.LocalId : discResult.ClaimedId;
			if (!string.IsNullOrEmpty(localId))
				data["openid.identity"] = localId;
			if (discResult.AuthVersion == ProtocolVersion.V2Dot0 && !string.IsNullOrEmpty(discResult.ClaimedId))
				data["openid.claimed_id"] = discResult.ClaimedId;
			return data;
		}

		/// <summary>
		/// The answer must name an identity.
		/// </summary>
		public bool Validation()
		{
			return !string.IsNullOrEmpty(parent.RequestArguments["openid.claimed_id"])
				|| !string.IsNullOrEmpty(parent.RequestArguments["openid.identity"]);
		}

		public void PopulateUserObject(OpenIdUser userObject)
		{
			string identity = parent.RequestArguments["openid.claimed_id"];
			if (string.IsNullOrEmpty(identity))
				identity = parent.RequestArguments["openid.identity"];

			userObject.Identity = identity;
			userObject.BaseIdentity = identity != null ? identity.Split('#')[0] : null;
		}
	}
}
