using System;
using System.Collections.Generic;
using Nordenex.Blog;
using Nordenex.DataLayer;
using Xunit;

namespace Nordenex.Tests
{
	// Blogs on the stand-in: posts, comments, counters, feeds and the blog's indexing.
	public partial class CommunityDatabaseTests
	{
		// A blog of the given owner in a new category of the given name.
		internal static BXBlog NewBlog(int ownerId, string slug)
		{
			BXBlogCategory category = new BXBlogCategory { Name = "Category " + slug, Sort = 10 };
			category.Create();
			BXBlog blog = new BXBlog { Name = "Blog " + slug, Slug = slug, OwnerId = ownerId, Active = true };
			blog.SetCategoryIds(new[] { category.Id });
			blog.Create();
			return blog;
		}

		internal static BXBlogPost NewPost(BXBlog blog, int authorId, string title, string content, bool published)
		{
			BXBlogPost post = new BXBlogPost { BlogId = blog.Id, AuthorId = authorId, Title = title, Content = content, IsPublished = published, DatePublished = DateTime.Now };
			post.Create();
			return post;
		}

		// The blog as the database holds it (GetById keeps blogs in the application's cache).
		internal static BXBlog Blog(int id)
		{
			return BXBlog.GetList(new BXFilter(new BXFilterItem(BXBlog.Fields.Id, BXSqlFilterOperators.Equal, id)), null)[0];
		}

		[Fact]
		public void BlogPostsAndCommentsKeepTheCountersOfBlogAndPost()
		{
			string result = site.Host.Run(() =>
			{
				int owner = NewUser("blog-owner"), reader = NewUser("blog-reader");
				BXBlog blog = NewBlog(owner, "first");
				BXBlogPost first = NewPost(blog, owner, "First", "[b]Hi[/b] <script>alert(1)</script>\n[url=javascript:alert(1)]x[/url]", true);
				BXBlogPost draft = NewPost(blog, owner, "Draft", "text", false);
				BXBlogComment comment = new BXBlogComment { BlogId = blog.Id, AuthorId = reader, Content = "Nice" };
				comment.SetValue("PostId", first.Id);
				comment.Create();
				BXBlogPost.IncrementViewCount(first.Id);

				List<string> r = new List<string>();
				BXBlog stored = Blog(blog.Id);
				BXBlogPost storedFirst = BXBlogPost.GetById(first.Id);
				r.Add(stored.Categories[0].Name + " posts=" + stored.PostCount + " comments=" + stored.CommentCount
					+ " post.comments=" + storedFirst.CommentCount + " views=" + storedFirst.ViewCount + " user.posts=" + BXBlogUser.GetById(owner).PostCount);
				r.Add(new BXBlogPostChain().Process(storedFirst.Content));

				draft.IsPublished = true;
				draft.Update();
				r.Add("published=" + BXBlogPost.GetList(new BXFilter(new BXFilterItem(BXBlogPost.Fields.Blog.Id, BXSqlFilterOperators.Equal, blog.Id),
					new BXFilterItem(BXBlogPost.Fields.IsPublished, BXSqlFilterOperators.Equal, true)), null).Count + " blog.posts=" + Blog(blog.Id).PostCount);

				first.Delete();
				stored = Blog(blog.Id);
				r.Add("after delete: posts=" + stored.PostCount + " comments=" + stored.CommentCount + " rows=" + BXBlogComment.GetList(null, null).Count);
				return string.Join("\n", r.ToArray());
			});
			System.IO.File.WriteAllText("/tmp/commtests_result.txt", result);
			Assert.Equal("", result);
		}
	}
}
