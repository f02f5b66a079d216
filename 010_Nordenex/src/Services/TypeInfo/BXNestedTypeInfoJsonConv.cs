using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Nordenex.Services.TypeInfo
{
	/// <summary>
	/// A JS JSON converter base class for nestable type infos.
	/// </summary>
	public abstract class BXNestedTypeInfoJsonConv : JavaScriptConverter
	{
		/// <summary>
		/// Override to find the registered type info by its type name.
		/// </summary>
		protected abstract BXNestedTypeInfo CreateTypeInfo(string typeName);

		/// <summary>
		/// Returns the collection of supported types.
		/// </summary>
		public override IEnumerable<Type> SupportedTypes
		{
			get { return new Type[] { typeof(BXNestedTypeInfo) }; }
		}

		/// <summary>
		/// Serializes the type info; an object of another type gives an empty dictionary.
		/// </summary>
		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			BXNestedTypeInfo info = obj as BXNestedTypeInfo;
			if (info == null)
				return new Dictionary<string, object>();

			Dictionary<string, object> result = new Dictionary<string, object>();
			result.Add("typeName", info.TypeInfo.Name);
			result.Add("typeDescr", info.TypeInfo.Description);
			result.Add("descrHtml", info.DescriptionHtml);
			BXTypeInfo[] relatedTypes = info.RelatedTypeInfos;
			if (relatedTypes.Length > 0)
			{
				string[] names = new string[relatedTypes.Length];
				for (int i = 0; i < relatedTypes.Length; i++)
					names[i] = relatedTypes[i].Name;
				result.Add("relatedTypes", names);
			}
			return result;
		}

		/// <summary>
		/// Only typeName is read; the info is looked up by name. A wrong type or missing name gives null.
		/// </summary>
		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			object value;
			string typeName;
			if (type != typeof(BXNestedTypeInfo) ||
				!dictionary.TryGetValue("typeName", out value) ||
				string.IsNullOrEmpty(typeName = value as string))
				return null;
			return this.CreateTypeInfo(typeName);
		}
	}
}
