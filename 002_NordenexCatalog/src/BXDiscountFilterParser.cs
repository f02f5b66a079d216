/*
 * Turns an XML rule tree into a compiled predicate over a discount context. GetDelegateFromString
 * or GetDelegateFromFile loads the XML and hands an element to BuildRule, which recurses by
 * element name and returns a LINQ expression: logical groups, comparisons, section membership,
 * totals over the product list, and leaf values. BuildCollectionRule and BuildSectionCountRule
 * emit the list-based subtrees. Every subtree refers to the two shared static parameter
 * expressions, so the outer lambda over contextParam binds the context, and prodParam is bound by
 * the inner per-item lambdas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Expr = System.Linq.Expressions;
using System.Xml;
using System.IO;

namespace Nordenex.Catalog
{
	/// <summary>
	/// Compiles a fixed predicate, comparing the current product's ElementId property with a
	/// constant, built directly in code rather than from XML.
	/// </summary>
	public class ExpressionTest
	{
		public Expr::Expression<CheckDiscountDelegate> test;

		public CheckDiscountDelegate GetDelegate()
		{
			var cnst = Expr::Expression.Constant(true);
			var contextParam = Expr.Expression.Parameter(typeof(BXDiscountContext), "context");
			var eqTest = Expr.Expression.Equal(Expr.Expression.Property(Expr.Expression.Property(contextParam, "Product"), "ElementId"), Expr.Expression.Constant(13));

			var res = Expr.Expression.Lambda<CheckDiscountDelegate>(eqTest, new Expr.ParameterExpression[] { contextParam });
			return res.Compile();
		}
	}

	public static class BXDiscountFilterParser
	{	
		
		/// <summary>
		/// Shared parameter objects: expression parameters bind by reference, so each subtree must
		/// use these same instances that the final and per-item lambdas declare.
		/// </summary>
		private static Expr::ParameterExpression contextParam, prodParam;

		static BXDiscountFilterParser()
		{
			contextParam = Expr.Expression.Parameter(typeof (BXDiscountContext), "context");
			prodParam = Expr.Expression.Parameter(typeof(BXDiscountItem), "info");
		}

		/// <summary>
		/// Filters context.Products with Array.FindAll, using initialExpression as a predicate over
		/// prodParam, then applies the Queryable method named methodName with a selector on
		/// propertyName. For example, with items priced 10 at quantity 2 and 5 at quantity 1, both
		/// matching, Sum over FullPrice gives 20 + 5 = 25.
		/// </summary>
		private static Expr::Expression BuildCollectionRule(string methodName, string propertyName, Type returnType, string returnTypeString, Expr::Expression initialExpression)
		{
			var findall = typeof(Array).GetMethod("FindAll").MakeGenericMethod(new Type[] { typeof(BXDiscountItem) });
			var itemArray = Expr.Expression.Call(findall, Expr.Expression.Property(contextParam, "Products"), Expr.Expression.Lambda<Predicate<BXDiscountItem>>(initialExpression, new Expr.ParameterExpression[] { prodParam }));
			Expr::LambdaExpression grouping = null;
			// Only int and decimal selectors are built; returnTypeString must agree with
			// returnType so that the selector matches the overload found below.
			switch (returnTypeString.ToLower())
			{ 
				case "int":
					grouping = Expr.Expression.Lambda<Func<BXDiscountItem, int>>(Expr.Expression.Property(prodParam, propertyName), new Expr.ParameterExpression[] { prodParam });
					break;
				case "decimal":
					grouping = Expr.Expression.Lambda<Func<BXDiscountItem, decimal>>(Expr.Expression.Property(prodParam, propertyName), new Expr.ParameterExpression[] { prodParam });
					break;
				default:					
					throw new NotImplementedException("other than int or decimal type is not supported in grouping expression");
			}
			// The IsGenericMethod test skips non-generic overloads such as Sum over a sequence of
			// decimals, leaving the generic overload that takes a selector and returns returnType.
			var method = typeof(Queryable).GetMethods().First(x => x.Name.Equals(methodName, StringComparison.Ordinal) && x.IsGenericMethod && x.ReturnType == returnType);

			// The filtered array is converted to IEnumerable and wrapped with AsQueryable so that
			// the Queryable method can take it as its source.
			var AsQueryable = typeof(Queryable).GetMethods().First(x => x.Name.Equals("AsQueryable", StringComparison.Ordinal)).MakeGenericMethod(new Type[] { typeof(BXDiscountItem) });
			var asQueryableCall = Expr.Expression.Call(AsQueryable, Expr.Expression.Convert(itemArray, typeof(IEnumerable<BXDiscountItem>)));
			return Expr.Expression.Call(method.MakeGenericMethod(new Type[] { typeof(BXDiscountItem) }), asQueryableCall, grouping);
		}

		/// <summary>
		/// Yields how many entries of context.SectionIds equal sectionId; a section listed twice
		/// counts as 2.
		/// </summary>
		private static Expr::Expression BuildSectionCountRule(Expr::Expression sectionId)
		{
			Expr::ParameterExpression x = Expr::Expression.Parameter(typeof (Int32), "x");
			Expr::MethodCallExpression sectionFind = Expr::Expression.Call(Expr::Expression.Property(contextParam, "SectionIds"), typeof(List<int>).GetMethod("FindAll"), new Expr::Expression[] { Expr::Expression.Lambda<Predicate<int>>(Expr::Expression.Equal(x, sectionId), new Expr::ParameterExpression[] { x }) });
			return Expr::Expression.Property(sectionFind, typeof(List<int>).GetProperty("Count"));
		}

		/// <summary>
		/// Dispatches on the element name and recurses into child nodes. Names or attribute values
		/// it does not handle fall through and produce null.
		/// </summary>
		public static Expr::Expression BuildRule(XmlNode node)
		{
			string paramName = null;
			string paramType = null;
			string paramKind = null;
			Expr::Expression result = null;
			switch (node.Name)
			{
				case "TotalSum":
					// The condition attribute chooses how child rules are joined into the per-item
					// filter. Any other value leaves the filter null.
					string condition = node.Attributes["condition"].Value;
					switch (condition)
					{
						case "All":
							foreach (XmlNode child in node.ChildNodes)
								result = result == null ? BuildRule(child) : Expr::Expression.And(result, BuildRule(child));
							break;
						case "Any":
							foreach (XmlNode child in node.ChildNodes)
								result = result == null ? BuildRule(child) : Expr::Expression.Or(result, BuildRule(child));
							break;
					}
					// The result is a decimal total, so comparing it needs a decimal operand,
					// because the binary comparisons below require both sides to be the same type.
					return BuildCollectionRule("Sum", "FullPrice", typeof(Decimal), "decimal", result);
				case "TotalQuantity":
					condition = node.Attributes["condition"].Value;
					switch (condition)
					{
						case "All":
							foreach (XmlNode child in node.ChildNodes)
								result = result == null ? BuildRule(child) : Expr::Expression.And(result, BuildRule(child));
							break;
						case "Any":
							foreach (XmlNode child in node.ChildNodes)
								result = result == null ? BuildRule(child) : Expr::Expression.Or(result, BuildRule(child));
							break;
					}
					return BuildCollectionRule("Sum", "Quantity", typeof(Int32), "int", result);
				// And and Or here do not short-circuit, so every child subtree is evaluated.
				case "All":
					switch (node.Attributes["condition"].Value.ToLowerInvariant())
					{ 
						case "true":
							foreach (XmlNode child in node.ChildNodes)
								result = result == null ? BuildRule(child) : Expr::Expression.And(result, BuildRule(child));
							return result;
						// Each child is negated and the results are ANDed together, so this holds
						// only when no child holds. The leading true constant only seeds the
						// chain.
						case "false":
							//operator NOT (!)
							foreach (XmlNode child in node.ChildNodes)
								result = result == null ? Expr::Expression.And(Expr::Expression.Constant(true, typeof(Boolean)), Expr::Expression.Not(BuildRule(child)))
									: Expr::Expression.And(result, Expr::Expression.Not(BuildRule(child)));
							return result;
					}
					break;
				case "Any":
					switch (node.Attributes["condition"].Value.ToLowerInvariant())
					{ 
						case "true":
							foreach (XmlNode child in node.ChildNodes)
								result = result == null ? BuildRule(child) : Expr::Expression.Or(result, BuildRule(child));
							return result;
						// Negated children are ORed, so this holds when at least one child is
						// false.
						case "false":
							foreach (XmlNode child in node.ChildNodes)
								result = result == null ? Expr::Expression.And(Expr::Expression.Constant(true, typeof(Boolean)), Expr::Expression.Not(BuildRule(child)))
									: Expr::Expression.Or(result, Expr::Expression.Not(BuildRule(child)));
							return result;
					}
					break;
				// Each comparison reads exactly the first two child nodes; surplus children are
				// ignored.
				case "Equal":
					return Expr.Expression.Equal(BuildRule(node.ChildNodes[0]), BuildRule(node.ChildNodes[1]));
				case "NotEqual":
					return Expr.Expression.NotEqual(BuildRule(node.ChildNodes[0]), BuildRule(node.ChildNodes[1]));
				case "GreaterThan":
					return Expr.Expression.GreaterThan(BuildRule(node.ChildNodes[0]), BuildRule(node.ChildNodes[1]));
				case "GreaterThanOrEqual":
					return Expr.Expression.GreaterThanOrEqual(BuildRule(node.ChildNodes[0]), BuildRule(node.ChildNodes[1]));
				case "LessThan":
					return Expr.Expression.LessThan(BuildRule(node.ChildNodes[0]), BuildRule(node.ChildNodes[1]));
				case "LessThanOrEqual":
					return Expr.Expression.LessThanOrEqual(BuildRule(node.ChildNodes[0]), BuildRule(node.ChildNodes[1]));
				case "StartsWith":
					throw new NotImplementedException();
				case "EndsWith":
					throw new NotImplementedException();
				// Only the second child is turned into the section ID, and membership means that
				// ID occurs at least once in context.SectionIds.
				case "IsInSection":
					return Expr.Expression.NotEqual(BuildSectionCountRule(BuildRule(node.ChildNodes[1])), Expr.Expression.Constant(0, typeof(Int32)));
				case "IsNotInSection":
					return Expr.Expression.Equal(BuildSectionCountRule(BuildRule(node.ChildNodes[1])), Expr.Expression.Constant(0, typeof(Int32)));
				// An Entity leaf takes its text as the value or property name, its type attribute
				// for constants and its kind attribute to choose between a constant and a product
				// property.
				case "Entity":
					paramType = node.Attributes["type"].Value.ToString();
					paramKind = node.Attributes["kind"].Value.ToString();
					paramName = node.InnerText;
					switch (paramKind)
					{ 
						case "constant":
							object value;
							switch (paramType)
							{ 
								case "int":
									int intValue;
									if (!int.TryParse(paramName, out intValue))
										throw new ArgumentException("parameter is of wrong type", "i");
									value = intValue;
									break;
								case "decimal":
									decimal decValue;
									// Invariant first; a rule saved in the admin's culture, such as "1,5", still reads.
									if (!decimal.TryParse(paramName, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decValue) && !decimal.TryParse(paramName, out decValue))
										throw new ArgumentException("parameter is of wrong type", "d");
									value = decValue;
									break;
								case "string":
									return Expr.Expression.Constant(paramName, typeof(String));
								case "bool":
									bool boolValue;
									if (!bool.TryParse(paramName, out boolValue))
										throw new ArgumentException("parameter is of wrong type", "b");
									return Expr.Expression.Constant(boolValue, typeof(Boolean));
								default:
									return null;
							}
							// Reached only for int and decimal, so the constant is typed Int32 or
							// Decimal; string and bool return above, and unknown types return
							// null.
							return Expr.Expression.Constant(value, value.GetType());
						// Properties of context.Product, the single product being checked.
						case "paramProp":
							switch (paramName)
							{ 
								case "ProductElementId":
									return Expr.Expression.Property(Expr.Expression.Property(contextParam, "Product"), "Id");
								case "ProductCatalogId":
									return Expr.Expression.Property(Expr.Expression.Property(contextParam, "Product"), "CatalogId");
								case "ProductQuantity":
									return Expr.Expression.Property(Expr.Expression.Property(contextParam, "Product"), "Quantity");
							}
							break;
						// Properties of the per-item parameter; these resolve only inside the
						// filter or selector lambdas that BuildCollectionRule builds over
						// prodParam.
						case "paramGroupProp":
							switch (paramName)
							{ 
								case "ProductElementId":
									return Expr.Expression.Property(prodParam, "Id");
								case "ProductQuantity":
									return Expr.Expression.Property(prodParam, "Quantity");
								case "ProductCatalogId":
									return Expr.Expression.Property(prodParam, "CatalogId");
							}
							break;
					}

					break;
			}

			return null;
		}

		
		/// <summary>
		/// Builds the rule from the first child of the root element, whereas GetDelegateFromString
		/// uses the root element itself.
		/// </summary>
		public static CheckDiscountDelegate GetDelegateFromFile(string path)
		{
			XmlDocument doc = new XmlDocument();
			// With no resolver, loading does not fetch external DTDs or entities.
			doc.XmlResolver = null;
			doc.Load(path);
			return Expr::Expression.Lambda<CheckDiscountDelegate>(BuildRule(doc.DocumentElement.ChildNodes[0]), new Expr::ParameterExpression[] { contextParam }).Compile();
		}

		public static CheckDiscountDelegate GetDelegateFromString(string input)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load(new StringReader(input));
			return Expr::Expression.Lambda<CheckDiscountDelegate>(BuildRule(doc.DocumentElement), new Expr::ParameterExpression[] { contextParam }).Compile();
		}
	}
}
