/*
 * Models one link row tying a category id to a site id in table b_BlogCategoryInSite;
 * BXBlogCategory.SetSiteIds creates these rows and GetSiteIds reads their SiteId values.
 */
using System.Data;
using System.Xml.Serialization;

using Nordenex.DataLayer;

namespace Nordenex.Blog
{
	public class BXBlogCategory2Site : BXLinkedEntity<BXBlogCategory2Site, BXBlogCategory2SiteCollection, BXBlogCategory2Site.Scheme>
	{
		#region Constructors
		public BXBlogCategory2Site()
		{
		}

		public BXBlogCategory2Site(int categoryId, string siteId)
		{
			this.CategoryId = categoryId;
			this.SiteId = siteId;
		}

		/// <summary>
		/// CategoryId stays unset here, and its setter is protected, so outside code can set it
		/// only through the two-argument constructor.
		/// </summary>
		public BXBlogCategory2Site(string siteId)
		{
			this.SiteId = siteId;
		}
		#endregion

		#region Properties
		public override string ModuleId
		{
			get { return BXBlogModuleConfiguration.Id; }
		}
		public override string EntityId
		{
			get { return "BXBlogCategorySite"; }
		}
		#endregion

		#region Fields
		public int CategoryId
		{
			get { return this.GetValue<int>("CategoryId"); }
			protected set { this.SetValue("CategoryId", value); }
		}
		public string SiteId
		{
			// The value is returned through TextEncoder, so what is read may differ from what was
			// set.
			get { return this.TextEncoder.Encode(this.GetValue<string>("SiteId")); }
			set { this.SetValue("SiteId", value); }
		}
		#endregion

		public class Scheme : Nordenex.DataLayer.BXScheme<BXBlogCategory2Site.Scheme>
		{
			#region Static Constructor
			static Scheme()
			{
				SetTable("b_BlogCategoryInSite", "BlogCategoryInSite");
				AddField("CategoryId", new BXTableField("CategoryId", SqlDbType.Int, false));
				// SiteId holds at most 50 characters; the Site join below matches it to BXSite's
				// ID column.
				AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false));
				//Joins
				AddField("Site", new BXSchemeField("Site", typeof(BXSite),
					new BXSchemeFieldBase.BXAssignField(SelectField("SiteId"), "ID", "BlogCategoryInSite_Site", true)
				));
			}
			#endregion

			#region Properties
			public BXSchemeFieldBase CategoryId { get { return GetField("CategoryId"); } }
			public BXSchemeFieldBase SiteId { get { return this.GetField("SiteId"); } }
			/// <summary>
			/// Casts the Site field's scheme, which the static constructor registers as a
			/// BXSchemeField of BXSite.
			/// </summary>
			public BXSite.Scheme Site { get { return (BXSite.Scheme)((BXSchemeField)this.GetField("Site")).Scheme; } }
			#endregion
		}
	}
}
