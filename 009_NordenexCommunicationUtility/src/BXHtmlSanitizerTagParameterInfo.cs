/*
 * Describes one allowed tag attribute: the validator for its value, a default value, and flags.
 * Each member is a plain read/write property with no checks. The parameterless constructor leaves
 * all three at null or the enum's default.
 */
using System;

namespace Nordenex.CommunicationUtility
{
	public class BXHtmlSanitizerTagParameterInfo
	{
		BXHtmlSanitizerValueValidator validator;
		BXHtmlSanitizerTagParameterFlags flags;
		string defaultValue;

		#region Constructors

		public BXHtmlSanitizerTagParameterInfo() { }

		public BXHtmlSanitizerTagParameterInfo(BXHtmlSanitizerValueValidator validator, string defaultValue, BXHtmlSanitizerTagParameterFlags flags)
		{
			this.validator = validator;
			this.defaultValue = defaultValue;
			this.flags = flags;
		}
		#endregion

		public BXHtmlSanitizerTagParameterFlags Flags
		{
			get { return flags; }
			set { flags = value; }
		}

		public string DefaultValue
		{
			get { return defaultValue; }
			set { defaultValue = value; }
		}

		public BXHtmlSanitizerValueValidator Validator
		{
			get { return validator; }
			set { validator = value; }
		}
	}
}
