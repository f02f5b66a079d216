/*
 * Routes platform event commands to blog-specific handlers and exposes the module's localized
 * strings. The listener attributes name the events the module subscribes to, and ReceiveMessage
 * matches each incoming action against those same strings before calling a private handler.
 * Handlers report back by appending results to the command rather than returning them. User and
 * site deletions remove blog data inside the transaction carried by the command, and a new user
 * gets a blog user record when none exists. Every GetMessage and GetMessageRaw overload funnels
 * into the three-argument GetMessage, which picks the module-wide or a file-specific lookup and
 * HTML-encodes by default.
 */
namespace Nordenex.Blog
{
	using System;
	using System.Web;
	using System.Web.UI;
	using Nordenex.DataLayer;
	using Nordenex.DataTypes;
	using Nordenex.Modules;
	using Nordenex.Security;
	using Nordenex.Services;
	using Nordenex;
	using Nordenex.CommunicationUtility.Rating;
	using Nordenex.Services.Rating;

	/// <summary>
	/// Each attribute subscribes the module to one event name, and ReceiveMessage compares against
	/// these exact strings, so a listener added here needs a matching branch there; an unmatched
	/// action is accepted silently and adds no result.
	/// </summary>
	[
	BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", "Blog"),
	BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsSubscribe", "Blog"),
	BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsEdit", "Blog"),
	BXModuleAsEventListener("Nordenex.CommunicationUtility.OnCreateRatingVoting", "Blog"),
	BXModuleAsEventListener("Nordenex.Main.OnBuildRatableEntityInfos", "Blog"),
	BXModuleAsEventListener("Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes", "Blog"),
	BXModuleAsEventListener("Nordenex.Main.User.OnDelete", "Blog"),
	BXModuleAsEventListener("Nordenex.Main.Site.OnDelete", "Blog"),
	BXModuleAsEventListener("Nordenex.Main.User.OnAfterCreate", "Blog"),
	BXModuleAsEventListener("Nordenex.Search.ProvideFilter", "Blog")
	]
	public class BXBlogModule : BXModule
	{
		public override string ModuleId
		{
			get
			{
				// The same Id is the module key that GetMessage uses for module-wide localization
				// lookups.
				return BXBlogModuleConfiguration.Id;
			}
		}


		public override string Name
		{
			get
			{
				return BXBlogModuleConfiguration.Name;
			}
		}


		public override string Description
		{
			get
			{
				return BXBlogModuleConfiguration.Description;
			}
		}


		public override BXModuleInstaller GetInstaller()
		{
			// A fresh installer bound to this module instance is created on every call.
			return new BXBlogModuleInstaller(this);
		}


