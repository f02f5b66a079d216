using System.Collections.Generic;
using System.IO;
using System.Web.UI;
using Nordenex.DataTypes;

namespace Nordenex.Services.User
{
	/// <summary>
	/// Public editor of one field of a module's part of a user profile.
	/// </summary>
	public abstract class BXUserProfileFieldPublicEditor
	{
		/// <summary>
		/// Loads the field value of the profile into the editor.
		/// </summary>
		public abstract void Load(BXUserProfilePublicFacade profile, BXParamsBag<object> settings);

		/// <summary>
		/// Renders the edit control; by default through the writer overload.
		/// </summary>
		public virtual string Render(string formFieldName, string uniqueID)
		{
			using (StringWriter writer = new StringWriter())
			{
				using (HtmlTextWriter htmlWriter = new HtmlTextWriter(writer))
				{
					this.Render(formFieldName, uniqueID, htmlWriter);
					return writer.ToString();
				}
			}
		}

		/// <summary>
		/// Renders the edit control into the writer.
		/// </summary>
		public abstract void Render(string formFieldName, string uniqueID, HtmlTextWriter writer);

		/// <summary>
		/// Validates the editor input; error messages go to errors.
		/// </summary>
		public abstract bool Validate(string formFieldName, ICollection<string> errors);

		/// <summary>
		/// Saves the editor input into the profile.
		/// </summary>
		public abstract void Save(string formFieldName, BXUserProfilePublicFacade profile);
	}
}
