using System.Web.Script.Serialization;

namespace Nordenex.Services.TypeInfo
{
	/// <summary>
	/// Represents an abstract editor of a nestable type configuration.
	/// </summary>
	public abstract class BXNestedTypeConfigEditor
	{
		private bool isSelected;

		/// <summary>
		/// Gets information about the type whose configuration is edited.
		/// </summary>
		public abstract BXNestedTypeInfo Info { get; }

		/// <summary>
		/// Gets or sets the edited type configuration.
		/// </summary>
		public abstract BXNestedTypeConfig Config { get; set; }

		/// <summary>
		/// Gets or sets value that indicates whether this type is used in building the configuration.
		/// </summary>
		public bool IsSelected
		{
			get
			{
				return this.isSelected;
			}
			set
			{
				this.isSelected = value;
			}
		}

		/// <summary>
		/// Generates JavaScript constructor expression which creates the appropriate client-side object
		/// for this configuration editor.
		/// </summary>
		public abstract string GetClientSideConstructionScript();

		/// <summary>
		/// Gets the array of paths to JavaScript files which are required to create
		/// an appropriate client-side object on the client.
		/// </summary>
		public abstract string[] GetClientSideFilePaths();

		/// <summary>
		/// Creates the converter of the type information.
		/// </summary>
		protected abstract JavaScriptConverter CreateInfoJsonConverter();

		/// <summary>
		/// Creates the converter of the editor.
		/// </summary>
		protected abstract JavaScriptConverter CreateJsonConverter();
	}
}
