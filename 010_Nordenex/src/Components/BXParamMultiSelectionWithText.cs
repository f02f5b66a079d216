/*
 * Defines a BXParam fixed to the MultiSelectionWithText type. Its three constructors pass the
 * title, value and category straight to the base constructor, and also the possible values and a
 * client-side action when they are given.
 */
using System.Collections.Generic;

using Nordenex.Configuration;

using Nordenex.Components.Editor;

namespace Nordenex.Components
{
	/// <summary>
	/// Несколько значений (из перечня + Text)
	/// Параметр является комбинацией других значений.
	/// </summary>
	public class BXParamMultiSelectionWithText : BXParam
	{
		/// <summary>
		/// No list of possible values is given here, so the base receives null for it.
		/// </summary>
		public BXParamMultiSelectionWithText( string title, string value, BXCategory category )
			: base( title, BXParamType.MultiSelectionWithText, value, category, null )
		{
		}

		public BXParamMultiSelectionWithText( string title, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues )
			: base( title, BXParamType.MultiSelectionWithText, value, category, possibleValues )
		{
		}

		/// <summary>
		/// Only this overload forwards a client-side action to the base class.
		/// </summary>
		public BXParamMultiSelectionWithText( string title, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues, Nordenex.Components.Editor.ParamClientSideAction clientSideAction )
			: base( title, BXParamType.MultiSelectionWithText, value, category, possibleValues, clientSideAction )
		{
		}
	}
}
