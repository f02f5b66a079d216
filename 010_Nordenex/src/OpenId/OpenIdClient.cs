using System;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Web;
using System.Web.UI;
using Nordenex.OpenId.PlugIns.Discovery;
using Nordenex.OpenId.PlugIns.Extensions;

namespace Nordenex.OpenId
{
	/// <summary>
	/// Specific client for OpenId.  Extends the ClientCore framework by
	/// adding an identity property.
	/// </summary>
	[Serializable]
	public sealed class OpenIdClient : ClientCore
	{
		// Storing the QueryString arguments in a static array aids in
		// performance, as it reduces the number of comparisons necessary
		// to make sure an argument is an identity querystring.
		private static string[] openIdQueryParams = new string[]
			{
				"openid.return_to", 
				"openid.assoc_handle",
				"openid.ns",
				"openid.sig",
				"openid.signed",
				"openid.op_endpoint",
				"openid.response_nonce",
				"openid.mode", 
				"openid.ns.sreg",
				"openid.sreg.required",
				"openid.sreg.optional",
				"openid.sreg.policy_url",
				"openid.identity", 
				"openid.claimed_id",
				// invalid OpenId QueryString found in early implementations
				"esoid.claimed_id",
				"openid.sreg.email",
				"openid.sreg.nickname"
			};

		private string identity;
		private bool useDirectedIdentity;

		/// <summary>
		/// Gets the OpenId query string argument names.
		/// </summary>
		public static string[] OpenIdQueryParams
		{
			// Returns the shared static array itself, so a change to an element affects every
			// caller.
			get { return openIdQueryParams; }
		}

		/// <summary>
		/// The claimed identity for this request.  If UseDirectedIdentity is false,
		/// the client will attempt to set the provider URL and protocol version
		/// from the Yadis discovery protocol.
		/// </summary>
		public string Identity
		{
			get { return this.identity; }
			set { this.identity = value; }
		}

		/// <summary>
		/// Instructs the client to use "Directed Identity".  Use this
		/// option if you do not obtain the user's claimed identifier before
		/// making an authentication request.  Doing so allows the OP to select
		/// an identifier for the user.  You must set the ProviderUrl before
		/// calling CreateRequest to use DirectedIdentity.  Defaults to false.
		/// </summary>
		public bool UseDirectedIdentity
		{
			get { return this.useDirectedIdentity; }
			set { this.useDirectedIdentity = value; }
		}

		/// <summary>
		/// Constructs a redirect URL based on the current state of the class.
		/// </summary>
		/// <returns>URL with QueryString params that represent an OpenId Request.</returns>
		public Uri CreateRequest()
		{
			return this.CreateRequest(false, true);
		}

		/// <summary>
		/// Constructs a redirect URL based on the current state of the class.
		/// </summary>
		/// <param name="immediate">Specifies attempting to authenticate without user interaction</param>
		/// <param name="autoRedirect">
		/// Specifies whether to automatically redirect the user's browser to the OP server
		/// or return the URL setup as a WebRequest object.
		/// </param>
		public override Uri CreateRequest(bool immediate, bool autoRedirect)
		{
			// Must run before the identity check, because SetupDirectedIdentity supplies the
			// identity. Without ProviderUrl, directed identity is not set up.
			if (this.ProviderUrl != null && this.UseDirectedIdentity)
			{
				SetupDirectedIdentity();
			}

			// create the authentication request
			if (String.IsNullOrEmpty(this.Identity))
			{
				// not all OpenId providers will need an identity, however, it is always required if the 
				// OP Url is not already acquired.
				this.StateContainer.ErrorState = ErrorCondition.NoIdSpecified;
				return null;
			}

			// if we don't have an OpenId Provider Url, then try to yadis discover it
			if (this.ProviderUrl == null && !this.UseDirectedIdentity)
			{
				// at this point, we must need to do some discovery of the user's identity
				this.LastDiscoveryResult = Utility.GetProviderUrl(this.Identity, this.StateContainer.DiscoveryPlugIns);
				// A successful discovery sets ProviderUrl, so later calls on this instance skip
				// discovery.
				if (LastDiscoveryResult != null)
				{
					this.ProviderUrl = LastDiscoveryResult.ServerUrl;
				}
				else
				{
					this.StateContainer.ErrorState = ErrorCondition.NoServersFound;
					return null;
				}
			}

			return base.CreateRequest(immediate, autoRedirect);
		}

