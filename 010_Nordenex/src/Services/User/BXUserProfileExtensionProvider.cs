using Nordenex.DataTypes;

namespace Nordenex.Services.User
{
	/// <summary>
	/// Adds a module's fields to user profiles. Modules hand their provider out in reply to the
	/// "Nordenex.Main.User.GetProfileExtensionProviders" command.
	/// </summary>
	public abstract class BXUserProfileExtensionProvider
	{
		/// <summary>
		/// Key that tells the provider apart from the others.
		/// </summary>
		public abstract string UniqueKey { get; }

		public abstract string ShortTitle { get; }

		public abstract string LongTitle { get; }

		/// <summary>
		/// The fields the provider adds to the profile.
		/// </summary>
		public abstract BXUserProfileFieldInfo[] GetAvailableFields();

		public abstract BXUserProfileAdminFacade CreateAdminFacade();

		public abstract BXUserProfilePublicFacade CreatePublicFacade();

		/// <summary>
		/// The public editor of the named field.
		/// </summary>
		public abstract BXUserProfileFieldPublicEditor CreateDefaultPublicEditor(string name);

		/// <summary>
		/// The public view of the named field.
		/// </summary>
		public abstract BXUserProfileFieldPublicView ProvideDefaultPublicView(string name);

		/// <summary>
		/// Adds the settings of the named field's public editor; none by default.
		/// </summary>
		public virtual void FillPublicEditorSettings(string name, BXParamsBag<object> settings)
		{
		}
	}
}
