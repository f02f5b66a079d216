using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Nordenex.OpenId
{
	/// <summary>
	/// State of one OpenID exchange: the request arguments, the registered discovery and extension
	/// plug-ins, the return and realm URLs, and the last error.
	/// </summary>
	[Serializable]
	public class StateContainer
	{
		private NameValueCollection requestArguments = new NameValueCollection();
		private List<IDiscovery> discoveryPlugIns = new List<IDiscovery>();
		private List<IExtension> extensionPlugIns = new List<IExtension>();
		private ErrorCondition errorState = ErrorCondition.NoErrors;
		private Uri returnToUrl;
		private Uri trustRoot;

		/// <summary>
		/// Arguments of the current request (query, form), read for the OP response.
		/// </summary>
		public NameValueCollection RequestArguments
		{
			get { return requestArguments; }
		}

		/// <summary>
		/// Discovery plug-ins in registration order; each registers itself when created.
		/// </summary>
		public List<IDiscovery> DiscoveryPlugIns
		{
			get { return discoveryPlugIns; }
		}

		/// <summary>
		/// Extension plug-ins in registration order; each registers itself when created.
		/// </summary>
		public List<IExtension> ExtensionPlugIns
		{
			get { return extensionPlugIns; }
		}

		public ErrorCondition ErrorState
		{
			get { return errorState; }
			set { errorState = value; }
		}

		/// <summary>
		/// URL the OP sends the user back to.
		/// </summary>
		public Uri ReturnToUrl
		{
			get { return returnToUrl; }
			set { returnToUrl = value; }
		}

		/// <summary>
		/// Realm (trust root) the user is asked to trust.
		/// </summary>
		public Uri TrustRoot
		{
			get { return trustRoot; }
			set { trustRoot = value; }
		}

		/// <summary>
		/// Registers a discovery plug-in once.
		/// </summary>
		public void RegisterPlugIn(IDiscovery plugIn)
		{
			if (plugIn != null && !discoveryPlugIns.Contains(plugIn))
				discoveryPlugIns.Add(plugIn);
		}

		/// <summary>
		/// Registers an extension plug-in once.
		/// </summary>
		public void RegisterPlugIn(IExtension plugIn)
		{
			if (plugIn != null && !extensionPlugIns.Contains(plugIn))
				extensionPlugIns.Add(plugIn);
		}
	}
}
