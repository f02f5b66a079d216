/*
 * ASP.NET expression builders that let page markup bind a property to a request value or a
 * component result. At page compilation each builder emits a call to its own static method with
 * the expression text as a string literal, so the lookup runs on every request rather than once.
 */
using System;
using System.CodeDom;
using System.Web;

namespace Nordenex.Components
{
	public class BXRequestExpressionBuilder : System.Web.Compilation.ExpressionBuilder
	{
		public static string GetRequestValue(string name)
		{
			// A missing name, or a key found in no request collection, gives an empty string,
			// never null.
			if (!String.IsNullOrEmpty(name) && HttpContext.Current.Request[name] != null)
				return HttpContext.Current.Request[name];
			else
				return String.Empty;
		}

		public override CodeExpression GetCodeExpression(System.Web.UI.BoundPropertyEntry entry, object parsedData, System.Web.Compilation.ExpressionBuilderContext context)
		{
			CodeExpression[] expressions =
				new CodeExpression[1] { new CodePrimitiveExpression(entry.Expression) };

			// this.GetType() makes the emitted call name the concrete builder, so
			// RequestExpressionBuilder emits a call through its own type name.
			CodeTypeReferenceExpression controlType =
				new CodeTypeReferenceExpression(this.GetType());

			CodeMethodInvokeExpression invokeMethod =
				new CodeMethodInvokeExpression(controlType, "GetRequestValue", expressions);

			return new CodeCastExpression(typeof(string), invokeMethod);
		}
	}

	public class RequestExpressionBuilder : BXRequestExpressionBuilder
	{
	}

	public class BXResultExpressionBuilder : System.Web.Compilation.ExpressionBuilder
	{
		/// <summary>
		/// Returning false limits the builder to compiled pages.
		/// </summary>
		public override bool SupportsEvaluate
		{
			get { return false; }
		}

		public static object GetResult(string expression)
		{
			if (HttpContext.Current != null)
			{
				// Returns null when there is no current request or no results object stored under
				// the component key.
				BXComponentResults results = HttpContext.Current.Items[Nordenex.UI.BXComponent.ResultsKey] as BXComponentResults;
				if (results != null)
					return results.Get(expression);
			}

			return null;
		}

		public override CodeExpression GetCodeExpression(System.Web.UI.BoundPropertyEntry entry, object parsedData, System.Web.Compilation.ExpressionBuilderContext context)
		{
			CodeExpression[] expressions =
				new CodeExpression[1] { new CodePrimitiveExpression(entry.Expression) };

			CodeTypeReferenceExpression controlType =
				new CodeTypeReferenceExpression(this.GetType());

			return new CodeMethodInvokeExpression(controlType, "GetResult", expressions);
		}
	}
}
