/*
 * Adds shorthand Add overloads to a bag of parameter info keyed by name. Each overload builds a
 * BXHtmlSanitizerTagParameterInfo and passes it to the base Add. Omitted arguments become a null
 * validator, a null default value and BXHtmlSanitizerTagParameterFlags.None.
 */
using Nordenex.DataTypes;

namespace Nordenex.CommunicationUtility
{
	public class BXHtmlSanitizerTagParameters : BXParamsBag<BXHtmlSanitizerTagParameterInfo>
	{

		#region Add overloads

		public void Add(string name)
		{
			Add(name, (BXHtmlSanitizerValueValidator)null);
		}

		public void Add(string name, BXHtmlSanitizerValueValidator validator)
		{
			Add(name, new BXHtmlSanitizerTagParameterInfo(validator, null, BXHtmlSanitizerTagParameterFlags.None));
		}

		public void Add(string name, BXHtmlSanitizerValueValidator validator, string defaultValue)
		{
			Add(name, new BXHtmlSanitizerTagParameterInfo(validator, defaultValue, BXHtmlSanitizerTagParameterFlags.None));
		}

		public void Add(string name, BXHtmlSanitizerValueValidator validator, string defaultValue, BXHtmlSanitizerTagParameterFlags flags)
		{
			Add(name, new BXHtmlSanitizerTagParameterInfo(validator, defaultValue, flags));
		}
		#endregion

	}
}
