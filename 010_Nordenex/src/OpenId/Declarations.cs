/*
 * Settings, result codes and plug-in contracts for OpenID: authentication mode, error conditions,
 * protocol version and the mode a response reports, plus interfaces that discovery and extension
 * plug-ins implement, each exposing its StateContainer parent.
 */
using System;
using System.Collections.Specialized;
using Nordenex.OpenId.PlugIns.Discovery;

namespace Nordenex.OpenId
{
	public enum AuthenticationMode
	{
		Stateful = 0,
		Stateless = 1
	}

	/// <summary>
	/// NoErrors is zero, so a default-initialised condition means no error.
	/// </summary>
	public enum ErrorCondition
	{
		NoErrors = 0,
		NoServersFound = 1,
		HttpError = 2,
		SessionTimeout = 3,
		RequestRefused = 4,
		NoIdSpecified = 5,
		RequestCanceled = 6
	}

	/// <summary>
	/// Invalid is zero, so a default-initialised version reads as Invalid.
	/// </summary>
	public enum ProtocolVersion
	{
		Invalid = 0,
		V1Dot1 = 1,
		V2Dot0 = 2
	}

	public enum RequestedMode
	{
		None = 0,
		IdResolution = 1,
		CanceledByUser = 2,
		SetupNeeded = 3,
		Error = 4
	}

	public interface IDiscovery
	{
		string Name { get; }
		StateContainer Parent { get; }
		DiscoveryResult[] Discover(string content);
		NormalizationEntry ProcessId(string openid);
		ProtocolVersion Version { get; }
	}

	public interface IExtension
	{
		string Name { get; }
		StateContainer Parent { get; }
		Uri NamespaceUri { get; }
		NameValueCollection BuildAuthorizationData(DiscoveryResult discResult);
		bool Validation();
		void PopulateUserObject(OpenIdUser userObject);
	}

	public interface ISessionPersistence
	{
		int Nonce { get; set; }
	}
}
