/*
 * Defines a parameter of type SingleSelectionWithText; both constructors forward to BXParam with
 * that type fixed, and the shorter one passes null in place of the possible values.
 */
using System.Collections;
using System.Collections.Generic;

namespace Nordenex.Components
{
    public class BXParamSingleSelectionWithText : BXParam
    {
        public BXParamSingleSelectionWithText(string title, string value, BXCategory category)
            : base(title, BXParamType.SingleSelectionWithText, value, category, null)
        {
        }

        public BXParamSingleSelectionWithText(string title, string value, BXCategory category, IEnumerable<BXParamValue> possibleValues)
            : base(title, BXParamType.SingleSelectionWithText, value, category, possibleValues)
        {
        }
    }
}
