/*
 * Declares a parameter whose type is multiline text; both constructors pass the title, value and
 * category to the base, and the second also forwards a client-side action.
 */
using System;

using Nordenex.Components.Editor;

namespace Nordenex.Components
{
	public class BXParamMultilineText : BXParam
	{
		public BXParamMultilineText(String title, String value, BXCategory category)
			:base(title, BXParamType.MultilineText, value, category, null)
		{
		}

		public BXParamMultilineText(String title, String value, BXCategory category, ParamClientSideAction clientSideAction)
			: base(title, BXParamType.MultilineText, value, category, null, clientSideAction)
		{
		}
	}
}
