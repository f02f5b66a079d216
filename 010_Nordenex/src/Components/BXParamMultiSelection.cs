/*
 * Declares a BXParam fixed to the BXParamType.MultiSelection type, whose value holds several
 * selected entries. Each constructor only forwards its arguments to the base constructor.
 */
using System.Collections.Generic;

using Nordenex.Configuration;

using Nordenex.Components.Editor;

namespace Nordenex.Components
{
	public class BXParamMultiSelection: BXParam
	{
		public BXParamMultiSelection( string title, string value, BXCategory category )
			:base( title, BXParamType.MultiSelection, value, category, null )
		{
		}

		/// <summary>
		/// The possible values are handed to BXParam unchanged. The first constructor passes null
		/// instead.
		/// </summary>
		public BXParamMultiSelection( string title, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues )
			: base( title, BXParamType.MultiSelection, value, category, possibleValues )
		{
		}

		/// <summary>
		/// A client-side action is supported only through this overload, which uses the matching
		/// base constructor.
		/// </summary>
		public BXParamMultiSelection( string title, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues, Nordenex.Components.Editor.ParamClientSideAction clientSideAction )
			: base( title, BXParamType.MultiSelection, value, category, possibleValues, clientSideAction )
		{
		}
	}
}
