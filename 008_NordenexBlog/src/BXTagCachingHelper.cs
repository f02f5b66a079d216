/*
 * Builds cache tags for blogs, categories, posts and comments and adds them to tag-caching scopes.
 * Id tags look like "blog:7" and "blogCategory:2", and special tags end in ":all" or ":new". To
 * find a blog's category links, the helper uses InnerBlogs. InnerBlogs is a list of every blog,
 * holding only Id and Categories, kept in application memory cache under a dependency on
 * "blog:all". PrepareForTagCaching reads blog or category ids out of a query filter and adds their
 * tags to a scope. CreateTagsForOperation maps a changed or read entity to the tags it affects,
 * sending posts and comments to their blog's tags.
 */
namespace Nordenex.Blog
{
	using System;
	using System.Data.Common;
	using System.Collections.Generic;
	using System.Data;
	using System.Web;
	using Nordenex;
	using Nordenex.Services;
	using Nordenex.DataLayer;

	internal static class BXTagCachingHelper
	{
		#region Priavte

		/// <summary>
		/// This is the key of the InnerBlogs entry in the application memory cache.
		/// </summary>
		private static string blogKey = "_BX_TAG_CACHING_HELPER_BLOGS_";
		private static readonly object blogSync = new object();
		/// <summary>
		/// Uses double-checked loading. A lock-free read serves the common case. Under blogSync the
		/// cache is read again, so threads that waited on the lock reuse the list the first thread
		/// loaded instead of each querying the database. The entry has no absolute or sliding
		/// expiration; its lifetime is tied to the "blog:all" tag dependency.
		/// </summary>
		private static BXBlogCollection InnerBlogs
		{
			get
			{
				BXBlogCollection result = BXCacheManager.MemoryCache.Application.Get(blogKey) as BXBlogCollection;
				if (result != null)
				{
					return result;
				}
				lock (blogSync)
				{
					result = BXCacheManager.MemoryCache.Application.Get(blogKey) as BXBlogCollection;
					if (result != null)
					{
						return result;
					}
					result = BXBlog.GetList(
						null,
						null,
						new BXSelect(BXBlog.Fields.Id, BXBlog.Fields.Categories),
						null
					);
					BXCacheManager.MemoryCache.Application.Insert(blogKey, result, new BXTagCachingDependency(new string[] { "blog:all" }), System.Web.Caching.Cache.NoAbsoluteExpiration, System.Web.Caching.Cache.NoSlidingExpiration);
					return result;
				}
			}
		}

		#endregion

		/// <summary>
		/// Adds the blog tag, then one tag for each category the blog is linked to. For example,
		/// blog 7 linked to categories 2 and 4 adds "blog:7", "blogCategory:2" and
		/// "blogCategory:4". If the blog is not in InnerBlogs, only "blog:7" is added.
		/// </summary>
		public static void PrepareForTagCachingByBlogId(BXTagCachingScope scope, int blogId)
		{
			if (scope == null || blogId <= 0)
			{
				return;
			}
			scope.AddTag(CreateTagByBlogId(blogId));
			BXBlog blog = InnerBlogs.Find(delegate (BXBlog x) { return x.Id == blogId; });
			if (blog != null)
			{
				BXBlog2CategoryCollection links = blog.CategoryLinks;
				if (links != null)
				{
					foreach (BXBlog2Category link in links)
					{
						PrepareForTagCachingByCategoryId(scope, link.CategoryId);
					}
				}
			}
		}

		public static void PrepareForTagCachingByCategoryId(BXTagCachingScope scope, int categoryId)
		{
			if (scope == null || categoryId <= 0)
			{
				return;
			}
			scope.AddTag(CreateTagByCategoryId(categoryId));
		}

