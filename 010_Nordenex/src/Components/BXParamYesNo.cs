/*
 * Defines a yes/no parameter with its type fixed to YesNo. Each constructor hands the base
 * value.ToString(), so the boolean is stored as the text "True" or "False".
 */
using System.Xml.Serialization;

using System.Runtime.Serialization.Formatters.Binary;

using System.Diagnostics.CodeAnalysis;
using Nordenex.Security;
using Nordenex.Components.Editor;
using Nordenex.Services;
using Nordenex.Main;
using Nordenex;

namespace Nordenex.Components
{
    public class BXParamYesNo : BXParam
    {
        public BXParamYesNo(string title, bool value, BXCategory category)
            : base(title, BXParamType.YesNo, value.ToString(), category)
        { }

        public BXParamYesNo(string title, bool value, BXCategory category, ParamClientSideAction clientSideAction)
            : base(title, BXParamType.YesNo, value.ToString(), category, null, clientSideAction)
        { }
    }
}
