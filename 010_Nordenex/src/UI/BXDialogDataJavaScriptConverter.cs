/*
 * Turns a BXDialogData into the dictionary that JavaScriptSerializer writes as a JSON object, with
 * one property for each section the dialog actually has. Each present section is wrapped in a
 * BXDialogSection and stored under a fixed property name; absent sections are left out. Only
 * serialization is supported.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Nordenex.UI
{
	public class BXDialogDataJavaScriptConverter : JavaScriptConverter
	{
		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			throw new NotSupportedException();
		}

		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			if (serializer == null)
				throw new ArgumentNullException("serializer");

			BXDialogData data = obj as BXDialogData;
			if (data == null)
				return null;

			IDictionary<string, object> result = new Dictionary<string, object>();

			// Sections are added in this fixed order. An object that is not a BXDialogData has
			// already returned null above rather than raising an error.
			this.TrySerializeSection(data, BXDialogSectionType.Frames, result);
			this.TrySerializeSection(data, BXDialogSectionType.Title, result);
			this.TrySerializeSection(data, BXDialogSectionType.Icon, result);
			this.TrySerializeSection(data, BXDialogSectionType.IconFile, result);
			this.TrySerializeSection(data, BXDialogSectionType.Description, result);
			this.TrySerializeSection(data, BXDialogSectionType.Content, result);
			this.TrySerializeSection(data, BXDialogSectionType.ButtonPanel, result);

			return result;
		}

		protected bool TrySerializeSection(BXDialogData data, BXDialogSectionType type, IDictionary<string, object> destination)
		{
			if (data == null)
				throw new ArgumentNullException("data");
			if (destination == null)
				throw new ArgumentNullException("destination");

			BXDialogSectionData sectionData = data.GetSection(type);
			// A missing section returns false and adds nothing, so the JSON leaves out that
			// property.
			if (sectionData == null)
				return false;

			string propertyName = null;
			switch (type)
			{
				// Frames maps to the singular key frame.
				case BXDialogSectionType.Frames:
					propertyName = "frame";
					break;
				case BXDialogSectionType.Title:
					propertyName = "title";
					break;
				case BXDialogSectionType.Icon:
					propertyName = "icon";
					break;
				case BXDialogSectionType.IconFile:
					propertyName = "iconFile";
					break;
				case BXDialogSectionType.Description:
					propertyName = "description";
					break;
				case BXDialogSectionType.Content:
					propertyName = "content";
					break;
				case BXDialogSectionType.ButtonPanel:
					propertyName = "buttonPanel";
					break;
				// Any section type without a key here is refused with NotSupportedException.
				default:
					throw new NotSupportedException();
			}

			// Adding through the dictionary's collection interface throws if the key already
			// exists, so calling this twice for one section type on the same destination fails.
			destination.Add(new KeyValuePair<string, object>(propertyName, new BXDialogSection(sectionData)));
			return true;
		}

		public override IEnumerable<Type> SupportedTypes
		{
			get { return new Type[] { typeof(BXDialogData) }; }
		}
	}
}
