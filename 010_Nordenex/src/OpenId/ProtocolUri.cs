/*
 * Fixed OpenID URIs: the 2.0 namespace sent as openid.ns, the identifier_select value, the XRDS
 * service types that Xrds compares by AbsoluteUri, and the AX namespace matched against
 * openid.ns.* arguments.
 */
using System;

namespace Nordenex.OpenId
{
	/// <summary>
	/// Namespace and type URIs of the OpenID protocols and extensions.
	/// </summary>
	public static class ProtocolUri
	{
		public static readonly Uri OpenId2Dot0 = new Uri("http://specs.openid.net/auth/2.0");
		public static readonly Uri IdentifierSelect = new Uri("http://specs.openid.net/auth/2.0/identifier_select");
		public static readonly Uri Server2Dot0 = new Uri("http://specs.openid.net/auth/2.0/server");
		public static readonly Uri SignOn2Dot0 = new Uri("http://specs.openid.net/auth/2.0/signon");
		public static readonly Uri SignOn1Dot1 = new Uri("http://openid.net/signon/1.1");
		public static readonly Uri SignOn1Dot0 = new Uri("http://openid.net/signon/1.0");
		public static readonly Uri AttributeExchange1Dot0 = new Uri("http://openid.net/srv/ax/1.0");
	}
}
