/*
 * Converts rating component info objects to and from JSON for JavaScriptSerializer. Serializing
 * writes the type name, type description, description HTML and the names of any supported target
 * types. Deserializing reads back only the type name and looks the component up through the rating
 * manager, so the other keys are output only.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Nordenex.Services.Rating
{
	public class BXRatingComponentInfoJsonConv : JavaScriptConverter
	{
		#region JavaScriptConverter

		public override IEnumerable<Type> SupportedTypes
		{
			get { return new Type[] { typeof(BXRatingComponentInfo) }; }
		}

		public override IDictionary<String, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			BXRatingComponentInfo component = obj as BXRatingComponentInfo;
			if (component == null)
				return new Dictionary<String, object>();

			Dictionary<string, object> dto = new Dictionary<String, object>();
			dto.Add("typeName", component.TypeInfo.Name);
			dto.Add("typeDescr", component.TypeInfo.Description);
			dto.Add("descrHtml", component.DescriptionHtml);
			BXTypeInfo[] targetableTypes = component.SupportedTypeInfos;
			// An empty array leaves the supportedTypes key out altogether rather than writing an
			// empty list.
			if (targetableTypes.Length > 0)
			{
				String[] plainTypesNames = new String[targetableTypes.Length];
				for (int i = 0; i < targetableTypes.Length; i++)
					plainTypesNames[i] = targetableTypes[i].Name;
				dto.Add("supportedTypes", plainTypesNames);
			}
			return dto;
		} //Serialize

		public override object Deserialize(IDictionary<String, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			object objTypeName;
			string typeName;
			// Returns null for any other target type, for a missing typeName, or for a value that
			// is not a string or is empty.
			if ((object)type != (object)typeof(BXRatingComponentInfo) ||
				!dictionary.TryGetValue("typeName", out objTypeName) ||
				String.IsNullOrEmpty((typeName = objTypeName as String)))
				return null;
			return BXRatingManager.GetRatingComponentInfo(typeName);
		} //Deserialize

		#endregion

	}
}
