using System;
using System.Security.Principal;
using System.Web;

namespace Nordenex.Security
{
	/// <summary>
	/// Identity of a CMS user: the user's id, login name and the membership provider that
	/// holds the account. An id of zero or less stands for an anonymous visitor.
	/// </summary>
	[Serializable]
	public class BXIdentity : IIdentity
	{
		private int id;
		private string name;
		private string providerName;
		[NonSerialized]
		private BXUser user;
		[NonSerialized]
		private bool userLoaded;

		public BXIdentity(int id, string name, string providerName)
		{
			this.id = id;
			this.name = name ?? string.Empty;
			this.providerName = providerName ?? string.Empty;
		}

		/// <summary>
		/// The identity of the current request, or null when there is no request or its user
		/// has another kind of identity.
		/// </summary>
		public static BXIdentity Current
		{
			get
			{
				HttpContext context = HttpContext.Current;
				if (context == null || context.User == null)
					return null;
				return context.User.Identity as BXIdentity;
			}
		}

		public int Id
		{
			get { return id; }
		}

		public string Name
		{
			get { return name; }
		}

		public string ProviderName
		{
			get { return providerName; }
		}

		public string AuthenticationType
		{
			get { return "Nordenex"; }
		}

		public bool IsAuthenticated
		{
			get { return id > 0; }
		}

		/// <summary>
		/// The user entity, loaded on first read; null for an anonymous visitor or a removed user.
		/// </summary>
		public BXUser User
		{
			get
			{
				if (!userLoaded)
				{
					user = id > 0 ? BXUser.GetById(id) : null;
					userLoaded = true;
				}
				return user;
			}
		}
	}
}
