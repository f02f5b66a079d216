/*
 * Maps one row of the b_Blog table to a blog entity with typed properties, joins to the owner,
 * settings and category links, and hooks into the base entity's save and delete cycle. Saving
 * first checks that the owner is set and has a blog user record, then stores the joined settings
 * with the blog's id. Deleting removes syndication, posts and settings in the same transaction.
 * After an update, a changed slug is passed to search, and a change to Active or IndexContent
 * schedules BlogIndexSynchronizer. That agent reindexes the blog's published posts in batches of
 * 50. GetById keeps loaded blogs, and misses, in the application memory cache.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.Blog
{
	/// <summary>
	/// Сущность блога.
	/// </summary>
	public class BXBlog : BXEntity<BXBlog, BXBlogCollection, BXBlog.Scheme>
	{
		#region System implementation

		public override string ModuleId
		{
			get { return BXBlogModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "Blog"; }
		}

		/// <summary>
		/// Rejects the entry when OwnerId is zero or negative. Otherwise it makes sure a blog user
		/// record exists for the owner before the base checks run. An exception from EnsureCreated
		/// becomes an error status that keeps the exception as its inner exception, so the save
		/// stops without throwing.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			int ownerId = this.OwnerId;
			if (ownerId <= 0)
			{
				return new BXModifyStatus(BXModifyStatusResult.Error,
					new Exception(BXBlogModule.GetMessage("Blog.VerificationError.OwnerIsNoAssigned")));
			}

			try
			{
				BXBlogUser.EnsureCreated(ownerId);
			}
			catch (Exception x)
			{
				return new BXModifyStatus(BXModifyStatusResult.Error,
					new Exception(BXBlogModule.GetMessage("VerificationError.BlogUserPresenceCheck"), x));
			}

			return base.VerifyEntry();
		}

		/// <summary>
		/// При создании сущности создает дочерние сущности (настройки блога).
		/// </summary>
		protected override void CreateAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		{
			// Settings are read straight from the value bag under the join key, so only a settings
			// object assigned through the Settings setter is saved here. A null value means the
			// blog is created without a settings row.
			BXBlogSettings settings = this.GetValue(BXBlog.Scheme.Join.BXBlogSettings) as BXBlogSettings;
			if (settings == null)
				return;

			// The Settings setter leaves BlogId untouched while the blog is new, so the settings
			// get the blog's id only at this point, inside the same connection and transaction.
			settings.BlogId = this.Id;
			settings.Save(con, tran);
		}

		/// <summary>
		/// При обновлении сущности обновляет дочерние сущности (настройки блога).
		/// </summary>
		protected override void UpdateAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		{
			BXBlogSettings settings = this.GetValue(BXBlog.Scheme.Join.BXBlogSettings) as BXBlogSettings;
			if (settings == null)
				return;

			if (settings.BlogId != this.Id)
				settings.BlogId = this.Id;

			settings.Save(con, tran);
		}

		/// <summary>
		/// При удалении сущности удаляем дочерние сущности: блог - записи в блоге.
		/// </summary>
		protected override void DeleteAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
		{
			// All three deletes run on the caller's connection and transaction, so a failure in
			// any of them is handled together with the blog delete.
			BXBlogSyndication.Delete(this.Id, con, tran);
			BXBlogPost.Delete(this.Id, con, tran);
			BXBlogSettings.Delete(this.Id, con, tran);
		}

		/// <summary>
		/// Does nothing unless Id is in the value bag. If Slug is also present, the search module
		/// gets the blog id as item group and the slug as its first parameter. If Active or
		/// IndexContent is present, an agent is saved with only BlogId and a start time of now.
		/// Without PostId, the synchronizer treats that run as a fresh start.
		/// </summary>
		protected override void UpdateAfterSuccess()
		{
			object id;
			if (this.Values.TryGetValue(Scheme.Join.Id, out id))
			{
				object slug;
				if (this.Values.TryGetValue(Scheme.Join.Slug, out slug))
				{
					#region BXCommand "Nordenex.Search.UpdateContentParameters"
					var command = new BXCommand("Nordenex.Search.UpdateContentParameters");
					command.AddP("moduleId", "blog");
					command.AddP("itemGroup", id)
						.AddP("newParam1", slug);
					command.Send();

					#endregion
				}

				// если были изменения в параметрах, влияющих на наполнение индекса, 
				// запустим агента синхронизации и реиндексации
				if (this.Values.ContainsKey(Scheme.SqlBlog.IndexContent)
					|| this.Values.ContainsKey(Scheme.SqlBlog.Active))
				{
					BXSchedulerAgent agent = new BXSchedulerAgent();
					agent.SetClassNameAndAssembly(typeof(BlogIndexSynchronizer));
					agent.Parameters.Add("BlogId", id);
					agent.StartTime = DateTime.Now;
					agent.Save();
				}
			}
		}

		protected override string CustomFieldsKey
		{
			get { return BXBlogModuleConfiguration.BlogCustomFieldEntityId; }
		}

		/// <summary>
		/// Ignores the id and always returns the same blog custom-field key, so every blog shares
		/// one custom-field definition set.
		/// </summary>
		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return BXBlogModuleConfiguration.BlogCustomFieldEntityId;
		}

		protected override void PrepareForTagCaching(BXTagCachingScope scope, BXFilter filter)
		{
			BXTagCachingHelper.PrepareForTagCaching(scope, filter);
		}

		/// <summary>
		/// A null scope is ignored. Otherwise the scope gets the tags that an update of this blog
		/// would invalidate.
		/// </summary>
		public override void PrepareForTagCaching(BXTagCachingScope scope)
		{
			if (scope != null)
				scope.AddTags(BXTagCachingHelper.CreateTagsForOperation(BaseOperation.Update, this));
		}

		protected override IEnumerable<string> CreateTagsForOperation(BXEntity.BaseOperation operation)
		{
			return BXTagCachingHelper.CreateTagsForOperation(operation, this);
		}

		public static string CreateSpecialTag(BXCacheSpecialTagType tagType)
		{
			return BXTagCachingHelper.CreateSpecialTag(tagType, typeof(BXBlog));
		}

		public static string CreateTagById(int id)
		{
			return Nordenex.Blog.BXTagCachingHelper.CreateTagByBlogId(id);
		}
		#endregion

		/// <summary>
		/// New blogs start with DateCreated and DateLastPosted equal to the same current local
		/// time. DateLastPosted has no public setter, so these constructors are the only place in
		/// this class that assigns it.
		/// </summary>
		public BXBlog()
		{
			DateTime dt = DateTime.Now;
			this.SetValue(Scheme.Join.DateCreated, dt);
			this.SetValue(Scheme.Join.DateLastPosted, dt);
		}

		public BXBlog(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
			DateTime dt = DateTime.Now;
			this.SetValue(Scheme.Join.DateCreated, dt);
			this.SetValue(Scheme.Join.DateLastPosted, dt); 
		}
	 
		/// <summary>
		/// Уникальный код блога.
		/// </summary>
		public int Id
		{
			get { return this.GetValueOrDefault<int>(Scheme.Join.Id, 0); }
			set { this.SetValue(Scheme.Join.Id, value); }
		}

		/// <summary>
		/// Имя блога.
		/// </summary>
		public string Name
		{
			// The raw value is stored as given and encoded only when read through the entity's
			// text encoder. A missing name reads as an empty string.
			get { return this.TextEncoder.Encode(this.GetValueOrDefault<string>(Scheme.Join.Name, String.Empty)); }
			set { this.SetValue(Scheme.Join.Name, value); }
		}

		/// <summary>
		/// Описание блога.
		/// </summary>
		public string Description
		{
			get { return this.TextEncoder.Encode(this.GetValueOrDefault<string>(Scheme.Join.Description, String.Empty)); }
			set { this.SetValue(Scheme.Join.Description, value); }
		}

		/// <summary>
		/// Slugs may hold only ASCII letters, digits and hyphens, with at least one character. For
		/// example, "my-blog-2" matches and "my_blog" does not. Length is not checked here, but the
		/// column holds 128 characters.
		/// </summary>
		private static readonly Regex sRxSlug = new Regex(@"^[a-zA-Z\-\d]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

		/// <summary>
		/// Регулярное выражение, описывающее формат кода блога (Slug).
		/// </summary>
		public static Regex SlugRegex
		{
			get { return sRxSlug; }
		}

		/// <summary>
		/// Код блога.
		/// </summary>
		public string Slug
		{
			get { return this.GetValue<string>(Scheme.Join.Slug); }
			// The setter throws ArgumentException for null, empty or non-matching values, so a bad
			// slug is rejected before it reaches the value bag.
			set
			{
				if (String.IsNullOrEmpty(value))
					throw new ArgumentException("Slug value can not be empty!");

				if (!sRxSlug.IsMatch(value))
					throw new ArgumentException(String.Format("Value '{0}' contains not allowed characters!", value));

				this.SetValue(Scheme.Join.Slug, value);
			}
		}

		/// <summary>
		/// Код блога.
		/// </summary>
		public string Code
		{
			// Code is an alias for Slug, and setting it goes through the same validation.
			get { return this.Slug; }
			set { this.Slug = value; }
		}

		public bool Active
		{
			// A blog without a stored value counts as active. In the same way, Sort falls back to
			// 10, the same default the scheme gives the column.
			get { return this.GetValueOrDefault<bool>(Scheme.Join.Active, true); }
			set { this.SetValue(Scheme.Join.Active, value); }
		}

		public DateTime DateCreated
		{
			get { return this.GetValue<DateTime>(Scheme.Join.DateCreated); }
			set { this.SetValue(Scheme.Join.DateCreated, value); }
		}

		public DateTime DateLastPosted
		{
			get { return this.GetValue<DateTime>(Scheme.Join.DateLastPosted); }
		}

		public int PostCount
		{
			get { return this.GetValueOrDefault<int>(Scheme.Join.PostCount, 0); }
		}

		public int CommentCount
		{
			get { return this.GetValueOrDefault<int>(Scheme.Join.CommentCount, 0); }
		}

		public bool NotifyOfComments
		{
			get { return this.GetValueOrDefault<bool>(Scheme.Join.NotifyOfComments, false); }
			set { this.SetValue(Scheme.Join.NotifyOfComments, value); }
		}

		/// <summary>
		/// Сортировка
		/// </summary>
		public int Sort
		{
			get { return this.GetValueOrDefault<int>(Scheme.Join.Sort, 10); }
			set { this.SetValue(Scheme.Join.Sort, value); }
		}

		public string XmlId
		{
			// Unlike Name, there is no fallback to an empty string, so a missing value is passed
			// to the encoder as whatever GetValue returns.
			get { return this.TextEncoder.Encode(this.GetValue<string>(Scheme.Join.XmlId)); }
			set { this.SetValue(Scheme.Join.XmlId, value); }
		}

		public BXBlogIndexContentMode IndexContent
		{
			get
			{
				return this.GetValueOfEnumOrDefault<BXBlogIndexContentMode>(Scheme.Join.IndexContent, BXBlogIndexContentMode.All, false);
			}
			set { this.SetValue(Scheme.Join.IndexContent, value); }
		}

		public BXBlog2CategoryCollection CategoryLinks
		{
			get
			{
				// Returns the link collection cached in the value bag when it is present and not
				// null. Otherwise it loads the links through a join adapter, or through the base
				// linked-value lookup when the adapter does not execute, and caches the result.
				// Later calls, including SetCategoryIds, therefore work on the same collection
				// instance.
				const string key = Scheme.Join.Categories;

				object value;
				BXBlog2CategoryCollection result = null;
				if (this.values.TryGetValue(key, out value))
				{
					result = (BXBlog2CategoryCollection)value;
				}

				if (result != null)
					return result;

				IBXJoinedEntityAdapter adapter = Fields.CreateJoinStateAdapter(key);
				adapter.Parent = this;
				if (adapter.Execute())
				{
					result = new BXBlog2CategoryCollection();
					result.AddRange(adapter.GetResult<BXBlog2Category>());
				}
				else
				{
					result = base.GetLinkedValue<BXBlog2CategoryCollection>(key);
				}

				this.values[key] = result;

				return result;
			}
		}

		public BXBlogCategoryCollection Categories
		{
			get
			{
				// Category entities are reached through the link entities: the join path is
				// Categories/Category, matched on CategoryId. The result is cached under the
				// _BX_ORM_JOIN_CATEGORIES key, which SetCategoryIds clears.
				return this.GetJoinedEntityCollection<BXBlogCategory, BXBlogCategoryCollection, BXBlogCategory.Scheme,
					BXBlog2Category, BXBlog2CategoryCollection, BXBlog2Category.Scheme>(
					Scheme.Join.BXBlogCategories,
					Scheme.Join.Categories + "/Category",
					"CategoryId");
			}
		}

		/// <summary>
		/// Returns an empty array when there are no links. Otherwise the ids follow the order of
		/// the link collection, and duplicates are kept.
		/// </summary>
		public int[] GetCategoryIds()
		{
			BXBlog2CategoryCollection categories = this.CategoryLinks;
			if (categories == null || categories.Count == 0)
				return new int[0];

			int[] result = new int[categories.Count];
			for (int i = 0; i < categories.Count; i++)
				result[i] = categories[i].CategoryId;

			return result;
		}

		/// <summary>
		/// Replaces all links with one new link per given id, reusing the cached collection when
		/// there is one. An empty array leaves the blog with no links, and duplicate ids give
		/// duplicate links. The entity is marked dirty, and the cached joined categories are
		/// dropped so that Categories reloads from the new links.
		/// </summary>
		public void SetCategoryIds(int[] categoryIds)
		{
			if (categoryIds == null)
				throw new ArgumentNullException("categoryIds");

			BXBlog2CategoryCollection categories = this.CategoryLinks;
			if (categories == null)
			{
				categories = new BXBlog2CategoryCollection();
				this.values[Scheme.Join.Categories] = categories;
			}
			else
			{
				categories.Clear();
			}

			int blogId = this.Id;
			foreach (int categoryId in categoryIds)
			{
				categories.Add(new BXBlog2Category(blogId, categoryId));
			}

			this.IsDirty = true;
			this.values.Remove(Scheme.Join.BXBlogCategories);
		}

		public int OwnerId
		{
			get { return this.GetValue<int>(Scheme.SqlBlog.OwnerId); }
			set
			{
				// The cached Owner is removed whenever the id changes, so the next read of Owner
				// joins on the new id.
				this.SetValue(Scheme.SqlBlog.OwnerId, value, true);
				this.values.Remove(Scheme.Join.Owner);
			}
		}

		public BXBlogUser Owner
		{
			get { return GetJoinedEntity<BXBlogUser, BXBlogUserCollection, BXBlogUser.Scheme>(Scheme.Join.Owner, Scheme.Join.Owner, Scheme.SqlBlog.OwnerId); }
		}

		private static readonly string itemCacheKey = "_BX_BLOG_";
		private static object itemSync = new object();
		/// <summary>
		/// For id 42 the key is "_BX_BLOG_42_".
		/// </summary>
		private static string GetItemCacheKey(int id)
		{
			return itemCacheKey + id.ToString() + "_";
		}
		/// <summary>
		/// Ids of zero or below return null without touching the cache. Loading uses double-checked
		/// locking: the cache is read without the lock, then read again under one shared lock
		/// before querying, so concurrent misses for any id lead to at most one query at a time.
		/// </summary>
		public static BXBlog GetById(int id)
		{
			if (id <= 0)
			{
				return null;
			}

			string cacheKey = GetItemCacheKey(id);
			BXBlog result = BXCacheManager.MemoryCache.Application.Get(cacheKey) as BXBlog;
			if (result == null)
			{
				lock (itemSync)
				{
					result = BXCacheManager.MemoryCache.Application.Get(cacheKey) as BXBlog;
					if (result == null)
					{
						BXBlogCollection data = GetList
						(
							new BXFilter(new BXFilterItem(Fields.Id, BXSqlFilterOperators.Equal, id)),
							null,
							null,
							new BXQueryParams(BXPagingOptions.Top(1))
						);

						result = data.Count > 0 ? data[0] : null;

						// A missing blog is cached as a plain object placeholder, so the cached
						// item is never null. The `as BXBlog` cast on read turns the placeholder
						// back into null. The entry depends on the blog's tag ("blog:<id>"), so
						// the blog's changes, which invalidate that tag, evict it.
						BXCacheManager.MemoryCache.Application.Insert
						(
							cacheKey,
							result ?? new object(),
							new BXTagCachingDependency(new[] { CreateTagById(id) }),
							System.Web.Caching.Cache.NoAbsoluteExpiration,
							System.Web.Caching.Cache.NoSlidingExpiration,
							System.Web.Caching.CacheItemPriority.Low,
							null
						);
					}
				}
			}

			// This runs on cache hits as well as misses, so an enclosing tag-caching scope always
			// records its dependency on this blog.
			if (BXTagCachingManager.IsTagCachingEnabled())
			{
				BXTagCachingScope scope = BXTagCachingManager.GetCurrentCachingScope();
				if (scope != null)
					BXTagCachingHelper.PrepareForTagCachingByBlogId(scope, id);
			}

			return result;
		}

		public static BXBlog GetBySlug(string slug)
		{
			return GetBySlug(slug, null, null, null);
		}

		/// <summary>
		/// Combines slug equality with any extra filter items and returns the first row, or null
		/// when none match. Unlike GetById, this lookup is not cached and does not register caching
		/// tags.
		/// </summary>
		public static BXBlog GetBySlug(string slug, IEnumerable<IBXFilterItem> filter, BXSelect select, IBXTextEncoder textEncoder)
		{
			BXFilter f = new BXFilter();

			f.Add(new BXFilterItem(Fields.Slug, BXSqlFilterOperators.Equal, slug));

			if (filter != null)
			{
				foreach (IBXFilterItem fi in filter)
				{
					f.Add(fi);
				}
			}

			BXBlogCollection blogs = GetList(f, null, select, null, textEncoder);

			return blogs.Count != 0 ? blogs[0] : null;
		}

		/// <summary>
		/// Throws for ids of zero or below. Otherwise it runs the Blog_SynchronizeBlog stored
		/// procedure on the caller's connection and transaction.
		/// </summary>
		internal static void SynchronizeBlog(int blogId, BXSqlConnection con, BXSqlTransaction tran)
		{
			if (blogId <= 0)
				throw new ArgumentOutOfRangeException("blogId");

			using (BXSqlCommand cmd = new BXSqlCommand("Blog_SynchronizeBlog", con).InTransaction(tran))
			{
				cmd.CommandType = CommandType.StoredProcedure;

				cmd.AddParameter("@BlogId", SqlDbType.Int, blogId);

				cmd.ExecuteNonQuery();
			}
		}

		public BXBlogSettings Settings
		{
			// The getter joins the settings on the blog's Id and caches them under the
			// _BX_ORM_JOIN_SETTINGS key. The setter writes that key, and CreateAdditionalEntities
			// and UpdateAdditionalEntities read it from there.
			get { return GetJoinedEntity<BXBlogSettings, BXBlogSettingsCollection, BXBlogSettings.Scheme>(Scheme.Join.BXBlogSettings, Scheme.Join.Settings, Scheme.Join.Id); }
			set 
			{
				if (value != null && !this.IsNew)
					value.BlogId = this.Id;

				this.SetValue(Scheme.Join.BXBlogSettings, value);
			}
		}

		/// <summary>
		/// SqlBlog holds the column names and Join holds the keys used in the value bag and in
		/// field lookups. Most pairs are spelled the same, but the id is "ID" as a column and "Id"
		/// as a key.
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			public static class SqlBlog
			{
				public const string Id = "ID";
				public const string Name = "Name";
				public const string Description = "Description";
				public const string OwnerId = "OwnerId";
				public const string Active = "Active";
				public const string DateCreated = "DateCreated";
				public const string DateLastPosted = "DateLastPosted";
				public const string PostCount = "PostCount";
				public const string CommentCount = "CommentCount";
				public const string Slug = "Slug";
				public const string Sort = "Sort";
				public const string XmlId = "XmlId";
				public const string IndexContent = "IndexContent";
				public const string NotifyOfComments = "NotifyOfComments";
			}

			public static class Join
			{
				public const string Id = "Id";
				public const string Name = "Name";
				public const string Description = "Description";
				public const string Active = "Active";
				public const string DateCreated = "DateCreated";
				public const string DateLastPosted = "DateLastPosted";
				public const string PostCount = "PostCount";
				public const string CommentCount = "CommentCount";
				public const string Slug = "Slug";
				public const string Sort = "Sort";
				public const string XmlId = "XmlId";
				public const string IndexContent = "IndexContent";
				public const string NotifyOfComments = "NotifyOfComments";
				public const string Categories = "Categories";
				public const string BXBlogCategories = "_BX_ORM_JOIN_CATEGORIES";
				public const string BXBlogSettings = "_BX_ORM_JOIN_SETTINGS";
				public const string Settings = "Settings";
				public const string Owner = "Owner";
			}

			static Scheme()
			{
				SetTable("b_Blog", "Blog");

				AddField(Join.Id, new BXTableField(SqlBlog.Id, SqlDbType.Int, 0, false, true, true));
				AddField(Join.Name, new BXTableField(SqlBlog.Name, SqlDbType.NVarChar, 256, false));
				AddField(Join.Description, new BXTableField(SqlBlog.Description, SqlDbType.NVarChar, 2048, true));
				// OwnerId is registered under its column name, not a Join key, so the OwnerId
				// property and the Owner join both look it up by SqlBlog.OwnerId.
				AddField(SqlBlog.OwnerId, new BXTableField(SqlBlog.OwnerId, SqlDbType.Int, false));
				AddField(Join.Active, new BXTableField(SqlBlog.Active, SqlDbType.Bit, false, true));
				AddField(Join.DateCreated, new BXTableField(SqlBlog.DateCreated, SqlDbType.DateTime, false));
				AddField(Join.DateLastPosted, new BXTableField(SqlBlog.DateLastPosted, SqlDbType.DateTime, false));
				AddField(Join.PostCount, new BXTableField(SqlBlog.PostCount, SqlDbType.Int, false, 0));
				AddField(Join.CommentCount, new BXTableField(SqlBlog.CommentCount, SqlDbType.Int, false, 0));
				AddField(Join.Slug, new BXTableField(SqlBlog.Slug, SqlDbType.NVarChar, 128, false));
				AddField(Join.Sort, new BXTableField(SqlBlog.Sort, SqlDbType.Int, false, 10));
				AddField(Join.XmlId, new BXTableField(SqlBlog.XmlId, SqlDbType.VarChar, 256, true));
				AddField(SqlBlog.IndexContent, new BXTableField(SqlBlog.IndexContent, SqlDbType.Int, false, BXBlogIndexContentMode.All));
				AddField(Join.NotifyOfComments, new BXTableField(SqlBlog.NotifyOfComments, SqlDbType.Bit, false, false));

				// Links join on the blog id to BlogId under the alias BC, and the owner joins
				// OwnerId to ID under BO. Settings use a left join under BST, so blogs without a
				// settings row are still selected.
				AddField(Join.Categories, new BXLinkedField<BXBlog2Category, BXBlog2CategoryCollection, BXBlog2Category.Scheme>(
					Join.Categories, BXBlog2Category.Fields.BlogId, SqlBlog.Id,
					new BXSchemeFieldBase.BXAssignField(SelectField(Join.Id), "BlogId", "BC", false)
					));
				AddField(Join.Owner, new BXSchemeField(Join.Owner, typeof(BXBlogUser),
					new BXSchemeFieldBase.BXAssignField(SelectField(SqlBlog.OwnerId), "ID", "BO", false)));
				AddField(Join.Settings,
					new BXSchemeField(Join.Settings, typeof(BXBlogSettings),
						new BXSchemeFieldBase.BXAssignField(SelectField(Join.Id), "BlogId", "BST", false, BXSchemeJoinType.Left)));
			}

			public BXSchemeFieldBase Id
			{
				get { return this.GetField(Join.Id); }
			}

			public BXSchemeFieldBase Name
			{
				get { return this.GetField(Join.Name); }
			}

			public BXSchemeFieldBase Description
			{
				get { return this.GetField(Join.Description); }
			}

			/// <summary>
			/// Unlike the other field accessors, this one is internal, so outside code cannot build
			/// filters on the owner column through Scheme.
			/// </summary>
			internal BXSchemeFieldBase OwnerId
			{
				get { return this.GetField(SqlBlog.OwnerId); }
			}

			public BXSchemeFieldBase Active
			{
				get { return this.GetField(Join.Active); }
			}

			public BXSchemeFieldBase DateCreated
			{
				get { return this.GetField(Join.DateCreated); }
			}

			public BXSchemeFieldBase DateLastPosted
			{
				get { return this.GetField(Join.DateLastPosted); }
			}

			public BXSchemeFieldBase PostCount
			{
				get { return this.GetField(Join.PostCount); }
			}

			public BXSchemeFieldBase CommentCount
			{
				get { return this.GetField(Join.CommentCount); }
			}

			public BXSchemeFieldBase Slug
			{
				get { return this.GetField(Join.Slug); }
			}

			/// <summary>
			/// Code returns the same Slug field, matching the Code alias on the entity.
			/// </summary>
			public BXSchemeFieldBase Code
			{
				get { return this.GetField(Join.Slug); }
			}

			public BXSchemeFieldBase NotifyOfComments
			{
				get { return this.GetField(Join.NotifyOfComments); }
			}

			public BXSchemeFieldBase Sort
			{
				get { return this.GetField(Join.Sort); }
			}

			public BXSchemeFieldBase XmlId
			{
				get { return this.GetField(Join.XmlId); }
			}

			public BXSchemeFieldBase IndexContent
			{
				get { return this.GetField(Join.IndexContent); }
			}

			public BXBlog2Category.Scheme Categories
			{
				get { return (BXBlog2Category.Scheme)((BXLinkedField)this.GetField(Join.Categories)).Scheme; }
			}

			public BXBlogUser.Scheme Owner
			{
				get { return (BXBlogUser.Scheme)((BXSchemeField)this.GetField(Join.Owner)).Scheme; }
			}

			public BXBlogSettings.Scheme Settings
			{
				get { return (BXBlogSettings.Scheme)((BXSchemeField)this.GetField(Join.Settings)).Scheme; }
			}
		}

		public static class Operations
		{
			/// <summary>
			/// Builds a new array on each call with all 13 operation names, so callers may change
			/// it without affecting others.
			/// </summary>
			public static string[] GetNames()
			{
				return new[] { Blogging, BlogPublicView, PostComment, OwnCommentDelete, CommentDelete, OwnBlogCommentDelete, PostDelete, PostEdit, BlogApprove, UserIPView, AdminManagement, FilteredHtmlWrite, ContentSyndication };
			}

			public static readonly string Blogging = "BlogBlogging";

			public static readonly string BlogPublicView = "BlogPublicView";

			public static readonly string PostComment = "BlogPostComment";

			public static readonly string OwnCommentDelete = "BlogOwnCommentDelete";

			public static readonly string CommentDelete = "BlogCommentDelete";

			public static readonly string OwnBlogCommentDelete = "BlogOwnBlogCommentDelete";

			public static readonly string PostDelete = "BlogPostDelete";

			public static readonly string PostEdit = "BlogPostEdit";

			public static readonly string BlogApprove = "BlogApprove";

			public static readonly string UserIPView = "BlogUserIpView";

			public static readonly string AdminManagement = "BlogAdminManagement";

			public static readonly string FilteredHtmlWrite = "BlogFilteredHtmlWrite";

			public static readonly string ContentSyndication = "BlogContentSyndication";
		}

		public class BlogIndexSynchronizer : IBXAgentExecutor
		{
			/// <summary>
			/// Batch size for IndexBatch. A full batch of exactly this many posts is also the
			/// signal that more may follow.
			/// </summary>
			private const int Selection = 50;

			#region Implementation of IBXAgentExecutor

			/// <summary>
			/// Without a positive BlogId, the agent deletes itself. A PostId of zero or more means
			/// a scan is under way, so the next batch is indexed. On a fresh run for an active blog
			/// with indexing enabled, a full scan starts only when the search service answers that
			/// nothing is indexed yet. An unknown or positive answer ends the agent. A missing,
			/// inactive or non-indexed blog has its content deleted from search.
			/// </summary>
			public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
			{
				int blogId = parameters.GetInt("BlogId");
				if (blogId <= 0)
				{
					// не указан код блога. невозможно продолжить.
					agent.Delete();
					return false;
				}

				int postId = parameters.GetInt("PostId", -1);

				// уже в процессе сканирования - просто обрабатываем следующую партию
				if (postId >= 0)
				{
					return IndexBatch(agent, blogId, postId);
				}

				// проверяем, что блог требует индексации
				BXBlog blog = BXBlog.GetById(blogId);
				if (blog != null && blog.Active && blog.IndexContent != BXBlogIndexContentMode.Nothing)
				{
					bool? hasContent = this.HasContent(blog.Id);
					// For example, HasContent returning false leads to IndexBatch(agent, blogId,
					// 0). Returning null, when no handler succeeded, or true deletes the agent
					// without reindexing.
					if (!hasContent.HasValue || hasContent.Value)
					{
						// в индексе есть сообщения из этого блога - 
						// вместо удаления из индекса можно указать только 
						// Active = false, но проверка наличия в индексе стоит 
						// как минимум одного вызова веб-сервиса
						agent.Delete();
						return false;
					}

					return IndexBatch(agent, blogId, 0);
				}

				// пытаемся удалить, даже если в индекса уже ничего нет
				// количество вызовов сервиса то же, что и в предыдущем случае
				new BXCommand("Nordenex.Search.DeleteContent")
					.AddP("moduleId", "blog")
					.AddP("itemGroup", blogId.ToString())
					.Send();

				agent.Delete();
				return false;
			}

			/// <summary>
			/// Selects the blog's published posts with ids greater than postId, where 0 means no
			/// lower bound, in ascending id order, up to Selection of them. Each post is indexed
			/// with one shared cache. A full batch stores the last id as PostId and asks for
			/// another run now. A shorter batch deletes the agent. For example, 120 posts are
			/// indexed in runs of 50, 50 and 20. With exactly 100, a third run finds no posts and
			/// ends.
			/// </summary>
			private static bool IndexBatch(BXSchedulerAgent agent, int blogId, int postId)
			{
				// собираем партию сообщений
				BXFilter filter = new BXFilter();
				filter.Add(new BXFilterItem(BXBlogPost.Fields.Blog.Id, BXSqlFilterOperators.Equal, blogId));
				if (postId > 0)
				{
					filter.Add(new BXFilterItem(BXBlogPost.Fields.Id, BXSqlFilterOperators.Greater, postId));
				}
				filter.Add(new BXFilterItem(BXBlogPost.Fields.IsPublished, BXSqlFilterOperators.Equal, true));

				BXBlogPostCollection posts = BXBlogPost.GetList(
					filter,
					new BXOrderBy(new BXOrderByPair(BXBlogPost.Fields.Id, BXOrderByDirection.Asc)),
					null,
					new BXQueryParams(new BXPagingOptions(0, Selection)),
					BXTextEncoder.EmptyTextEncoder
				);

				BXBlogPost.IndexingCache cache = new BXBlogPost.IndexingCache(null);
				foreach (BXBlogPost entity in posts)
				{
					BXBlogPost.IndexContent(entity, cache, null);
				}

				if (posts.Count == Selection)
				{
					// в выборку попало ровно столько сообщений, 
					// сколько было запрошено, значит надо продолжить
					agent.Parameters["PostId"] = posts[Selection - 1].Id;
					agent.StartTime = DateTime.Now;
					return true;
				}
				else
				{
					agent.Delete();
					return false;
				}
			}

			/// <summary>Есть ли в индексе сообщения из этого блога?</summary>
			private bool? HasContent(int blogId)
			{
				BXCommand command = new BXCommand("Nordenex.Search.HasContent");
				command.AddP("moduleId", "blog");
				command.AddP("itemGroup", blogId.ToString());
				command.Send();

				foreach (BXCommandResult result in command.CommandResultDictionary.Values)
				{
					if (result.CommandResult == BXCommandResultType.Success)
						return (bool)result.Result;
				}

				return null;
			}
			#endregion
		}
	}
}
