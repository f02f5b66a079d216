/*
 * Text-typed parameter: both constructors pass BXParamType.Text to BXParam, and the second also
 * forwards a client-side action with null before it.
 */
namespace Nordenex.Components
{
    public class BXParamText : BXParam
    {
        public BXParamText(string title, string value, BXCategory category)
            : base(title, BXParamType.Text, value, category)
        {
        }

        public BXParamText(string title, string value, BXCategory category, Components.Editor.ParamClientSideAction clientSideAction)
            : base(title, BXParamType.Text, value, category, null, clientSideAction)
        {
        }
    }
}
