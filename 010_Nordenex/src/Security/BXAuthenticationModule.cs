using System;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Web.Security;

namespace Nordenex.Security
{
	/// <summary>
	/// Runs after forms authentication and replaces the request's user with a BXPrincipal: the
	/// user named in the forms ticket (the ticket's user data holds the provider name, the site's
	/// provider when empty) when he exists, is approved and not locked out, otherwise an anonymous
	/// visitor. It does so while the request is authenticated, so the modules that read the
	/// BXPrincipal after authentication (the security filter is registered first) find it.
	/// </summary>
	public class BXAuthenticationModule : IHttpModule
	{
		public void Init(HttpApplication context)
		{
			context.AuthenticateRequest += HandlePostAuthenticateRequest;
		}

		public void Dispose()
		{
		}

		private static void HandlePostAuthenticateRequest(object source, EventArgs e)
		{
			HttpContext context = ((HttpApplication)source).Context;
			context.User = CreatePrincipal(context.User);
			Thread.CurrentPrincipal = context.User;
		}

		/// <summary>
		/// The principal for the user that forms authentication found.
		/// </summary>
		internal static BXPrincipal CreatePrincipal(IPrincipal principal)
		{
			BXIdentity identity = null;
			if (principal != null && principal.Identity != null && principal.Identity.IsAuthenticated)
			{
				FormsIdentity forms = principal.Identity as FormsIdentity;
				string providerName = forms != null && forms.Ticket != null ? forms.Ticket.UserData : null;
				BXUser user = BXUserManager.GetByName(principal.Identity.Name, providerName, true);
				if (user != null && user.IsApproved && !user.IsLockedOut)
					identity = new BXIdentity(user.UserId, user.UserName, user.ProviderName);
			}
			return new BXPrincipal(identity ?? new BXIdentity(0, null, null), principal);
		}
	}
}