		/// <summary>
		/// Verifies that the response from an OP is valid.  
		/// </summary>
		/// <remarks>
		/// Returns false if the asserted identity does not match the discovered one.
		/// </remarks>
		public override bool ValidateResponse()
		{
			// Discovery is repeated for the identity taken from the response arguments in Init.
			this.LastDiscoveryResult = Utility.GetProviderUrl(this.Identity, this.StateContainer.DiscoveryPlugIns);
			// When discovery finds nothing for a claimed identity, the response is not accepted.
			if (this.LastDiscoveryResult != null)
			{
				// before we can validate what the OP sent back, we need to ensure that the 
				// assertion of the OP reponse is for the claimed identity we expect.  If 
				// the two do not match, then we shouldn't accept this response.
				// the Claimed Id is a protocol 2.0 concept.  LocalId should be the same for protocol 1.*
				if (LastDiscoveryResult.LocalId != LastDiscoveryResult.ClaimedId && 
					LastDiscoveryResult.LocalId != this.StateContainer.RequestArguments["openid.identity"])
				{
					// these two should match, if not, then we have an unknown OP or a OP that is
					// not acting in our favor.
					return false;
				}
			}
			else if (!String.IsNullOrEmpty(this.Identity))
			{
				return false;
			}
			return base.ValidateResponse();
		}

		public bool IsValidIdentity()
		{
			// at this point, we must need to do some discovery of the user's identity
			this.LastDiscoveryResult = Utility.GetProviderUrl(this.Identity, this.StateContainer.DiscoveryPlugIns);
			if (LastDiscoveryResult != null)
			{
				// Discovery failure keeps any ProviderUrl already set, so this can still return
				// true.
				ProviderUrl = LastDiscoveryResult.ServerUrl;
			}

			if (ProviderUrl == null) 
			{
				return false;
			}
			return true;
		}


		/// <summary>
		/// Performs the actual initialization of the class members.
		/// </summary>
		protected override void Init()
		{
			base.Init();

			// try to initialize things form the request arguments, if possible
			// try to get an identity out of the request arguments, this could be the
			// claimed_id for 2.0
			string esOpId = this.StateContainer.RequestArguments["esoid.claimed_id"];
			string openId = this.StateContainer.RequestArguments["openid.claimed_id"];
			if (!String.IsNullOrEmpty(esOpId))
			{
				this.Identity = esOpId;
			}
			else if (!String.IsNullOrEmpty(openId))
			{
				// The fragment is dropped, e.g. "a#b" becomes "a".
				this.Identity = openId.Split('#')[0];
			}

			// add identity authentication
			new IdentityAuthentication(this.StateContainer);
		}

		/// <summary>
		/// Performs the required setup for the Directed Identity scenario where we
		/// do not know the user's Claimed Id and need to let the remote OP assert an identity
		/// for use when authenticating.
		/// </summary>
		private void SetupDirectedIdentity()
		{
			this.identity = ProtocolUri.IdentifierSelect.AbsoluteUri;
			this.LastDiscoveryResult = new DiscoveryResult();
			this.LastDiscoveryResult.AuthVersion = ProtocolVersion.V2Dot0;
			this.LastDiscoveryResult.ClaimedId = ProtocolUri.IdentifierSelect.AbsoluteUri;
			this.LastDiscoveryResult.LocalId = ProtocolUri.IdentifierSelect.AbsoluteUri;
			this.LastDiscoveryResult.ServerUrl = this.ProviderUrl;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public OpenIdClient()
		{
			ClientCore.EnsureAspNetOnConstructor();
			// Requires HttpContext.Current. Request.Params combines query string, form, cookie and
			// server variables. Arguments are added before Init, which reads them.
			this.StateContainer.RequestArguments.Add(HttpContext.Current.Request.Params);
			this.Init();
		}

		/// <summary>
		/// Constructor used when HttpContext is unavailable.  All arguments must be 
		/// supplied manually.
		/// </summary>
		/// <param name="requestArguments">RequestArguments for the stateContainer</param>
		public OpenIdClient(NameValueCollection requestArguments)
		{
			// Init reads the identity from these arguments, so they must be added first.
			this.StateContainer.RequestArguments.Add(requestArguments);
			this.Init();
		}
	}
}
