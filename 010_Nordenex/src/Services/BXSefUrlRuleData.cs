/*
 * Holds one URL rewrite rule: component, path, site, match and replace expressions, helper id,
 * sort order, an ignore flag and a cached Regex. Rules are read from and written to a "rule" XML
 * element. Empty attributes and the default sort are left out on write and filled with defaults on
 * read. The nested FieldComparer sorts rules by a field named as text, and FormFilter tests a rule
 * against a BXFormFilterItem using the same field names.
 */
using System;
using System.Xml;
using Nordenex.IO;
using Nordenex.DataLayer;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Nordenex.Services
{
	internal class BXSefUrlRuleData : ICloneable
	{
		#region Constants

		private const string RuleElement = "rule";
		private const string ComponentNameAttribute = "componentName";
		private const string MatchExpressionAttribute = "matchExpression";
		private const string ReplaceExpressionAttribute = "replaceExpression";
		private const string PathAttribute = "path";
		private const string SiteIdAttribute = "siteId";
		private const string SortAttribute = "sort";
		private const string HelperIdAttribute = "helperId";
		private const string IgnoreAttribute = "ignore";
		/// <summary>
		/// Set by the constructor, used when the sort attribute is missing or not an integer, and
		/// left out on write.
		/// </summary>
		private const int DefaultSort = 100;

		#endregion

		#region Public class FieldComparer

		public class FieldComparer
			: System.Collections.Generic.IComparer<BXSefUrlRuleData>
		{
			string field;
			bool asc;
			public FieldComparer(string field, bool asc)
			{
				// The field name is lower-cased here, so callers may pass any casing. A name that
				// matches no case leaves res at 0, so every pair compares equal.
				this.field = field.ToLowerInvariant();
				this.asc = asc;
			}

			#region IComparer<BXSefUrlRuleData> Members

			/// <summary>
			/// Component name, path and site id compare ignoring case. The expressions and helper
			/// id compare with case. For Ignore, false sorts before true.
			/// </summary>
			public int Compare(BXSefUrlRuleData x, BXSefUrlRuleData y)
			{
				int res = 0;
				switch (this.field)
				{
					case "componentname":
						res = String.Compare(x.ComponentName, y.ComponentName, true);
						break;
					case "path":
						res = String.Compare(x.Path, y.Path, true);
						break;
					case "siteid":
						res = String.Compare(x.SiteId, y.SiteId, true);
						break;
					case "matchexpression":
						res = String.Compare(x.MatchExpression, y.MatchExpression);
						break;
					case "replaceexpression":
						res = String.Compare(x.ReplaceExpression, y.ReplaceExpression);
						break;
					case "id":
						res = x.Id - y.Id;
						break;
					case "sort":
						res = x.Sort - y.Sort;
						break;
					case "helperid":
						res = String.Compare(x.HelperId, y.HelperId);
						break;
					case "ignore":
						if (x.Ignore == y.Ignore) res = 0;
						else if (x.Ignore) res = 1;
						else res = -1;
						break;
				}
				// Descending order just flips the sign of the ascending result.
				return this.asc ? res : -res;
			}

			#endregion
		}

		#endregion
		#region Public class FormFilter

		/// <summary>
		/// An unknown field name makes Check return false, so such a filter excludes every rule.
		/// </summary>
		public class FormFilter
		{
			string field;
			BXFormFilterItem filter;
			public FormFilter(BXFormFilterItem item)
			{
				this.field = item.filterName.ToLowerInvariant();
				this.filter = item;
			}

			public bool Check(BXSefUrlRuleData x)
			{
				object field;
				switch (this.field)
				{
					case "componentname":
						field = x.ComponentName;
						break;
					case "path":
						field = x.Path;
						break;
					case "siteid":
						field = x.SiteId;
						break;
					case "matchexpression":
						field = x.MatchExpression;
						break;
					case "replaceexpression":
						field = x.ReplaceExpression;
						break;
					case "id":
						field = x.Id;
						break;
					case "sort":
						field = x.Sort;
						break;
					case "helperid":
						field = x.HelperId;
						break;
					case "ignore":
						field = x.Ignore;
						break;
					default:
						return false;
				}
				// Id and Sort are passed boxed as int and Ignore as bool; the other fields are
				// passed as strings.
				return this.filter.IsTrue(field);
			}
		}

		#endregion
		#region Public fields

		internal bool isAttached = false;

		public string ComponentName;
		public string Path;
		public string SiteId;
		public string MatchExpression;
		public bool Ignore;
		public string ReplaceExpression;
		public string HelperId;
		public int Id;
		public int Sort;
		/// <summary>
		/// Not written to XML. Clone copies the reference, so the copy shares this Regex instance.
		/// </summary>
		public Regex CachedRegex;

		#endregion
		#region Constructors

		/// <summary>
		/// Starts with Id -1, the default site's id (or null when there is no default site) and the
		/// default sort.
		/// </summary>
		public BXSefUrlRuleData()
		{
			this.Id = -1;
			BXSite site = BXSite.DefaultSite;
			this.SiteId = site == null ? null : site.Id;
			this.Sort = DefaultSort;
		}

		#endregion
		#region Public members

		/// <summary>
		/// A shallow copy: every field, including CachedRegex, refers to the same objects as the
		/// original.
		/// </summary>
		public BXSefUrlRuleData Clone()
		{
			return (BXSefUrlRuleData)this.MemberwiseClone();
		}

		#region Reader & writer

		/// <summary>
		/// Returns null unless the reader is on a "rule" element, with the name compared ignoring
		/// case. Only attributes are read and the reader is not advanced. Missing attributes stay
		/// null, and a missing or empty siteId keeps the constructor's default site id.
		/// </summary>
		public static BXSefUrlRuleData Read(XmlReader xml)
		{
			if (xml.NodeType != XmlNodeType.Element || !xml.Name.Equals(RuleElement, StringComparison.OrdinalIgnoreCase))
				return null;

			BXSefUrlRuleData rule = new BXSefUrlRuleData();
			rule.MatchExpression = xml.GetAttribute(MatchExpressionAttribute);
			rule.ReplaceExpression = xml.GetAttribute(ReplaceExpressionAttribute);
			rule.ComponentName = xml.GetAttribute(ComponentNameAttribute);
			rule.Path = xml.GetAttribute(PathAttribute);
			rule.HelperId = xml.GetAttribute(HelperIdAttribute);
			string siteId = xml.GetAttribute(SiteIdAttribute);
			if (!String.IsNullOrEmpty(siteId)) rule.SiteId = siteId;
			// A failed TryParse sets Sort to 0, so it is reset to the default here.
			if (!Int32.TryParse(xml.GetAttribute(SortAttribute), out rule.Sort)) rule.Sort = DefaultSort;
			// A missing or unparsable value leaves Ignore false, because TryParse writes false on
			// failure.
			Boolean.TryParse(xml.GetAttribute(IgnoreAttribute), out rule.Ignore);
			return rule;
		}

		/// <summary>
		/// Path is written as a virtual relative path via BXPath, so reading it back yields that
		/// form rather than the value held here.
		/// </summary>
		public void Write(XmlWriter xml)
		{
			xml.WriteStartElement(RuleElement);

			if (!String.IsNullOrEmpty(this.ComponentName))
				xml.WriteAttributeString(ComponentNameAttribute, this.ComponentName);

			if (!String.IsNullOrEmpty(this.Path))
				xml.WriteAttributeString(PathAttribute, BXPath.ToVirtualRelativePath(this.Path));

			if (!String.IsNullOrEmpty(this.MatchExpression))
				xml.WriteAttributeString(MatchExpressionAttribute, this.MatchExpression);

			if (!String.IsNullOrEmpty(this.ReplaceExpression))
				xml.WriteAttributeString(ReplaceExpressionAttribute, this.ReplaceExpression);

			if (!String.IsNullOrEmpty(this.SiteId))
				xml.WriteAttributeString(SiteIdAttribute, this.SiteId);

			if (this.Sort != DefaultSort)
				xml.WriteAttributeString(SortAttribute, this.Sort.ToString());

			if (!String.IsNullOrEmpty(this.HelperId))
				xml.WriteAttributeString(HelperIdAttribute, this.HelperId);

			// Written only when true, as "True", which Boolean.TryParse reads back.
			if (this.Ignore)
				xml.WriteAttributeString(IgnoreAttribute, this.Ignore.ToString());

			xml.WriteEndElement();
		}

		#endregion

		#endregion
		#region Explicit interface implementation

		object ICloneable.Clone()
		{
			return this.Clone();
		}

		#endregion
	}
}
