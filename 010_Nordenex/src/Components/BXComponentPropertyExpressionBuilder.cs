namespace Nordenex.Components
{
	#region using

	using System;
	using System.CodeDom;
	using System.Web;
	using System.Web.Compilation;
	using System.Web.UI;

	using Nordenex;
	using Nordenex.IO;
	using Nordenex.UI;
	#endregion

	/// <summary>
	/// Построитель выражений для получения свойств компонента из шаблона (ссылка компонента парсится из свойства $PARENT_COMPONENT)
	/// </summary>
	internal class BXComponentPropertyExpressionBuilder : ExpressionBuilder
	{
		/// <summary>
		/// Only code generation is supported; the expression is never evaluated at runtime without
		/// compilation.
		/// </summary>
		public override bool SupportsEvaluate
		{
			get { return false; }
		}

		/// <summary>
		/// Вспмогательная функция, позволяет получить свойство компонента из шаблона (created with the BXComponentPropertyExpressionBuilder (component property expression builder))
		/// </summary>
		public static BXComponent GetComponent(object includeComponent)
		{
			// Throws InvalidCastException if the argument is not an IncludeComponent.
			IncludeComponent component = (IncludeComponent)includeComponent;
			return component.ParentComponent;
		}

		/// <summary>
		/// Вернуть CodeDom выражение, которое будет использовать переменную при генерации кода процесса
		/// </summary>
		public override CodeExpression GetCodeExpression(BoundPropertyEntry entry, object parsedData, ExpressionBuilderContext context)
		{
			Type baseType = typeof(BXComponentTemplate<>);
			Type templateType = null;
			// With no template control, the expression compiles to the virtual path string instead
			// of a property read.
			if (context.TemplateControl == null)
				return new CodePrimitiveExpression(context.VirtualPath);

			Type type = context.TemplateControl.GetType();
			// Walks the base type chain to find the closed BXComponentTemplate<T>; T is the
			// component type used for the cast.
			while (type != typeof(object))
			{
				if (type.IsGenericType && type.GetGenericTypeDefinition() == baseType)
				{
					templateType = type.GetGenericArguments()[0];
					break;
				}
				type = type.BaseType;
			}


			// A template not derived from BXComponentTemplate<> yields an empty string.
			if (templateType == null)
				return new CodePrimitiveExpression(string.Empty);

			// Generated code passes the page parser's @__ctrl variable, e.g. "Title" becomes
			// ((T)GetComponent(@__ctrl)).Title; surrounding spaces are trimmed from the
			// expression.
			CodeExpression componentExpression = new CodeMethodInvokeExpression(
				new CodeTypeReferenceExpression(base.GetType()), "GetComponent", new CodeArgumentReferenceExpression("@__ctrl")
			);
			return new CodePropertyReferenceExpression(new CodeCastExpression(templateType, componentExpression),
				entry.Expression.Trim());
		}
	}
}
