namespace Nordenex.UI
{
	using System;
	using System.Collections.Generic;
	using System.Text;
	using System.Web.UI.WebControls;

	using Nordenex.Components;
	using Nordenex.Services.Js;

	/// <summary>
	/// Shared routines of the component parameter views: value lists of a parameter definition,
	/// string array comparison and their JavaScript form.
	/// </summary>
	internal static class BXComponentParameterViewHelper
	{
		private static List<BXParamValue> GetParameterValues(BXComponent component, string parameterKey)
		{
			if (component == null)
				throw new ArgumentNullException("component");

			BXParam parameter;
			if (!component.ParamsDefinition.TryGetValue(parameterKey, out parameter) || parameter == null)
				return null;
			return parameter.Values;
		}

		/// <summary>
		/// The values declared by the parameter definition, title as text; an unknown parameter
		/// gives an empty array.
		/// </summary>
		public static ListItem[] ParameterValuesToListItemArray(BXComponent component, string parameterKey)
		{
			List<BXParamValue> values = GetParameterValues(component, parameterKey);
			if (values == null)
				return new ListItem[0];

			ListItem[] result = new ListItem[values.Count];
			for (int i = 0; i < values.Count; i++)
				result[i] = new ListItem(values[i].Title, values[i].Value);
			return result;
		}

		/// <summary>
		/// Appends the declared values as a JavaScript array of { text, value } objects.
		/// </summary>
		public static void ParameterValuesToJsonArray(BXComponent component, string parameterKey, StringBuilder target)
		{
			if (target == null)
				throw new ArgumentNullException("target");

			List<BXParamValue> values = GetParameterValues(component, parameterKey);
			target.Append('[');
			if (values != null)
				for (int i = 0; i < values.Count; i++)
				{
					if (i != 0)
						target.Append(',');
					target.AppendFormat("{{ text:\"{0}\", value:\"{1}\" }}", BXJSUtility.Encode(values[i].Title), BXJSUtility.Encode(values[i].Value));
				}
			target.Append(']');
		}

		/// <summary>
		/// Appends the strings as a JavaScript array; null gives an empty array.
		/// </summary>
		public static void ArrayToJson(string[] values, StringBuilder target)
		{
			if (target == null)
				throw new ArgumentNullException("target");

			target.Append('[');
			if (values != null)
				for (int i = 0; i < values.Length; i++)
				{
					if (i != 0)
						target.Append(',');
					target.Append('"').Append(BXJSUtility.Encode(values[i])).Append('"');
				}
			target.Append(']');
		}

		/// <summary>
		/// Drops null and empty entries; null gives an empty array.
		/// </summary>
		public static string[] RemoveNullOrEmpty(string[] values)
		{
			if (values == null)
				return new string[0];

			List<string> result = new List<string>(values.Length);
			foreach (string value in values)
				if (!string.IsNullOrEmpty(value))
					result.Add(value);
			return result.ToArray();
		}

		public static int FindIndexInArray(string value, string[] values)
		{
			if (values == null)
				return -1;
			for (int i = 0; i < values.Length; i++)
				if (string.Equals(values[i], value, StringComparison.InvariantCulture))
					return i;
			return -1;
		}

		public static string[] ConvertToStringArray(ListItem[] items)
		{
			if (items == null)
				return new string[0];

			string[] result = new string[items.Length];
			for (int i = 0; i < items.Length; i++)
				result[i] = items[i] != null ? items[i].Value : null;
			return result;
		}

		/// <summary>
		/// Entries of current that are not in original.
		/// </summary>
		public static string[] ArrayDiffAdded(string[] original, string[] current)
		{
			List<string> added = new List<string>();
			if (current != null)
				foreach (string value in current)
					if (FindIndexInArray(value, original) < 0)
						added.Add(value);
			return added.ToArray();
		}

		/// <summary>
		/// Splits the difference of two arrays into the entries only in original (removed) and
		/// only in current (added); null counts as empty.
		/// </summary>
		public static void ArrayDiff(string[] original, string[] current, out string[] removed, out string[] added)
		{
			removed = ArrayDiffAdded(current, original);
			added = ArrayDiffAdded(original, current);
		}
	}
}
