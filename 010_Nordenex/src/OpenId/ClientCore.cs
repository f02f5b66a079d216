using System;
using System.Collections.Specialized;
using System.Net;
using System.Web;
using Nordenex.OpenId.PlugIns.Discovery;

namespace Nordenex.OpenId
{
	/// <summary>
	/// Core of an OpenID relying party: builds the authentication request to the provider and
	/// verifies the provider's answer directly with the provider (stateless mode).
	/// </summary>
	[Serializable]
	public abstract class ClientCore
	{
		private StateContainer stateContainer = new StateContainer();
		private Uri providerUrl;
		private DiscoveryResult lastDiscoveryResult;

		public StateContainer StateContainer
		{
			get { return stateContainer; }
		}

		/// <summary>
		/// Endpoint URL of the OpenID provider.
		/// </summary>
		public Uri ProviderUrl
		{
			get { return providerUrl; }
			set { providerUrl = value; }
		}

		public DiscoveryResult LastDiscoveryResult
		{
			get { return lastDiscoveryResult; }
			set { lastDiscoveryResult = value; }
		}

		/// <summary>
		/// Throws when there is no current HTTP request to read the arguments from.
		/// </summary>
		public static void EnsureAspNetOnConstructor()
		{
			if (HttpContext.Current == null)
				throw new InvalidOperationException("HttpContext is not available; pass the request arguments to the constructor.");
		}

		/// <summary>
		/// Registers the discovery plug-ins and, within a request, sets the return URL (the current
		/// URL without OpenID arguments) and the realm (the application root).
		/// </summary>
		protected virtual void Init()
		{
			new Xrds(this.stateContainer);
			new Html(this.stateContainer);

			HttpContext context = HttpContext.Current;
			if (context != null)
			{
				Uri url = context.Request.Url;
				NameValueCollection query = HttpUtility.ParseQueryString(url.Query);
				foreach (string key in query.AllKeys)
					if (key != null && (key.StartsWith("openid.", StringComparison.Ordinal) || key.StartsWith("esoid.", StringComparison.Ordinal)))
						query.Remove(key);

				UriBuilder builder = new UriBuilder(url);
				builder.Query = query.ToString();
				this.stateContainer.ReturnToUrl = builder.Uri;
				this.stateContainer.TrustRoot = new Uri(url, VirtualPathUtility.AppendTrailingSlash(HttpRuntime.AppDomainAppVirtualPath ?? "/"));
			}
		}

		/// <summary>
		/// Builds the checkid request URL for the provider with the data of every extension, and
		/// redirects the browser there when autoRedirect is set.
		/// </summary>
		public virtual Uri CreateRequest(bool immediate, bool autoRedirect)
		{
			if (this.ProviderUrl == null)
			{
				this.stateContainer.ErrorState = ErrorCondition.NoServersFound;
				return null;
			}

			DiscoveryResult discovery = this.LastDiscoveryResult;
			if (discovery == null)
			{
				discovery = new DiscoveryResult();
				discovery.ServerUrl = this.ProviderUrl;
				discovery.AuthVersion = ProtocolVersion.V2Dot0;
			}
			bool v2 = discovery.AuthVersion == ProtocolVersion.V2Dot0;

			NameValueCollection arguments = new NameValueCollection();
			if (v2)
				arguments["openid.ns"] = ProtocolUri.OpenId2Dot0.AbsoluteUri;
			arguments["openid.mode"] = immediate ? "checkid_immediate" : "checkid_setup";
			if (this.stateContainer.ReturnToUrl != null)
				arguments["openid.return_to"] = this.stateContainer.ReturnToUrl.AbsoluteUri;
			if (this.stateContainer.TrustRoot != null)
				arguments[v2 ? "openid.realm" : "openid.trust_root"] = this.stateContainer.TrustRoot.AbsoluteUri;

			foreach (IExtension extension in this.stateContainer.ExtensionPlugIns)
			{
				NameValueCollection data = extension.BuildAuthorizationData(discovery);
				if (data != null)
					foreach (string key in data.AllKeys)
						arguments[key] = data[key];
			}

			Uri url = Utility.BuildUrl(this.ProviderUrl, arguments);
			if (autoRedirect && HttpContext.Current != null)
				HttpContext.Current.Response.Redirect(url.AbsoluteUri);
			return url;
		}

		/// <summary>
		/// Checks an id_res answer: the endpoint must be the discovered one, the provider must
		/// confirm the signature (check_authentication), and every extension must accept it.
		/// </summary>
		public virtual bool ValidateResponse()
		{
			NameValueCollection arguments = this.stateContainer.RequestArguments;
			RequestedMode mode = Utility.GetRequestedMode(arguments);
			if (mode != RequestedMode.IdResolution)
			{
				if (mode == RequestedMode.CanceledByUser)
					this.stateContainer.ErrorState = ErrorCondition.RequestCanceled;
				return false;
			}

			Uri endpoint = null;
			string opEndpoint = arguments["openid.op_endpoint"];
			if (!string.IsNullOrEmpty(opEndpoint))
				Uri.TryCreate(opEndpoint, UriKind.Absolute, out endpoint);
			Uri known = this.LastDiscoveryResult != null ? this.LastDiscoveryResult.ServerUrl : this.ProviderUrl;
			if (endpoint == null)
				endpoint = known;
			else if (known != null && known != endpoint)
			{
				this.stateContainer.ErrorState = ErrorCondition.RequestRefused;
				return false;
			}
			if (endpoint == null)
			{
				this.stateContainer.ErrorState = ErrorCondition.NoServersFound;
				return false;
			}

			NameValueCollection check = new NameValueCollection();
			foreach (string key in arguments.AllKeys)
				if (key != null && key.StartsWith("openid.", StringComparison.Ordinal))
					check[key] = arguments[key];
			check["openid.mode"] = "check_authentication";

			NameValueCollection answer;
			try
			{
				answer = Utility.PostKeyValue(endpoint, check);
			}
			catch (WebException)
			{
				this.stateContainer.ErrorState = ErrorCondition.HttpError;
				return false;
			}

			if (!string.Equals(answer["is_valid"], "true", StringComparison.Ordinal))
			{
				this.stateContainer.ErrorState = ErrorCondition.RequestRefused;
				return false;
			}

			foreach (IExtension extension in this.stateContainer.ExtensionPlugIns)
				if (!extension.Validation())
				{
					this.stateContainer.ErrorState = ErrorCondition.RequestRefused;
					return false;
				}

			return true;
		}

		/// <summary>
		/// User object filled by every registered extension from the answer.
		/// </summary>
		public OpenIdUser RetrieveUser()
		{
			OpenIdUser user = new OpenIdUser(this.LastDiscoveryResult);
			user.Retrieve(this);
			return user;
		}
	}
}
