/*
 * Models one blog category with Id, Name, Sort and XmlId values, plus links to sites that are kept
 * in a separate table. SiteLinks loads the links once and caches them in the values dictionary
 * under "Sites". GetSiteIds reads that list, and SetSiteIds replaces it and marks the entity
 * dirty. Tag-caching members forward to BXTagCachingHelper, and the nested Scheme maps the
 * properties to columns and to the link join.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using Nordenex.DataLayer;
using Nordenex.Services;
using System.Data;

namespace Nordenex.Blog
{
	public class BXBlogCategory : BXEntity<BXBlogCategory, BXBlogCategoryCollection, BXBlogCategory.Scheme>
	{
		public BXBlogCategory()
		{
		}

		public BXBlogCategory(Nordenex.Services.Text.IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
		}

		#region Properties
		public override string ModuleId
		{
			get { return BXBlogModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "BXBlogCategory"; }
		}
		#endregion

		#region Methods
		protected override void PrepareForTagCaching(Nordenex.Services.BXTagCachingScope scope, Nordenex.DataLayer.BXFilter filter)
		{
			BXTagCachingHelper.PrepareForTagCaching(scope, filter);
		}

		public override void PrepareForTagCaching(Nordenex.Services.BXTagCachingScope scope)
		{
			// A null scope is ignored; otherwise it receives the tags built for a Read of this
			// category.
			if (scope != null)
				scope.AddTags(BXTagCachingHelper.CreateTagsForOperation(Nordenex.DataLayer.BXEntity.BaseOperation.Read, this));
		}

		protected override IEnumerable<string> CreateTagsForOperation(Nordenex.DataLayer.BXEntity.BaseOperation operation)
		{
			return BXTagCachingHelper.CreateTagsForOperation(operation, this);
		}

		public static string CreateTagById(int id)
		{
			return BXTagCachingHelper.CreateTagByCategoryId(id);
		}

		public static string CreateSpecialTag(BXCacheSpecialTagType tagType)
		{
			return BXTagCachingHelper.CreateSpecialTag(tagType, typeof(BXBlogCategory));
		}
		#endregion

		#region Fields
		public int Id
		{
			get { return this.GetValue<int>("Id"); }
			set { this.SetValue("Id", value); }
		}
		public string Name
		{
			// The getter passes the stored value through TextEncoder, so it may differ from what
			// was set; a missing Name is encoded from an empty string.
			get { return this.TextEncoder.Encode(this.GetValueOrDefault<string>("Name", string.Empty)); }
			set { this.SetValue("Name", value); }
		}
		public int Sort
		{
			get { return this.GetValueOrDefault<int>("Sort", 10); }
			set { this.SetValue("Sort", value); }
		}
		public string XmlId
		{
			get { return this.TextEncoder.Encode(this.GetValue<string>("XmlId")); }
			set { this.SetValue("XmlId", value); }
		}
		#endregion

		#region Joins
		public BXBlogCategory2SiteCollection SiteLinks
		{
			// Returns the list cached under Sites. Otherwise it runs the Sites join adapter, or
			// falls back to GetLinkedValue, and then caches the result. A null is stored but not
			// treated as cached, so the next read loads again.
			get
			{
				string prpName = @"Sites";
				object tempObj;
				BXBlogCategory2SiteCollection val = null;
				if (values.TryGetValue(prpName, out tempObj))
					val = (BXBlogCategory2SiteCollection)tempObj;
				if (val != null)
					return val;
				var adapter = Fields.CreateJoinStateAdapter("Sites");
				adapter.Parent = this;
				if (adapter.Execute())
				{
					val = new BXBlogCategory2SiteCollection();
					val.AddRange(adapter.GetResult<BXBlogCategory2Site>());
				}
				else
					val = this.GetLinkedValue<BXBlogCategory2SiteCollection>(prpName);
				values[prpName] = val;
				return val;
			}
		}

		public BXSiteCollection Sites
		{
			get
			{
				return this.GetJoinedEntityCollection<BXSite, BXSiteCollection, BXSite.Scheme, BXBlogCategory2Site, BXBlogCategory2SiteCollection, BXBlogCategory2Site.Scheme>("_BX_ORM_JOIN_SITES", "Sites/Site", "SiteId");
			}
		}
		#endregion

		#region ExtraProperties
		public string[] GetSiteIds()
		{
			BXBlogCategory2SiteCollection lnkSiteIds = this.SiteLinks;
			// No links, or a null list, give an empty array rather than null; the ids come through
			// the SiteId getter and are therefore encoded.
			if (lnkSiteIds == null || lnkSiteIds.Count == 0)
				return new string[0];

			string[] tempList = new string[lnkSiteIds.Count];
			for (int i = 0; i < lnkSiteIds.Count; ++i)
				tempList[i] = lnkSiteIds[i].SiteId;
			return tempList;
		}

		public void SetSiteIds(string[] siteIds)
		{
			if (siteIds == null)
				throw new ArgumentNullException("siteIds");

			// The existing list is cleared and refilled, so the links are replaced, not appended.
			BXBlogCategory2SiteCollection tempLnk = this.SiteLinks;
			if (tempLnk == null)
			{
				tempLnk = new BXBlogCategory2SiteCollection();
				values["Sites"] = tempLnk;
			}
			else
				tempLnk.Clear();

			// Id is read once, so the links take the Id held at call time; duplicate ids each make
			// a link, e.g. {"s1","s1"} gives two.
			int tempCatId = this.Id;
			foreach (string item in siteIds)
				tempLnk.Add(new BXBlogCategory2Site(tempCatId, item));
			this.IsDirty = true;
			// The entry keyed by the name that Sites passes to GetJoinedEntityCollection is
			// dropped along with the old links.
			values.Remove("_BX_ORM_JOIN_SITES");
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Runs the stored procedure on the caller's connection and transaction, so its changes
		/// commit or roll back with that transaction.
		/// </summary>
		protected override void DeleteAdditionalEntities(Nordenex.DataLayer.BXSqlConnection con, Nordenex.DataLayer.BXSqlTransaction tran)
		{
			using (BXSqlCommand tempCmd = new BXSqlCommand("BlogCategory_DeleteBlogInCategory", con, tran))
			{
				tempCmd.CommandType = CommandType.StoredProcedure;
				tempCmd.AddParameter("@CategoryId", SqlDbType.Int, this.Id);
				tempCmd.ExecuteNonQuery();
			}
		}
		#endregion

		public class Scheme : BXScheme<BXBlogCategory.Scheme>
		{
			#region Static Constructor
			static Scheme()
			{
				SetTable("b_BlogCategory", "BlogCategory");
				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 256, false));
				// Sort's column default of 10 matches the fallback in the Sort property; the Sites
				// join matches BXBlogCategory2Site.CategoryId to this table's ID column.
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 10));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
				//joins
				AddField("Sites", new BXLinkedField<BXBlogCategory2Site, BXBlogCategory2SiteCollection, BXBlogCategory2Site.Scheme>("Sites", BXBlogCategory2Site.Fields.CategoryId, "ID", new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "CategoryId", "CS", false)));
			}
			#endregion

			#region Properties
			public BXSchemeFieldBase Id { get { return this.GetField("Id"); } }
			public BXSchemeFieldBase Name { get { return this.GetField("Name"); } }
			public BXSchemeFieldBase Sort { get { return this.GetField("Sort"); } }
			public BXSchemeFieldBase XmlId { get { return this.GetField("XmlId"); } }
			public BXBlogCategory2Site.Scheme Sites { get { return (BXBlogCategory2Site.Scheme)((BXLinkedField)this.GetField("Sites")).Scheme; } }
			#endregion
		}
	}
}
