/*
 * Builds localized lists of discount condition variants for every language and renders a chosen
 * list as a JavaScript array literal for the client. The static constructor runs once. For each
 * language it parses a localized template string for each variant into controls through
 * ParseLocalizedControl. It stores the results in three dictionaries keyed by language id, one per
 * BXDiscountConditionVariantType. ConditionVariantsToJSON later reads those dictionaries and
 * writes each variant with its controls. Nothing in this class adds entries after initialization,
 * so a language id missing then yields an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Js;
using System.Text.RegularExpressions;

namespace Nordenex.Catalog
{
	public static class BXDiscountConfiguration
	{
		/// <summary>
		/// Maps a value type name to the comparison operator names allowed for it. int and decimal
		/// get all six equality and ordering operators; string and bool get only Equal and
		/// NotEqual. The names match the keys of the #NumberOperators# select built in
		/// ParseLocalizedControl.
		/// </summary>
		public static readonly Dictionary<string, List<string>> AllowedOperators = 
			new Dictionary<string, List<string>>() {
				{ "int", new List<string>() { "Equal", "NotEqual", "GreaterThan", "GreaterThanOrEqual", "LessThan", "LessThanOrEqual" } },
				{ "decimal", new List<string>() { "Equal", "NotEqual", "GreaterThan", "GreaterThanOrEqual", "LessThan", "LessThanOrEqual" } },
				{ "string", new List<string>() { "Equal", "NotEqual" } },
				{ "bool", new List<string>() { "Equal", "NotEqual" } },
			};

		/// <summary>
		/// Catalog variants keyed by language id, filled once by the static constructor with a
		/// condition group, a product element and a product section entry per language.
		/// </summary>
		private static Dictionary<string, List<BXDicountConditionVariant>> conditionVariants = new Dictionary<string, List<BXDicountConditionVariant>>();
		/// <summary>
		/// Returns the shared dictionary itself, so a change made by a caller is seen by every
		/// later ConditionVariantsToJSON call for the Catalog type.
		/// </summary>
		public static Dictionary<string, List<BXDicountConditionVariant>> CatalogConditionVariants
		{
			get
			{
				return conditionVariants;
			}
		}

		/// <summary>
		/// Sale variants per language. There are three group variants (ConditionGroup, SumGroup,
		/// QuantityGroup), then product element, section and catalog variants.
		/// </summary>
		private static Dictionary<string, List<BXDicountConditionVariant>> saleConditionVariants = new Dictionary<string, List<BXDicountConditionVariant>>();
		public static Dictionary<string, List<BXDicountConditionVariant>> SaleConditionVariants
		{
			get
			{
				return saleConditionVariants;
			}
		}

		/// <summary>
		/// Sale apply variants per language: one ConditionGroup plus product element, section and
		/// catalog variants. This list is the fallback for any variant type other than Sale and
		/// Catalog.
		/// </summary>
		private static Dictionary<string, List<BXDicountConditionVariant>> saleApplyConditionVariants = new Dictionary<string, List<BXDicountConditionVariant>>();
		public static Dictionary<string, List<BXDicountConditionVariant>> SaleApplyConditionVariants
		{
			get
			{
				return saleApplyConditionVariants;
			}
		}
		
		/// <summary>
		/// Writes the variants of one type and language as a JavaScript array literal with unquoted
		/// keys and single-quoted strings, which is not strict JSON. Localized text goes through
		/// BXJSUtility.Encode, while TypeId, control ids, type ids and option keys are written as
		/// they stand.
		/// </summary>
		public static string ConditionVariantsToJSON(string langId, BXDiscountConditionVariantType conditionVariantType) 
		{
			Dictionary<string, List<BXDicountConditionVariant>> variantsDict;

			// Any value other than Sale and Catalog selects the sale apply list.
			switch (conditionVariantType)
			{
				case BXDiscountConditionVariantType.Sale:
					variantsDict = SaleConditionVariants;
					break;
				case BXDiscountConditionVariantType.Catalog:
					variantsDict = CatalogConditionVariants;
					break;
				default:
					variantsDict = SaleApplyConditionVariants;
					break;
			}

			// A language with no entry returns an empty array instead of throwing from the
			// dictionary indexer below.
			if (!variantsDict.ContainsKey(langId))
				return "[]";
				
			StringBuilder sb = new StringBuilder();
			sb.Append("[");

			List<BXDicountConditionVariant> variants = variantsDict[langId];

			for (int i = 0; i < variants.Count; i++)
			{
				BXDicountConditionVariant variant = variants[i];

				// Opens the variant object: name carries the TypeId and label the encoded Name. A
				// null ShowInTypes is written as an empty object so the literal stays well formed.
				// The closing brace is added after the control array.
				sb.AppendFormat("{{ name:'{0}', group:{1}, label:'{2}', defaultSelectLabel:'{3}', showInTypes:{4}", variant.TypeId, variant.IsGroup ? "true" : "false", BXJSUtility.Encode(variant.Name), BXJSUtility.Encode(variant.DefaultSelectLabel), variant.ShowInTypes ?? "{}");
				
				sb.Append(", control:[");

				int n = 0;
				// Buffers reused across controls for the option keys and encoded option labels;
				// they are cleared after each control.
				StringBuilder selVal = new StringBuilder();
				StringBuilder selLbl = new StringBuilder();
				foreach (BXDiscountControl control in variant.Control)
				{
					// Each option is written with a trailing comma, e.g. keys All and Any give
					// 'All','Any', before the last comma is removed below.
					foreach (var value in control.Values.Keys)
					{
						selVal.Append("'").Append(value).Append("',");
						selLbl.Append("'").Append(BXJSUtility.Encode(control.Values[value])).Append("',");
					}
					// Strip the last comma only when an option was written; with no options the
					// buffer is empty and Remove would get index -1 and throw.
					if (control.Values.Count > 0)
					{
						selVal.Remove(selVal.Length - 1, 1);
						selLbl.Remove(selLbl.Length - 1, 1);
					}

					// A literal text segment becomes a bare quoted string in the control array,
					// e.g. 'If ', and its buffered options are discarded. Every other type becomes
					// an object, including input, the selectors and the name types, whose values
					// and labels arrays are then empty.
					if (control.TypeId.Equals("string", StringComparison.OrdinalIgnoreCase))
					{
						sb.Append("'").Append(BXJSUtility.Encode(control.StringValue)).Append("'");
					}
					else
					{
						sb.AppendFormat("{{ id :'{0}', type : '{1}', values : [{2}], labels :[{3}]}}", control.Id, control.TypeId, selVal.ToString(), selLbl.ToString());
					}

					// Setting Length to zero empties the builders, so options of this control do
					// not carry into the next one.
					selVal.Length = 0;
					selLbl.Length = 0;

					// n counts the controls written so a comma goes only between items, never
					// after the last; variants are separated the same way with i below.
					if (n != variant.Control.Count - 1)
						sb.Append(",");
					n++;
				}
				sb.Append("]}");
				if (i != variants.Count - 1)
					sb.Append(",");
			}
			sb.Append("]");

			return sb.ToString();
		}

		/// <summary>
		/// Runs once, at the first use of the class, and fills all three dictionaries for each
		/// language BXLanguage.GetList returns. Templates are fetched and parsed with the same
		/// language id, so option labels match the language of the variant names. Dictionary.Add
		/// throws on a repeated language id, which would fail the type's initialization.
		/// </summary>
		static BXDiscountConfiguration()
		{
			BXLanguageCollection langs = BXLanguage.GetList(null, null);

			foreach (BXLanguage lang in langs)
			{
				List<BXDicountConditionVariant> catalogVariants = new List<BXDicountConditionVariant>();
				List<BXDicountConditionVariant> saleVariants = new List<BXDicountConditionVariant>();
				List<BXDicountConditionVariant> saleApplyVariants = new List<BXDicountConditionVariant>();

				// CATALOG
				catalogVariants.Add(new BXDicountConditionVariant() 
				{ 
					IsGroup = true,
					Name = BXLoc.GetModuleMessage(lang.Id, "catalog", "CatalogDiscount.AdminMessage.ConditionGroupLabel"), 
					TypeId = "ConditionGroup", 
					ShowInTypes = "{'ConditionGroup':true}",
					DefaultSelectLabel = BXLoc.GetModuleMessage(lang.Id, "catalog", "CatalogDiscount.AdminMessage.DefaultSelectForGroupLabel"),
					Control = ParseLocalizedControl(BXLoc.GetModuleMessage(lang.Id, "catalog", "CatalogDiscount.AdminMessage.ConditionGroupTemplate"), lang.Id)
				});
				// Product conditions in the catalog set may appear only inside a ConditionGroup.
				catalogVariants.Add(new BXDicountConditionVariant() 
				{ 
					IsGroup = false,
					Name = BXLoc.GetModuleMessage(lang.Id, "catalog", "CatalogDiscount.AdminMessage.CatalogItemLabel"), 
					TypeId = "ProductElementId", 
					ShowInTypes = "{'ConditionGroup':true}",
					DefaultSelectLabel = BXLoc.GetModuleMessage(lang.Id, "catalog", "Discount.AdminMessage.DefaultSelectLabel"),
					Control = ParseLocalizedControl(BXLoc.GetModuleMessage(lang.Id, "catalog", "CatalogDiscount.AdminMessage.ProductElementIdTemplate"), lang.Id)
				});
				catalogVariants.Add(new BXDicountConditionVariant() 
				{ 
					Name = BXLoc.GetModuleMessage(lang.Id, "catalog", "CatalogDiscount.AdminMessage.CatalogSectionLabel"),
					IsGroup = false,
					TypeId = "ProductSectionId",
					ShowInTypes = "{'ConditionGroup':true}",
					DefaultSelectLabel = BXLoc.GetModuleMessage(lang.Id, "catalog", "Discount.AdminMessage.DefaultSelectLabel"),
					Control = ParseLocalizedControl(BXLoc.GetModuleMessage(lang.Id, "catalog", "CatalogDiscount.AdminMessage.ProductSectionIdTemplate"), lang.Id)
				});
				// Each language gets its own list instances; this order of variants is the order
				// ConditionVariantsToJSON writes them.
				conditionVariants.Add(lang.Id, catalogVariants);


				// SALE
				saleVariants.Add(new BXDicountConditionVariant() 
				{ 
					IsGroup = true,
					Name = BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.ConditionGroupLabel"), 
					TypeId = "ConditionGroup", 
					ShowInTypes = "{'ConditionGroup':true, 'SumGroup':true, 'QuantityGroup':true}",
					DefaultSelectLabel = BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.DefaultSelectForGroupLabel"),
					Control = ParseLocalizedControl(BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.ConditionGroupTemplate"), lang.Id)
				});
				// SumGroup and QuantityGroup may only sit in a ConditionGroup, while the sale
				// ConditionGroup above may nest in any of the three group types.
				saleVariants.Add(new BXDicountConditionVariant() 
				{ 
					IsGroup = true,
					Name = BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.SumGroupLabel"), 
					TypeId = "SumGroup",
					ShowInTypes = "{'ConditionGroup':true}",
					DefaultSelectLabel = BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.DefaultSelectForGroupLabel"),
					Control = ParseLocalizedControl(BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.SumGroupTemplate"), lang.Id)
				});
				saleVariants.Add(new BXDicountConditionVariant() 
				{ 
					IsGroup = true,
					Name = BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.QuantityGroupLabel"), 
					TypeId = "QuantityGroup",
					ShowInTypes = "{'ConditionGroup':true}",
					DefaultSelectLabel = BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.DefaultSelectForGroupLabel"),
					Control = ParseLocalizedControl(BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.QuantityGroupTemplate"), lang.Id)
				});
				// In the sale set, product conditions are allowed only inside SumGroup or
				// QuantityGroup, not directly in a ConditionGroup.
				saleVariants.Add(new BXDicountConditionVariant() 
				{ 
					IsGroup = false,
					Name = BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.SaleCatalogItemLabel"), 
					TypeId = "ProductElementId",
					ShowInTypes = "{'SumGroup':true, 'QuantityGroup':true}",
					DefaultSelectLabel = BXLoc.GetModuleMessage(lang.Id, "catalog", "Discount.AdminMessage.DefaultSelectLabel"),
					Control = ParseLocalizedControl(BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.SaleProductElementIdTemplate"), lang.Id)
				});
				saleVariants.Add(new BXDicountConditionVariant() 
				{ 
					Name = BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.SaleCatalogSectionLabel"),
					IsGroup = false,
					ShowInTypes = "{'SumGroup':true, 'QuantityGroup':true}",
					TypeId = "ProductSectionId",
					DefaultSelectLabel = BXLoc.GetModuleMessage(lang.Id, "catalog", "Discount.AdminMessage.DefaultSelectLabel"),
					Control = ParseLocalizedControl(BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.SaleProductSectionIdTemplate"), lang.Id)
				});
				saleVariants.Add(new BXDicountConditionVariant() 
				{ 
					Name = BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.SaleCatalogLabel"),
					IsGroup = false,
					TypeId = "ProductCatalogId",
					ShowInTypes = "{'SumGroup':true, 'QuantityGroup':true}",
					DefaultSelectLabel = BXLoc.GetModuleMessage(lang.Id, "catalog", "Discount.AdminMessage.DefaultSelectLabel"),
					Control = ParseLocalizedControl(BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.SaleProductCatalogIdTemplate"), lang.Id)
				});
				saleConditionVariants.Add(lang.Id, saleVariants);

				// SALE APPLY
				saleApplyVariants.Add(new BXDicountConditionVariant() 
				{ 
					IsGroup = true,
					Name = BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.ConditionGroupLabel"), 
					TypeId = "ConditionGroup", 
					ShowInTypes = "{'ConditionGroup':true}",
					DefaultSelectLabel = BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.DefaultSelectForGroupLabel"),
					Control = ParseLocalizedControl(BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.ConditionGroupTemplate"), lang.Id)
				});
				// The sale apply set reuses the sale message keys and templates. Unlike the sale
				// set, it allows each product condition directly in ConditionGroup and has no
				// SumGroup or QuantityGroup.
				saleApplyVariants.Add(new BXDicountConditionVariant() 
				{ 
					IsGroup = false,
					Name = BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.SaleCatalogItemLabel"), 
					TypeId = "ProductElementId", 
					ShowInTypes = "{'ConditionGroup':true}",
					DefaultSelectLabel = BXLoc.GetModuleMessage(lang.Id, "catalog", "Discount.AdminMessage.DefaultSelectLabel"),
					Control = ParseLocalizedControl(BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.SaleProductElementIdTemplate"), lang.Id)
				});
				saleApplyVariants.Add(new BXDicountConditionVariant() 
				{ 
					Name = BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.SaleCatalogSectionLabel"), 
					IsGroup = false,
					TypeId = "ProductSectionId",
					ShowInTypes = "{'ConditionGroup':true}",
					DefaultSelectLabel = BXLoc.GetModuleMessage(lang.Id, "catalog", "Discount.AdminMessage.DefaultSelectLabel"),
					Control = ParseLocalizedControl(BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.SaleProductSectionIdTemplate"), lang.Id)
				});
				saleApplyVariants.Add(new BXDicountConditionVariant() 
				{ 
					Name = BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.SaleCatalogLabel"), 
					IsGroup = false,
					TypeId = "ProductCatalogId",
					ShowInTypes = "{'ConditionGroup':true}",
					DefaultSelectLabel = BXLoc.GetModuleMessage(lang.Id, "catalog", "Discount.AdminMessage.DefaultSelectLabel"),
					Control = ParseLocalizedControl(BXLoc.GetModuleMessage(lang.Id, "catalog", "SaleDiscount.AdminMessage.SaleProductCatalogIdTemplate"), lang.Id)
				});
				saleApplyConditionVariants.Add(lang.Id, saleApplyVariants);
			}
		}

		/// <summary>
		/// Uses BXLoc.CurrentLocale as the language for option labels.
		/// </summary>
		public static List<BXDiscountControl> ParseLocalizedControl(string controlTemplate)
		{
			return ParseLocalizedControl(controlTemplate, BXLoc.CurrentLocale);
		}
		/// <summary>
		/// Splits a template into an ordered control list. Text between #Name# tokens becomes
		/// string controls named String0, String1 and so on, and known tokens become select, input,
		/// selector or name controls. template_buf_idx marks the start of the current segment and
		/// pos its end. After each token the rest is cut off and searched again. For "A #AllAny# B"
		/// the result is String0 "A ", the All/Any select, then String1 " B".
		/// </summary>
		public static List<BXDiscountControl> ParseLocalizedControl(string controlTemplate, string langId)
		{
			// A token is a run of letters, digits or underscores between two hashes; a token
			// matching no case below is kept as literal text.
			Regex rr = new Regex("#[a-zA-Z0-9_]+#");
			List<BXDiscountControl> res = new List<BXDiscountControl>();
			string template = controlTemplate;
			int strId = 0;

			Match match = rr.Match(template);
			int template_buf_idx = 0;
			// pos starts at the first token or, if there is none, at the end of the template.
			int pos = match.Captures.Count > 0 ? match.Captures[0].Index : controlTemplate.Length;
			// The condition tests the original template, which is never reassigned, so the loop
			// ends only at the break below. A template without any token returns an empty list
			// even when it holds text.
			while (rr.IsMatch(controlTemplate))
			{
				// cap is null once no token remains, which happens only when pos is already at the
				// end of the text, so the break below fires before cap is read.
				Capture cap = match.Success ? match.Captures[0] : null;

				// The segment is either the text before a token or the token itself. For "#AllAny#
				// x" the first segment is empty and is dropped because it gets no Id.
				string tmp = template.Substring(template_buf_idx, pos - template_buf_idx);
				BXDiscountControl control = new BXDiscountControl();
				#region Parse Control Tempate
				switch (tmp)
				{
					case "#AllAny#":
						control.Id = "All";
						control.TypeId = "select";
						control.Values.Add("All", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "CatalogDiscount.AdminMessage.All"));
						control.Values.Add("Any", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "CatalogDiscount.AdminMessage.Any"));
						break;
					case "#IsIsNotElement#":
						control.Id = "LogicalIs";
						control.TypeId = "select";
						control.Values.Add("Equal", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "CatalogDiscount.AdminMessage.IsElement"));
						control.Values.Add("NotEqual", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "CatalogDiscount.AdminMessage.IsNotElement"));
						break;
					case "#IsInIsNotInSection#":
						control.Id = "LogicalIs";
						control.TypeId = "select";
						control.Values.Add("IsInSection", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "CatalogDiscount.AdminMessage.IsInSection"));
						control.Values.Add("IsNotInSection", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "CatalogDiscount.AdminMessage.IsNotInSection"));
						break;
					case "#IsInIsNotInCatalog#":
						control.Id = "LogicalIs";
						control.TypeId = "select";
						control.Values.Add("Equal", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "CatalogDiscount.AdminMessage.IsInCatalog")); 
						control.Values.Add("NotEqual", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "CatalogDiscount.AdminMessage.IsNotInCatalog")); 
						break;
					case "#GroupTrueFalse#":
						control.Id = "True";
						control.TypeId = "select";
						control.Values.Add("True", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "CatalogDiscount.AdminMessage.GroupTrue")); 
						control.Values.Add("False", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "CatalogDiscount.AdminMessage.GroupFalse")); 
						break;
					case "#SumAllAny#":
						control.Id = "All";
						control.TypeId = "select";
						control.Values.Add("All", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "CatalogDiscount.AdminMessage.SumAll"));
						control.Values.Add("Any", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "CatalogDiscount.AdminMessage.SumAny"));
						break;
					// A free input field with no options; it is written as an object with empty
					// values and labels.
					case "#Input_decimal#":
						control.Id = "Input_decimal";
						control.TypeId = "input";
						break;
					case "#NumberOperators#":
						control.Id = "NumberOperators";
						control.TypeId = "select";
						control.Values.Add("Equal", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "Discount.AdminMessage.Equal")); 
						control.Values.Add("NotEqual", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "Discount.AdminMessage.NotEqual")); 
						control.Values.Add("GreaterThan", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "Discount.AdminMessage.GreaterThan")); 
						control.Values.Add("GreaterThanOrEqual", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "Discount.AdminMessage.GreaterThanOrEqual")); 
						control.Values.Add("LessThan", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "Discount.AdminMessage.LessThan")); 
						control.Values.Add("LessThanOrEqual", BXLoc.GetModuleMessage(langId, BXCatalogModuleConfiguration.Id, "Discount.AdminMessage.LessThanOrEqual")); 
						break;
					// Selector controls carry no options here, only their id and type.
					case "#ProductElementId#":
						control.Id = "ProductElementId";
						control.TypeId = "prodSelector";
						break;
					case "#ProductSectionId#":
						control.Id = "ProductSectionId";
						control.TypeId = "sectSelector";
						break;
					case "#ProductCatalogId#":
						control.Id = "ProductCatalogId";
						control.TypeId = "catalogSelector";
						break;
					// Name controls start with an empty StringValue but keep a non-string TypeId,
					// so ConditionVariantsToJSON writes them as objects, not as quoted text.
					case "#ProductElementIdName#":
						control.Id = "ProductElementIdName";
						control.TypeId = "ProductName";
						control.StringValue = "";
						break;
					case "#ProductSectionIdName#":
						control.Id = "ProductSectionIdName";
						control.TypeId = "ProductSectionName";
						control.StringValue = "";
						break;
					case "#ProductCatalogIdName#":
						control.Id = "ProductCatalogIdName";
						control.TypeId = "ProductCatalogName";
						control.StringValue = "";
						break;
					// Plain text and unknown tokens both land here. An empty segment, which occurs
					// when a token starts the remaining text, leaves Id null so no control is
					// kept.
					default:
						if (tmp.Length > 0)
						{
							control.Id = "String" + strId++;
							control.StringValue = tmp;
							control.TypeId = "string";
						}
						break;
				}
				#endregion
				// A null Id marks an empty segment; every case that sets Id also sets TypeId.
				if (control.Id != null)
					res.Add(control);
				// The next segment starts where this one ended.
				template_buf_idx = pos;
				// Reaching the end of the current text ends parsing; a template ending in a token
				// stops right after that token.
				if (pos == template.Length)
					break;
				// If the segment just emitted was the text before the token, pos moves past the
				// token so the next pass emits the token itself; e.g. a token at 2 of length 8
				// gives pos 10.
				if (pos == cap.Index)
				{
					pos = cap.Index + cap.Length;
				}
				else
				{
					// After a token, the remaining text becomes the new template and is searched
					// from index 0, so pos becomes the next token's index or the end of that text.
					template = template.Substring(template_buf_idx);
					template_buf_idx = 0;
					match = rr.Match(template);
					if (match.Captures.Count > 0)
					{
						pos = match.Captures[0].Index;
						cap = match.Captures[0];
					}
					else
					{
						pos = template.Length;
					}
				}
			}

			return res;
		}

	}
}