		/// <summary>
		/// Only BXFilterItem entries that have a filterField are considered, and table and key
		/// names are matched with case-sensitive ordinal comparison. b_Blog.Id, b_BlogPost.BlogId
		/// and b_BlogComment.BlogId yield blog ids, and b_BlogCategory.Id yields category ids. Any
		/// other field adds no tag.
		/// </summary>
		public static void PrepareForTagCaching(BXTagCachingScope scope, BXFilter filter)
		{
			if (scope == null || filter == null)
			{
				return;
			}

			IBXFilterItem[] filterItems = filter.GetFilterItems();
			if (filterItems.Length == 0)
			{
				return;
			}

			BXFilterItem filterItem;
			foreach (IBXFilterItem item in filterItems)
			{
				filterItem = item as BXFilterItem;
				if (filterItem == null || filterItem.filterField == null)
				{
					continue;
				}

				if ((string.Equals(filterItem.filterField.Table, "b_Blog", StringComparison.Ordinal)
					&& string.Equals(filterItem.filterField.Key, "Id", StringComparison.Ordinal))
					|| ((string.Equals(filterItem.filterField.Table, "b_BlogPost", StringComparison.Ordinal)
					|| string.Equals(filterItem.filterField.Table, "b_BlogComment", StringComparison.Ordinal))
					&& string.Equals(filterItem.filterField.Key, "BlogId", StringComparison.Ordinal)))
				{
					int[] blogIds = ParseIds(filterItem.filterValue);
					foreach (int blogId in blogIds)
					{
						PrepareForTagCachingByBlogId(scope, blogId);
					}
					continue;
				}

				if (string.Equals(filterItem.filterField.Table, "b_BlogCategory", StringComparison.Ordinal)
					&& string.Equals(filterItem.filterField.Key, "Id", StringComparison.Ordinal))
				{
					int[] categoryIds = ParseIds(filterItem.filterValue);
					foreach (int categoryId in categoryIds)
					{
						PrepareForTagCachingByCategoryId(scope, categoryId);
					}
				}
			}
		}

		private static int[] ParseIds(object source)
		{
			if (source == null)
			{
				return new int[0];
			}
			// The string check must come before the IEnumerable check. A string is enumerable, so
			// "12" would otherwise be read as the chars '1' and '2' and converted to 49 and 50.
			string str = source as string;
			if (str != null)
			{
				if (str.Length <= 0)
				{
					return new int[0];
				}
				int value;
				if (!Int32.TryParse(str, out value))
				{
					return new int[0];
				}
				return new int[] { value };
			}
			// Each element is converted with Convert.ToInt32. An InvalidCastException stops the
			// loop and returns the ids converted so far, so {3, 5, an object that cannot be
			// converted} gives {3, 5}. Only InvalidCastException is caught, so a FormatException
			// or OverflowException from an element reaches the caller.
			System.Collections.IEnumerable enumerable = source as System.Collections.IEnumerable;
			if (enumerable != null)
			{
				List<Int32> integerStorage = new List<int>();
				try
				{
					foreach (object value in enumerable)
					{
						integerStorage.Add(Convert.ToInt32(value));
					}
				}
				catch (InvalidCastException)
				{
				}
				return integerStorage.ToArray();
			}
			// Any other scalar goes through Convert.ToInt32, so a long 9 gives {9} and a double
			// 2.6 rounds to {3}. A value that cannot be converted gives an empty array.
			int single;
			try
			{
				single = Convert.ToInt32(source);
			}
			catch (InvalidCastException)
			{
				return new int[0];
			}
			return new int[] { single };
		}

		/// <summary>
		/// Posts and comments map both All and New to "blog:all" because they have no tags of their
		/// own. Any other type or tagType, and a null type, gives an empty string.
		/// </summary>
		public static string CreateSpecialTag(BXCacheSpecialTagType tagType, Type entityType)
		{
			if (entityType == null)
			{
				return String.Empty;
			}

			if (entityType == typeof(BXBlogCategory))
			{
				if (tagType == BXCacheSpecialTagType.All)
				{
					return "blogCategory:all";
				}
				if (tagType == BXCacheSpecialTagType.New)
				{
					return "blogCategory:new";
				}
			}
			else
			{
				if (entityType == typeof(BXBlog))
				{
					if (tagType == BXCacheSpecialTagType.All)
					{
						return "blog:all";
					}
					if (tagType == BXCacheSpecialTagType.New)
					{
						return "blog:new";
					}
				}
				else
				{
					if (entityType == typeof(BXBlogPost) || entityType == typeof(BXBlogComment))
					{
						if (tagType == BXCacheSpecialTagType.All || tagType == BXCacheSpecialTagType.New)
						{
							return "blog:all";
						}
					}
				}
			}
			return String.Empty;
		}

		public static string CreateTagByCategoryId(int categoryId)
		{
			if (categoryId <= 0)
			{
				return String.Empty;
			}
			return String.Concat("blogCategory:", categoryId.ToString());
		}

