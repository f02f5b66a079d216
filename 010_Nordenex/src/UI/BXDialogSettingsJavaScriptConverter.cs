/*
 * Serializes BXDialogSettings for JavaScriptSerializer as a JSON object holding its size limits
 * and resize flag. Any other object gives null, and deserialization is refused.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Web;
using System.Web.UI;

namespace Nordenex.UI
{
	public class BXDialogSettingsJavaScriptConverter : JavaScriptConverter
	{
		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			throw new NotSupportedException();
		}

		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			if (serializer == null)
				throw new ArgumentNullException("serializer");

			BXDialogSettings settings = obj as BXDialogSettings;
			if (settings == null)
				return null;

			IDictionary<string, object> result = new Dictionary<string, object>();
			result.Add(new KeyValuePair<string, object>("width", settings.Width));
			result.Add(new KeyValuePair<string, object>("height", settings.Height));
			// Client-side names differ from the property names: the minimums use snake_case keys,
			// and the Resizeable property is written as resizable.
			result.Add(new KeyValuePair<string, object>("min_width", settings.MinWidth));
			result.Add(new KeyValuePair<string, object>("min_height", settings.MinHeight));
			result.Add(new KeyValuePair<string, object>("resizable", settings.Resizeable));

			return result;
		}

		public override IEnumerable<Type> SupportedTypes
		{
			get { return new Type[] { typeof(BXDialogSettings) }; }
		}
	}
}
