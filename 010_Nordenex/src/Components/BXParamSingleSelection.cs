/*
 * Defines a parameter of type SingleSelection. Each constructor passes title, value and category
 * to BXParam with that type fixed. The constructors differ only in whether a list of possible
 * values and a client-side action are supplied.
 */
using System.Collections;
using System.Collections.Generic;

using Nordenex.Components.Editor;

namespace Nordenex.Components
{
    /// <summary>
    /// Параметр "Множество с единственным вариантом"
    /// </summary>
    public class BXParamSingleSelection : BXParam
    {
        /// <summary>
        /// Passes null for the possible values, so no list of choices is attached.
        /// </summary>
        public BXParamSingleSelection(string title, string value, BXCategory category)
            : base(title, BXParamType.SingleSelection, value, category, null)
        {
        }

        public BXParamSingleSelection(string title, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues)
            : base(title, BXParamType.SingleSelection, value, category, possibleValues)
        {
        }

        public BXParamSingleSelection(string title, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues, ParamClientSideAction clientSideAction)
            : base(title, BXParamType.SingleSelection, value, category, possibleValues, clientSideAction)
        {
        }
    }
}
