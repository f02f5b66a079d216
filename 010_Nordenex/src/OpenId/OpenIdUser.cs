using System.Collections.Specialized;
using Nordenex.OpenId.PlugIns.Discovery;

namespace Nordenex.OpenId
{
	/// <summary>
	/// Holds what is known about one OpenID user for a login: the discovery result, identity and
	/// response values.
	/// </summary>
	[System.Serializable]
	public class OpenIdUser
	{
		private DiscoveryResult _LastDiscoveryResult;
		private string _Identity;
		private string _BaseIdentity;
	    private NameValueCollection _ExtensionData = new NameValueCollection();

		public DiscoveryResult LastDiscoveryResult
		{
			get { return _LastDiscoveryResult; }
		}

		/// <summary>
		/// Represents the full user specified Identity Url (can include fragment)
		/// </summary>
		public string Identity
		{
			get { return _Identity; }
			set { _Identity = value; }
		}

		/// <summary>
		/// BaseIdentity represents the base/primary identity of an OpenIdUser. BaseIdentity is the same as the 'Identity' property except it does not have any Fragment Data
		/// </summary>
		public string BaseIdentity
		{
			get { return _BaseIdentity; }
			set { _BaseIdentity = value; }
		}

	    /// <summary>
	    /// Get a collection of all the values returned in the OpenId authentication response, primarilly used to obtain user
	    /// extension data.
	    /// </summary>
        public NameValueCollection ExtensionData
	    {
            get { return _ExtensionData; }
	    }

		/// <summary>
		/// Returns null when the key is absent from the response values.
		/// </summary>
		public string GetValue(string key)
		{
            if (ExtensionData[key] != null) 
                return ExtensionData[key];

			return null;
		}

		public string GetValue(object key)
		{

			if (ExtensionData[key.ToString()] != null)
				return ExtensionData[key.ToString()];
	
			return null;
		}

		

		public OpenIdUser(DiscoveryResult discResult)
		{
			this._LastDiscoveryResult = discResult;
		}	

		/// <summary>
		/// Each registered extension plug-in copies its data from the client into this user, in
		/// registration order.
		/// </summary>
		public void Retrieve(ClientCore client)
		{
			foreach (IExtension ext in client.StateContainer.ExtensionPlugIns)
			{
				ext.PopulateUserObject(this);
			}
		}
		
	}
}