		/// <summary>
		/// Returns null for a non-positive id, and callers check for it. Delete and Read give only
		/// the id tag. Create on category 3 gives "blogCategory:new", "blogCategory:all" and
		/// "blogCategory:3". Any other operation gives "blogCategory:all" and the id tag.
		/// </summary>
		public static IEnumerable<string> CreateTagsForOperationByCategoryId(BXEntity.BaseOperation operation, int categoryId)
		{
			if (categoryId <= 0)
			{
				return null;
			}
			string categoryTag = CreateTagByCategoryId(categoryId);
			if (operation == BXEntity.BaseOperation.Delete || operation == BXEntity.BaseOperation.Read)
			{
				return new string[] { categoryTag };
			}
			if (operation == BXEntity.BaseOperation.Create)
			{
				return new string[] { "blogCategory:new", "blogCategory:all", categoryTag };
			}
			return new string[] { "blogCategory:all", categoryTag };
		}

		public static string CreateTagByBlogId(int blogId)
		{
			if (blogId <= 0)
			{
				return String.Empty;
			}
			return String.Concat("blog:", blogId.ToString());
		}

		/// <summary>
		/// Read and Delete touch only the blog's own tag. Any other operation adds "blog:all", plus
		/// "blog:new" on Create, then category tags for each category linked to the blog in
		/// InnerBlogs. Each linked category adds "blogCategory:all" again, so the array can contain
		/// repeats.
		/// </summary>
		public static IEnumerable<string> CreateTagsForOperationByBlogId(BXEntity.BaseOperation operation, int blogId)
		{
			if (blogId <= 0)
			{
				return null;
			}
			string blogTag = CreateTagByBlogId(blogId);
			if (operation == BXEntity.BaseOperation.Delete || operation == BXEntity.BaseOperation.Read)
			{
				return new string[] { blogTag };
			}
			List<string> tags = new List<string>(3);
			tags.Add(blogTag);
			tags.Add("blog:all");
			if (operation == BXEntity.BaseOperation.Create)
			{
				tags.Add("blog:new");
			}
			BXBlog blog = InnerBlogs.Find(delegate (BXBlog x) { return x.Id == blogId; });
			if (blog != null)
			{
				BXBlog2CategoryCollection links = blog.CategoryLinks;
				if (links != null)
				{
					// An operation that BXEntity.IsModifierOperation reports as a modifier is
					// reduced to Update before the category tags are built. Its categories
					// therefore get the Update set ("blogCategory:all" plus their id tag) and
					// never the Create set.
					if (BXEntity.IsModifierOperation(operation))
					{
						operation = BXEntity.BaseOperation.Update;
					}
					IEnumerable<string> categoryTags;
					foreach (BXBlog2Category link in links)
					{
						categoryTags = CreateTagsForOperationByCategoryId(operation, link.CategoryId);
						if (categoryTags != null)
						{
							tags.AddRange(categoryTags);
						}
					}
				}
			}
			return tags.ToArray();
		}

		/// <summary>
		/// Categories and blogs use the operation exactly as given. A null entity, or a type that
		/// is not handled, returns null.
		/// </summary>
		public static IEnumerable<string> CreateTagsForOperation(BXEntity.BaseOperation operation, BXEntity entity)
		{
			if (entity == null)
			{
				return null;
			}
			BXBlogCategory category = entity as BXBlogCategory;
			if (category != null)
			{
				return CreateTagsForOperationByCategoryId(operation, category.Id);
			}
			BXBlog blog = entity as BXBlog;
			if (blog != null)
			{
				return CreateTagsForOperationByBlogId(operation, blog.Id);
			}
			// This runs only after the category and blog checks have failed, so the reduction to
			// Update applies only to posts and comments. A post or comment reported as a modifier
			// therefore never adds "blog:new" to its blog's tags.
			if (BXEntity.IsModifierOperation(operation))
			{
				operation = BXEntity.BaseOperation.Update;
			}
			BXBlogPost post = entity as BXBlogPost;
			if (post != null)
			{
				return CreateTagsForOperationByBlogId(operation, post.BlogId);
			}
			BXBlogComment comment = entity as BXBlogComment;
			if (comment != null)
			{
				return CreateTagsForOperationByBlogId(operation, comment.BlogId);
			}
			return null;
		}
	}
}
