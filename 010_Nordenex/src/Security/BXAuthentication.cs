using System;
using System.Threading;
using System.Web;
using System.Web.Security;

namespace Nordenex.Security
{
	/// <summary>
	/// Signing users in and out with the forms authentication ticket.
	/// </summary>
	public static class BXAuthentication
	{
		/// <summary>
		/// Removes the forms ticket; the rest of the request runs as an anonymous visitor.
		/// </summary>
		public static void SignOut()
		{
			FormsAuthentication.SignOut();
			HttpContext context = HttpContext.Current;
			if (context != null)
			{
				context.User = new BXPrincipal(new BXIdentity(0, null, null));
				Thread.CurrentPrincipal = context.User;
			}
		}
	}
}
