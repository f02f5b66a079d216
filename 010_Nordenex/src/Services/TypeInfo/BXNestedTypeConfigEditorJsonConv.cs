using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Nordenex.Services.TypeInfo
{
	/// <summary>
	/// A JS JSON converter base class for nestable type provider config editors.
	/// </summary>
	public abstract class BXNestedTypeConfigEditorJsonConv : JavaScriptConverter
	{
		/// <summary>
		/// Override to implement
		/// </summary>
		protected abstract BXNestedTypeConfigEditor CreateNestedTypeConfigEditor(string typeName);

		/// <summary>
		/// Returns the collection of supported types.
		/// </summary>
		public override IEnumerable<Type> SupportedTypes
		{
			get
			{
				// Only the base editor type is listed; Deserialize also accepts subclasses of it.
				return new Type[]
				{
					typeof(Nordenex.Services.TypeInfo.BXNestedTypeConfigEditor),
				};
			}
		}

		/// <summary>
		/// Serailizes the value instance.
		/// </summary>
		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			Nordenex.Services.TypeInfo.BXNestedTypeConfigEditor editor = obj as Nordenex.Services.TypeInfo.BXNestedTypeConfigEditor;
			if (editor == null)
				return null;

			Dictionary<string, object> result = new Dictionary<string, object>();
			// Serialize needs editor.Info to get the type name, and without a type name the client
			// object could never be deserialized again.
			if (editor.Info == null)
				throw new ArgumentException("Could not find BXNestedTypeInfo", "obj");

			result.Add("typeName", editor.Info.TypeInfo.Name);
			result.Add("config", editor.Config.Serialize(serializer));
			result.Add("isSelected", editor.IsSelected);
			// The client receives the script that constructs the editor, so it can rebuild the
			// editor from this dictionary.
			result.Add("constructor", editor.GetClientSideConstructionScript());


			return result;
		}

		/// <summary>
		/// Deserializes the given dictionary to either new or existing instance of nestable type provider editor.
		/// </summary>
		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			Type baseType = typeof(Nordenex.Services.TypeInfo.BXNestedTypeConfigEditor);
			// Types outside the editor hierarchy give null and are not deserialized.
			if (type != baseType && !type.IsSubclassOf(baseType))
				return null;

			object value;
			string typeName = string.Empty;
			// A missing, non-string or empty typeName gives null, because the subclass needs a
			// name to create the editor.
			if (!dictionary.TryGetValue("typeName", out value) ||
				string.IsNullOrEmpty(typeName = value as string))
				return null;


			// The subclass decides which concrete editor a type name maps to and may return null
			// for an unknown name.
			Nordenex.Services.TypeInfo.BXNestedTypeConfigEditor editor = this.CreateNestedTypeConfigEditor(typeName);
			if (editor != null)
			{
				// Convert.ToBoolean accepts booleans and strings such as "true"; a value that
				// cannot be converted throws.
				if (dictionary.TryGetValue("isSelected", out value))
					editor.IsSelected = Convert.ToBoolean(value);

				if (dictionary.TryGetValue("config", out value))
				{
					IDictionary<string, object> config = value as IDictionary<string, object>;
					// A config that is not a dictionary is skipped, and the editor keeps its
					// default configuration.
					if (config != null)
						editor.Config.Deserialize(config, serializer);
				}
			}

			return editor;
		}
	}
}
