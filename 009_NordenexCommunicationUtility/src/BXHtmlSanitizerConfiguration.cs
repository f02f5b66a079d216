/*
 * Holds sanitizer settings: a bag of per-tag rules, a bag of default value validators, and an
 * XHTML-mode switch that starts as true. Both bags are created on first read, so their getters
 * never return null. DefaultParameterValidators can also be replaced.
 */
using Nordenex.Services.Text;
using Nordenex.Configuration;
using Nordenex.DataTypes;

namespace Nordenex.CommunicationUtility
{
	public class BXHtmlSanitizerConfiguration
	{
		#region Fields

		BXParamsBag<BXHtmlSanitizerTagInfo> tagsInfo;
		BXParamsBag<BXHtmlSanitizerValueValidator> defaultParameterValidators;
		#endregion

		#region Properties

		public BXParamsBag<BXHtmlSanitizerTagInfo> Tags 
		{ 
			get { return tagsInfo ?? (tagsInfo = new BXParamsBag<BXHtmlSanitizerTagInfo>()); } 
		}
		public BXParamsBag<BXHtmlSanitizerValueValidator> DefaultParameterValidators 
		{ 
			get { return defaultParameterValidators ?? (defaultParameterValidators = new BXParamsBag<BXHtmlSanitizerValueValidator>()); }
			set { defaultParameterValidators = value; } 
		}

		bool isXhtmlMode = true;
		public bool IsXhtmlMode
		{
			get { return isXhtmlMode; }
			set { isXhtmlMode = value; }
		}

		#endregion
	}

}
