/*
 * An ASP.NET expression builder that compiles a markup expression into a call to GetParameter. At
 * request time, GetParameter looks up the expression text in the component parameters stored in
 * the current request's Items under BXComponent.ParametersKey. The lookup happens on every page
 * execution, not at compile time.
 */
using System.Web;
using System.Web.Compilation;
using System.Web.Configuration;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Security.Permissions;
using System.Xml.Serialization;
using System.ComponentModel.Design;
using System.CodeDom;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.UI;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.Services;

namespace Nordenex.Components
{
    public class BXParamExpressionBuilder : System.Web.Compilation.ExpressionBuilder
    {
        /// <summary>
        /// Returning false means ASP.NET does not evaluate these expressions on no-compile pages;
        /// only the generated-code path in GetCodeExpression is used.
        /// </summary>
        public override bool SupportsEvaluate
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when there is no HTTP context or no parameters object in the request.
        /// Otherwise it returns whatever the parameters' Get returns for the expression.
        /// </summary>
        public static string GetParameter(string expression)
        {
            if (HttpContext.Current != null)
            {
                BXComponentParameters prm;
                if ((prm = HttpContext.Current.Items[BXComponent.ParametersKey] as BXComponentParameters) != null)
                {
                    return prm.Get(expression);
                }
            }
            return null;
        }

        public override CodeExpression GetCodeExpression(BoundPropertyEntry entry, object parsedData, ExpressionBuilderContext context)
        {
            // The expression text is embedded as a string literal, so a page entry with text "X"
            // compiles to a static GetParameter("X") call.
            return new CodeMethodInvokeExpression(
                new CodeTypeReferenceExpression(this.GetType()), "GetParameter",
                new CodeExpression[] {
                    new CodePrimitiveExpression(entry.Expression),
                });
        }
    }
}
