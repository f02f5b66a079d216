using System.Web.UI;
using Nordenex.DataTypes;

namespace Nordenex.Services.User
{
	/// <summary>
	/// Read-only display of one field of a module's part of a user profile; Init must run before
	/// Render or IsEmpty.
	/// </summary>
	public abstract class BXUserProfileFieldPublicView
	{
		protected BXUserProfilePublicFacade profile;

		public virtual void Init(BXUserProfilePublicFacade profile, BXParamsBag<object> settings)
		{
			this.profile = profile;
		}

		public abstract string Render(string uniqueID);

		/// <summary>
		/// Writes the string version by default; subclasses may render straight to the writer.
		/// </summary>
		public virtual void Render(string uniqueID, HtmlTextWriter writer)
		{
			writer.Write(Render(uniqueID));
		}

		public abstract bool IsEmpty { get; }
	}
}
