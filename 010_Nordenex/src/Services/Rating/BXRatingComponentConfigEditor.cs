namespace Nordenex.Services.Rating
{
	using System;
	using System.Collections.Generic;
	using Nordenex;
	using Nordenex.Services;
	using System.Web.Script.Serialization;

	/// <summary>
	/// Represents a rating component config editor.
	/// </summary>
	public abstract class BXRatingComponentConfigEditor
	{
		private bool isSelected;

		/// <summary>
		/// Gets rating component information.
		/// </summary>
		public abstract BXRatingComponentInfo Info { get; }
		/// <summary>
		/// Gets rating component configuration.
		/// </summary>
		public abstract BXRatingComponentConfig Config { get; set; }
		/// <summary>
		/// Gets or sets value that indicates wether this component is used in building the configuration.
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
		/// for this component configuration editor.
		/// </summary>		
		public abstract string GetClientSideConstructionScript();

		/// <summary>
		/// Gets the array of paths to JavaScript files which are required to create 
		/// an appropriate client-side object on the client.
		/// </summary>		
		public abstract string[] GetClientSideFilePaths();

		public JavaScriptConverter[] CreateJsonConverters()
		{
			// With no config, or a config that supplies no converters, only the editor converter
			// is returned and the info converter is left out.
			JavaScriptConverter[] convs = Config != null ? Config.CreateJsonConverters() : null;
			if (convs == null || convs.Length == 0)
				return new JavaScriptConverter[]{ new BXRatingComponentConfigEditorJsonConv() };
			// Two slots are added after the config's own converters, which keep their order; three
			// config converters become five, with info and editor in the last two places.
			Array.Resize<JavaScriptConverter>(ref convs, convs.Length + 2);
			convs[convs.Length - 2] = new BXRatingComponentInfoJsonConv();
			convs[convs.Length - 1] = new BXRatingComponentConfigEditorJsonConv();
			return convs;
		}
	}

	/// <summary>
	/// Represents a serializer for rating configuration editors.
	/// </summary>
	public class BXRatingComponentConfigEditorJsonConv : JavaScriptConverter
	{
		/// <summary>
		/// Gets a list of supported types.
		/// </summary>
		public override IEnumerable<Type> SupportedTypes
		{
			get
			{
				return new Type[]{
					typeof(BXRatingComponentConfigEditor),
				};
			}
		}

		/// <summary>
		/// Converts an object into a dictionary.
		/// </summary>
		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			BXRatingComponentConfigEditor editor = obj as BXRatingComponentConfigEditor;
			if (editor == null)
				return null;
			Dictionary<string, object> result = new Dictionary<string,object>();
			// Info is checked before any field is read, because the type name comes from it;
			// Config is not checked, so a null Config fails on the next line.
			if (editor.Info == null)
				throw new ArgumentException("Could not find BXRatingComponentInfo", "obj");
			result.Add("typeName", editor.Info.TypeInfo.Name);
			result.Add("config", editor.Config.Serialize(serializer));
			result.Add("isSelected", editor.IsSelected);
			// The constructor value is a script expression, which the serializer writes as a plain
			// JSON string.
			result.Add("constructor", editor.GetClientSideConstructionScript());
			return result;
		}

		/// <summary>
		/// Converts dictionary to an object.
		/// </summary>
		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			// Only the exact base type is accepted; a request for a subclass type returns null.
			if (type != typeof(BXRatingComponentConfigEditor))
				return null;
			object obj;
			string typeName = String.Empty;
			// A missing, non-string or empty typeName yields null instead of an exception.
			if (!dictionary.TryGetValue("typeName", out obj) || String.IsNullOrEmpty(typeName = obj as string))
				return null;
			// The type name picks the concrete editor, so the JSON cannot choose a type that the
			// manager does not create.
			BXRatingComponentConfigEditor editor = BXRatingManager.CreateRatingComponentConfigEditor(typeName);
			if (editor != null)
			{
				// isSelected is optional, and when it is absent the new editor keeps the
				// IsSelected value it was created with.
				if (dictionary.TryGetValue("isSelected", out obj))
					editor.IsSelected = Convert.ToBoolean(obj);
				// Config is filled in place on the editor the manager returns and is skipped when
				// the value is not an object.
				if (dictionary.TryGetValue("config", out obj) && obj is IDictionary<string, object>)
					editor.Config.Deserialize(obj as IDictionary<string, object>, serializer);
			}
			return editor;
		}
	}
}