		/// <summary>
		/// Returns at once on a null command; otherwise exactly one branch runs, and an action
		/// matching none of them leaves the command without any result from this module.
		/// </summary>
		public override void ReceiveMessage(BXCommand command)
		{
			if (command == null)
				return;

			// Both the action and each event name are upper-cased before an ordinal comparison, so
			// matching ignores case.
			string actionUpper = command.Action.ToUpper();

			//### Обработка команд ###//
			if (string.Equals(actionUpper, "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu".ToUpper(), StringComparison.Ordinal))
			{
				// Still reported as Success when GetAdminMenu returns an empty collection because
				// the current user lacks permission.
				command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Success, this.GetAdminMenu()));
			}
			else if (string.Equals(actionUpper, "Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes".ToUpper(), StringComparison.Ordinal))
			{
				this.CreateEventTypes(command);
			}
			else if (string.Equals(actionUpper, "Nordenex.Main.Site.OnDelete".ToUpper(), StringComparison.Ordinal))
			{
				this.HandleSiteDeletion(command);
			}
			else if (string.Equals(actionUpper, "Nordenex.Main.User.OnAfterCreate".ToUpper(), StringComparison.Ordinal))
			{
				this.HandleUserCreation(command);
			}
			else if (string.Equals(actionUpper, "Nordenex.Main.User.OnDelete".ToUpper(), StringComparison.Ordinal))
			{
				this.HandleUserDeletion(command);
			}
			else if (string.Equals(actionUpper, "Nordenex.Search.ProvideFilter".ToUpper(), StringComparison.Ordinal))
			{
				this.HandleSearchProvideFilter(command);
			}
			else if (string.Equals(actionUpper, "Nordenex.Main.OnGlobalOptionsSubscribe".ToUpper(), StringComparison.Ordinal))
			{
				// Options subscription answers with the settings title, while the edit event below
				// answers with the path of the control that renders the settings.
				command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Success, BXBlogModuleConfiguration.ModuleSettingsTitle));
			}
			else if (string.Equals(actionUpper, "Nordenex.Main.OnGlobalOptionsEdit".ToUpper(), StringComparison.Ordinal))
			{
				command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Success, "~\\nordenex\\modules\\blog\\Options.ascx"));
			}
			else if (string.Equals(actionUpper, "Nordenex.CommunicationUtility.OnCreateRatingVoting".ToUpper(), StringComparison.Ordinal))
			{
				this.HandleRatingVotingCreation(command);
			}
			else if (string.Equals(actionUpper, "Nordenex.Main.OnBuildRatableEntityInfos".ToUpper(), StringComparison.Ordinal))
			{
				this.HandleBuildRatableEntityInfos(command);
			}
		}


		/// <summary>
		/// HTML-encodes the message; use GetMessageRaw when the text is not going into HTML.
		/// </summary>
		public static string GetMessage(string key)
		{
			return BXBlogModule.GetMessage(null, key, true);
		}
		/// <summary>
		/// Возвращает локализованную строку модуля.
		/// </summary>
		/// <remarks>Экранирование HTML-данных не выполняется.</remarks>
		/// <param name="key">Ключ строки.</param>
		/// <returns>Локализованная строка.</returns>
		public static string GetMessageRaw(string key)
		{
			return BXBlogModule.GetMessage(null, key, false);
		}
		public static string GetMessage(string key, bool htmlEncode)
		{
			return BXBlogModule.GetMessage(null, key, htmlEncode);
		}
		/// <summary>
		/// Возвращает локализованную строку из заданного файла локализации.
		/// </summary>
		/// <param name="file">Относительный путь к файлу локализации от папки модуля.</param>
		/// <param name="key">Ключ строки.</param>
		/// <returns>Локализованная строка.</returns>
		public static string GetMessage(string file, string key)
		{
			return BXBlogModule.GetMessage(file, key, true);
		}
		/// <summary>
		/// Возвращает локализованную строку из заданного файла локализации.
		/// </summary>
		/// <remarks>Экранирование HTML-данных не выполняется.</remarks>
		/// <param name="file">Относительный путь к файлу локализации от папки модуля.</param>
		/// <param name="key">Ключ строки.</param>
		/// <returns>Локализованная строка.</returns>
		public static string GetMessageRaw(string file, string key)
		{
			return BXBlogModule.GetMessage(file, key, false);
		}
		/// <summary>
		/// Rejects a null or empty key with ArgumentException. Without a file, the module-wide
		/// message for the key is read; with a file, the file path is appended to the module Path
		/// and the key is read from that file. A missing or empty message yields string.Empty,
		/// never null. With htmlEncode set, "&lt;b&gt;" comes back as "&amp;lt;b&amp;gt;".
		/// </summary>
		public static string GetMessage(string file, string key, bool htmlEncode)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentException("Is not defined!", "key");

			string message = string.IsNullOrEmpty(file) ? BXLoc.GetModuleMessage(BXBlogModuleConfiguration.Id, key) : BXLoc.GetMessage(BXBlogModuleConfiguration.Path + file, key);
			if (string.IsNullOrEmpty(message))
				return string.Empty;

			if (!htmlEncode)
				return message;

			return HttpUtility.HtmlEncode(message);
		}


		public BXAdminMenuItemCollection GetAdminMenu()
		{
			BXAdminMenuItemCollection itemCollection = new BXAdminMenuItemCollection();

			// Users without the AdminManagement operation get an empty collection, so no blog
			// entries appear in their admin menu.
			if (!BXPrincipal.Current.IsCanOperate(BXBlog.Operations.AdminManagement))
				return itemCollection;

			// The root item hangs under the services section; each child below names "menu_blog"
			// as its parent, so renaming this id means updating every child.
			BXAdminMenuItem blogMenuItem = new BXAdminMenuItem("menu_blog", BXBlogModuleConfiguration.MenuItemBlogTitle, "/nordenex/admin/BlogIndex.aspx", "global_menu_services");
			blogMenuItem.ModuleId = "Blog";
			blogMenuItem.Icon = "blog_menu_icon";
			blogMenuItem.PageIcon = "blog_page_icon";
			itemCollection.Add(blogMenuItem);

			BXAdminMenuItem blogListMenuItem = new BXAdminMenuItem("menu_blog_list", BXBlogModuleConfiguration.MenuItemBlogListTitle, "/nordenex/admin/BlogList.aspx", "menu_blog", new string[] { "/nordenex/admin/BlogEdit.aspx" }, 10, false, "Blog");
			itemCollection.Add(blogListMenuItem);

			BXAdminMenuItem blogCategoryListMenuItem = new BXAdminMenuItem("menu_blog_category_list", BXBlogModuleConfiguration.MenuItemBlogCategoryListTitle, "/nordenex/admin/BlogCategoryList.aspx", "menu_blog", new string[] { "/nordenex/admin/BlogCategoryEdit.aspx" }, 15, false, "Blog");
			itemCollection.Add(blogCategoryListMenuItem);

			BXAdminMenuItem blogCommentListMenuItem = new BXAdminMenuItem("menu_blog_comment_list", BXBlogModuleConfiguration.MenuItemBlogCommentListTitle, "/nordenex/admin/BlogCommentList.aspx", "menu_blog", new string[] { "/nordenex/admin/BlogCategoryEdit.aspx" }, 20, false, "Blog");
			itemCollection.Add(blogCommentListMenuItem);

			BXAdminMenuItem blogCustomFieldListMenuItem = new BXAdminMenuItem("menu_blog_custom_field_list", BXBlogModuleConfiguration.MenuItemBlogCustomFieldListTitle, "/nordenex/admin/BlogCustomFieldList.aspx", "menu_blog", new string[] { }, 25, false, "Blog");
			itemCollection.Add(blogCustomFieldListMenuItem);

			return itemCollection;
		}


		// ### Обработка событий ### //
		private void CreateEventTypes(BXCommand command)
		{
			// For each event type id, for example "X", the mail event type gets the name key
			// "EventType.X.Name", the description key "EventType.X.Description" and the event
			// "Nordenex.Blog.X".
			foreach (string eventTypeId in BXBlogModuleConfiguration.GetEventTypes())
			{
				BXMailEventType mailEventType = new BXMailEventType(eventTypeId);
				mailEventType.ModuleId = "Blog";
				mailEventType.NameLid = "EventType." + eventTypeId + ".Name";
				mailEventType.DescriptionLid = "EventType." + eventTypeId + ".Description";
				mailEventType.Events.Add("Nordenex.Blog." + eventTypeId);
				// Registration happens once per configured event type id, in the order
				// GetEventTypes yields them.
				BXMailEventTypeManager.Register(mailEventType);
			}

			// A single Success result is added after the loop, including when no event types are
			// configured.
			command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Success));
		}


		private void HandleSiteDeletion(BXCommand command)
		{
			object entityObject;
			// A missing Entity parameter, or one that is not a site, ends the handler without
			// adding any result.
			if (!command.Parameters.TryGetValue("Entity", out entityObject))
				return;

			BXSite site = entityObject as BXSite;
			if (site == null)
				return;

			try
			{
				// The helper wraps the transaction passed with the command, so this delete joins
				// the caller's unit of work.
				using (BXSqlTransactionHelper transactionHelper = new BXSqlTransactionHelper(command.Parameters.Get<BXSqlTransaction>("Transaction")))
				{
					// Removes only category-to-site bindings for the deleted site; the categories
					// themselves are kept.
					BXBlogCategory2Site.Delete(new BXFilter(new BXFilterItem(BXBlogCategory2Site.Fields.SiteId, BXSqlFilterOperators.Equal, site.Id)), transactionHelper.Connection, transactionHelper.Transaction);

					transactionHelper.Commit();
				}

				command.AddCommandResult("BXBlogCategory2Site", BXCommandResultType.Success);
			}
			catch (Exception exception)
			{
				// The exception is not rethrown; it is reported as an Error result carrying a
				// localized message and the exception itself.
				command.AddCommandResult("BXBlogCategory2Site", new BXCommandResult(BXCommandResultType.Error, "BXBlogCategory2Site.OnDelete.Error", GetMessage("BXBlogCategory2Site.OnSiteDelete.Error"), exception));
			}
		}


		private void HandleUserDeletion(BXCommand command)
		{
			object entityObject;
			if (!command.Parameters.TryGetValue("Entity", out entityObject))
				return;

			BXUser user = entityObject as BXUser;
			if (user == null)
				return;

			BXQueryParams queryParams = new BXQueryParams();
			// The caller's transaction is used for the reads below as well, so they see the same
			// data the later deletes act on.
			queryParams.Transaction = command.Parameters.Get<BXSqlTransaction>("Transaction");

			try
			{
				// When the user never had a blog user record, the handler returns with no result
				// and none of the user's comments, posts or blogs are touched.
				BXBlogUser blogUser = BXBlogUser.GetById(user.UserId);
				if (blogUser == null)
					return;

				// All three lists are loaded before the transaction helper opens, so the deletes
				// below iterate over a fixed snapshot.
				BXBlogCommentCollection blogComments = BXBlogComment.GetList(new BXFilter(new BXFilterItem(BXBlogComment.Fields.AuthorId, BXSqlFilterOperators.Equal, user.UserId)), null, null, queryParams);
				BXBlogPostCollection blogPosts = BXBlogPost.GetList(new BXFilter(new BXFilterItem(BXBlogPost.Fields.AuthorId, BXSqlFilterOperators.Equal, user.UserId)), null, null, queryParams);
				BXBlogCollection blogs = BXBlog.GetList(new BXFilter(new BXFilterItem(BXBlog.Fields.OwnerId, BXSqlFilterOperators.Equal, user.UserId)), null, null, queryParams);


				using (BXSqlTransactionHelper transactionHelper = new BXSqlTransactionHelper(queryParams.Transaction))
				{
					// Deletion runs from the most dependent records up: comments, then posts, then
					// blogs, and the blog user record last, so nothing the user owns outlives that
					// record. A failure anywhere skips Commit and lands in the catch.
					foreach (BXBlogComment blogComment in blogComments)
						blogComment.Delete(transactionHelper.Connection, transactionHelper.Transaction);

					foreach (BXBlogPost blogPost in blogPosts)
						blogPost.Delete(transactionHelper.Connection, transactionHelper.Transaction);

					foreach (BXBlog blog in blogs)
						blog.Delete(transactionHelper.Connection, transactionHelper.Transaction);

					blogUser.Delete(transactionHelper.Connection, transactionHelper.Transaction);
					transactionHelper.Commit();
				}



				command.AddCommandResult("BXBlogUser", BXCommandResultType.Success);
			}
			catch (Exception exception)
			{
				// Like the site handler, failures are reported on the command as an Error result
				// instead of propagating.
				command.AddCommandResult("BXBlogUser", new BXCommandResult(BXCommandResultType.Error, "BXBlogUser.OnDelete.Error", GetMessage("BXBlogUser.OnSiteDelete.Error"), exception));
			}
		}


		private void HandleUserCreation(BXCommand command)
		{
			object entityObject;
			if (!command.Parameters.TryGetValue("Entity", out entityObject))
				return;

			BXUser user = entityObject as BXUser;
			if (user == null)
				return;

			try
			{
				// Creation is idempotent: an existing blog user record ends the handler with no
				// result.
				BXBlogUser blogUser = BXBlogUser.GetById(user.UserId);
				if (blogUser != null)
					return;

				blogUser = new BXBlogUser();
				// The blog user shares its id with the platform user, which is how GetById above
				// and the deletion handler find it.
				blogUser.Id = user.UserId;
				blogUser.Create();

				command.AddCommandResult("BXBlogUser", BXCommandResultType.Success);
			}
			catch
			{
				// Any failure is reported as Ignored rather than Error, and the exception is
				// discarded.
				command.AddCommandResult("BXBlogUser", BXCommandResultType.Ignored);
			}
		}


		private void HandleSearchProvideFilter(BXCommand command)
		{
			// Describes the blog search filter as name/value pairs; name and systemName both use
			// the unencoded "Filter.Blogs" text.
			BXParamsBag<string> blogFilter = new BXParamsBag<string>();
			BXCommandResult blogFilterCommandResult = new BXCommandResult(BXCommandResultType.Success, blogFilter);
			blogFilter.Add("id", "blog");
			blogFilter.Add("name", BXBlogModule.GetMessageRaw("Filter.Blogs"));
			blogFilter.Add("systemName", BXBlogModule.GetMessageRaw("Filter.Blogs"));
			blogFilter.Add("moduleId", "blog");
			// The result is keyed by the dictionary's current count, so with two results already
			// present it is stored under "2".
			command.CommandResultDictionary.Add(command.CommandResultDictionary.Count.ToString(), blogFilterCommandResult);
		}


		private void HandleRatingVotingCreation(BXCommand command)
		{
			//Предварительные проверки
			if (command == null)
				throw new ArgumentNullException("command");

			BXRatedItem ratedItem;
			int id;

			//Получение параметров из команды
			if (!command.Parameters.TryGetValue("RatedItem", out ratedItem) || ratedItem == null || !ratedItem.TryGetIdentityAsInt32(out id) || id <= 0)
				return;

			// Type names are compared ordinally and case-sensitively; a type other than BLOG,
			// BLOGPOST or BLOGCOMMENT adds nothing.
			if (string.Equals(ratedItem.TypeName, "BLOG", StringComparison.Ordinal))
			{
				BXFilter blogFilter = new BXFilter(new BXFilterItem(BXBlog.Fields.Id, BXSqlFilterOperators.Equal, id));
				// Only OwnerId is selected, since the owner is the only value needed for the
				// binding; the first matching row is used.
				BXBlogCollection blogs = BXBlog.GetList(blogFilter, null, new BXSelect(BXBlog.Fields.OwnerId), new BXQueryParams(new BXPagingOptions(0, 1)));
				BXBlog blog = null;
				if (blogs.Count > 0)
					blog = blogs[0];
				if (blog != null)
				{
					// A blog's rating is bound to its owner as a USER item; a missing blog adds no
					// results.
					BXRatedItem bindedRatedItem = new BXRatedItem("USER", blog.OwnerId.ToString());
					// Two results go out together: the binding of the rated item to the user, and
					// a group total for that user under the type name "BLOG".
					command.AddCommandResult("RatingVotingBindingInfo", new BXCommandResult(BXCommandResultType.Success, new BXRatingVotingBindingInfo(ratedItem, new BXRatingVotingBindingInfo(bindedRatedItem))));
					command.AddCommandResult("RatingVotingGroupTotalInfo", new BXCommandResult(BXCommandResultType.Success, new BXRatingVotingGroupTotalInfo(bindedRatedItem, "BLOG")));
				}
			}
			else if (string.Equals(ratedItem.TypeName, "BLOGPOST", StringComparison.Ordinal))
			{
				BXFilter blogPostFilter = new BXFilter(new BXFilterItem(BXBlogPost.Fields.Id, BXSqlFilterOperators.Equal, id));
				BXBlogPostCollection postBlogPosts = BXBlogPost.GetList(blogPostFilter, null, new BXSelect(BXBlogPost.Fields.Id, BXBlogPost.Fields.AuthorId), new BXQueryParams(new BXPagingOptions(0, 1)));
				BXBlogPost blogPost = null;
				if (postBlogPosts.Count > 0)
					blogPost = postBlogPosts[0];
				if (blogPost != null)
				{
					// For a post the rating goes to its author; for example, post 15 written by
					// user 7 yields the bound item ("USER", "7") and a group total under
					// "BLOGPOST".
					BXRatedItem bindedRatedItem = new BXRatedItem("USER", blogPost.AuthorId.ToString());
					command.AddCommandResult("RatingVotingBindingInfo", new BXCommandResult(BXCommandResultType.Success, new BXRatingVotingBindingInfo(ratedItem, new BXRatingVotingBindingInfo(bindedRatedItem))));
					command.AddCommandResult("RatingVotingGroupTotalInfo", new BXCommandResult(BXCommandResultType.Success, new BXRatingVotingGroupTotalInfo(bindedRatedItem, "BLOGPOST")));
				}
			}
			else if (string.Equals(ratedItem.TypeName, "BLOGCOMMENT", StringComparison.Ordinal))
			{
				BXFilter blogCommentsFilter = new BXFilter(new BXFilterItem(BXBlogComment.Fields.Id, BXSqlFilterOperators.Equal, id));
				BXBlogCommentCollection blogComments = BXBlogComment.GetList(blogCommentsFilter, null, new BXSelect(BXBlogComment.Fields.Id, BXBlogComment.Fields.AuthorId), new BXQueryParams(new BXPagingOptions(0, 1)));
				BXBlogComment blogComment = null;
				if (blogComments.Count > 0)
					blogComment = blogComments[0];
				if (blogComment != null)
				{
					// Comments follow the same pattern as posts, binding to the comment's author
					// and grouping totals under "BLOGCOMMENT".
					BXRatedItem bindedRatedItem = new BXRatedItem("USER", blogComment.AuthorId.ToString());
					command.AddCommandResult("RatingVotingBindingInfo", new BXCommandResult(BXCommandResultType.Success, new BXRatingVotingBindingInfo(ratedItem, new BXRatingVotingBindingInfo(bindedRatedItem))));
					command.AddCommandResult("RatingVotingGroupTotalInfo", new BXCommandResult(BXCommandResultType.Success, new BXRatingVotingGroupTotalInfo(bindedRatedItem, "BLOGCOMMENT")));
				}
			}
		}


		private void HandleBuildRatableEntityInfos(BXCommand command)
		{
			//Предварительные проверки
			if (command == null)
				throw new ArgumentNullException("command");

			//Обработка
			command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Success, Rating.BXBlogRatableTypeInfo.Current));
		}
	}
}
