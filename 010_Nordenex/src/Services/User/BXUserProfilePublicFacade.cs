using Nordenex.DataLayer;
using Nordenex.Security;

namespace Nordenex.Services.User
{
	/// <summary>
	/// A module's part of a user profile, loaded and saved together with the user.
	/// </summary>
	public abstract class BXUserProfilePublicFacade
	{
		private BXUser user;

		/// <summary>
		/// The user whose profile this is; set before Init is called.
		/// </summary>
		public BXUser User
		{
			get { return this.user; }
			set { this.user = value; }
		}

		/// <summary>
		/// Loads the module's data of the user.
		/// </summary>
		public abstract void Init();

		/// <summary>
		/// Saves the module's data of the user, inside the transaction when one is given.
		/// </summary>
		public abstract void Save(BXSqlTransaction transaction);
	}
}
