using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration.Provider;

namespace Nordenex.Security
{
	/// <summary>
	/// Checks of provider settings and of the name lists passed to the security managers.
	/// </summary>
	internal static class BXParamUtility
	{
		/// <summary>
		/// Reads a boolean setting; a missing one gives the default, a value other than true or false
		/// throws.
		/// </summary>
		internal static bool GetBooleanValue(NameValueCollection config, string valueName, bool defaultValue)
		{
			string value = config[valueName];
			if (value == null)
				return defaultValue;

			bool result;
			if (bool.TryParse(value, out result))
				return result;
			throw new ProviderException(string.Format("The value of '{0}' must be a boolean (true or false).", valueName));
		}

		/// <summary>
		/// Reads an integer setting; a missing one gives the default. The value must be positive (or
		/// zero when zeroAllowed) and, when maxValueAllowed is above zero, not above it.
		/// </summary>
		internal static int GetIntValue(NameValueCollection config, string valueName, int defaultValue, bool zeroAllowed, int maxValueAllowed)
		{
			string value = config[valueName];
			if (value == null)
				return defaultValue;

			int result;
			if (!int.TryParse(value, out result))
			{
				if (zeroAllowed)
					throw new ProviderException(string.Format("The value of '{0}' must be a non-negative integer.", valueName));
				throw new ProviderException(string.Format("The value of '{0}' must be a positive integer.", valueName));
			}
			if (zeroAllowed && result < 0)
				throw new ProviderException(string.Format("The value of '{0}' must be a non-negative integer.", valueName));
			if (!zeroAllowed && result <= 0)
				throw new ProviderException(string.Format("The value of '{0}' must be a positive integer.", valueName));
			if (maxValueAllowed > 0 && result > maxValueAllowed)
				throw new ProviderException(string.Format("The value of '{0}' can not be greater than {1}.", valueName, maxValueAllowed));
			return result;
		}

		/// <summary>
		/// Trims every name of the list and checks it: no nulls, no empty names, no commas when asked,
		/// no name longer than maxSize (when above zero), and no name twice.
		/// </summary>
		internal static void CheckArrayParameter(ref string[] param, bool checkForNull, bool checkIfEmpty, bool checkForCommas, int maxSize, string paramName)
		{
			if (param == null)
				throw new ArgumentNullException(paramName);
			if (param.Length < 1)
				throw new ArgumentException(string.Format("The array '{0}' must not be empty.", paramName), paramName);

			HashSet<string> values = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			for (int i = 0; i < param.Length; i++)
			{
				if (param[i] == null)
				{
					if (checkForNull)
						throw new ArgumentNullException(string.Format("{0}[{1}]", paramName, i));
					continue;
				}
				param[i] = param[i].Trim();
				if (checkIfEmpty && param[i].Length < 1)
					throw new ArgumentException(string.Format("The element {1} of '{0}' must not be empty.", paramName, i), paramName);
				if (maxSize > 0 && param[i].Length > maxSize)
					throw new ArgumentException(string.Format("The element {1} of '{0}' is longer than {2} characters.", paramName, i, maxSize), paramName);
				if (checkForCommas && param[i].Contains(","))
					throw new ArgumentException(string.Format("The element {1} of '{0}' must not contain commas.", paramName, i), paramName);
				if (!values.Add(param[i]))
					throw new ArgumentException(string.Format("The element {1} of '{0}' is given twice.", paramName, i), paramName);
			}
		}
	}
}
