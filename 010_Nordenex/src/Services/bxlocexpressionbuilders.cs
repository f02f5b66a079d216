/*
 * Two ASP.NET expression builders resolve a localized message through BXLoc.GetMessage, using the
 * page's app-relative virtual path and the expression text as the key. The first HTML-encodes the
 * message and the second returns it raw. Both support evaluation at runtime from the template
 * control's path, and for compiled pages GetCodeExpression emits the same call with the path and
 * key written in as string literals.
 */
using System;
using System.Web;
using System.Web.Compilation;
using System.Web.UI;
using System.CodeDom;
using Nordenex.Security;

namespace Nordenex.Services
{
	public class BXLocExpressionBuilder : ExpressionBuilder
	{
		public override bool SupportsEvaluate
		{
			get
			{
				return true;
			}
		}

		public override object EvaluateExpression(object target,
			BoundPropertyEntry entry,
			object parsedData,
			System.Web.Compilation.ExpressionBuilderContext context)
		{
			return HttpUtility.HtmlEncode(
				BXLoc.GetMessage(context.TemplateControl.AppRelativeVirtualPath, entry.Expression));
		}

		public override CodeExpression GetCodeExpression(BoundPropertyEntry entry,
			object parsedData,
			ExpressionBuilderContext context)
		{
			String virtualPath = context.VirtualPath;
			// An absolute path such as "/app/dir/page.aspx" under application root "/app" becomes
			// "~/dir/page.aspx", matching the app-relative form EvaluateExpression passes.
			if (VirtualPathUtility.IsAbsolute(virtualPath)) {
				virtualPath = VirtualPathUtility.ToAppRelative(virtualPath);
			}
			return new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(HttpUtility)), "HtmlEncode",
				new CodeMethodInvokeExpression(new CodeTypeReferenceExpression(typeof(BXLoc)), "GetMessage",
					new CodePrimitiveExpression(virtualPath),
					new CodePrimitiveExpression(entry.Expression)));
		}
	}

	public class BXLocRawExpressionBuilder : ExpressionBuilder
	{
		public override bool SupportsEvaluate
		{
			get
			{
				return true;
			}
		}

		public override object EvaluateExpression(object target,
			BoundPropertyEntry entry,
			object parsedData,
			System.Web.Compilation.ExpressionBuilderContext context)
		{
			// Unlike BXLocExpressionBuilder, the message is not HTML-encoded, so any markup in it
			// reaches the page as is.
			return BXLoc.GetMessage(context.TemplateControl.AppRelativeVirtualPath, entry.Expression);
		}

		public override CodeExpression GetCodeExpression(BoundPropertyEntry entry,
			object parsedData,
			ExpressionBuilderContext context)
		{
			String virtualPath = context.VirtualPath;
			if (VirtualPathUtility.IsAbsolute(virtualPath)) {
				virtualPath = VirtualPathUtility.ToAppRelative(virtualPath);
			}
			return new CodeMethodInvokeExpression(
				new CodeTypeReferenceExpression(typeof(BXLoc)), "GetMessage",
				new CodePrimitiveExpression(virtualPath),
				new CodePrimitiveExpression(entry.Expression));
		}
	}
}
