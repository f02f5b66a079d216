/*
 * Connects the forum to the platform: each listener attribute subscribes the module to one named
 * event. ReceiveMessage lowercases the action and hands the command to a matching handler, which
 * writes its outcome back into the command's results. The user and site deletion handlers clear
 * this module's subscriptions, content and bindings through the caller's transaction. The rating
 * handler links a vote on a topic or post to that item's author. All GetMessage overloads end in
 * the four-argument form, which chooses the module's message set or a file under the module path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Net.Mail;

using Nordenex;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Services.Rating;
using Nordenex.Services.Text;
using Nordenex.UI;

namespace Nordenex.Forum
{
	public enum BXForumPostChainStyle
	{
		Forum,
		Blog,
	}
	public enum BXForumNewPostEmailType
	{
		NewTopic,
		NewPost,
	}
	#region Модуль

	/// <summary>
	/// Each attribute subscribes the module to one event by name. ReceiveMessage matches that name
	/// only in lowercase, so an event added here also needs a lowercase case label there, or it is
	/// received and ignored.
	/// </summary>
	[BXModuleAsEventListener("Nordenex.Main.Site.OnDelete", "forum")]
	[BXModuleAsEventListener("Nordenex.Main.User.OnDelete", "forum")]
	[BXModuleAsEventListener("Nordenex.CommunicationUtility.OnCreateRatingVoting", "forum")]
	[BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", "forum")]
	[BXModuleAsEventListener("Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes", "forum")]
	[BXModuleAsEventListener("Nordenex.Main.User.GetProfileExtensionProviders", "forum")]
	[BXModuleAsEventListener("Nordenex.Main.User.OnAfterCreate", "forum")]
	[BXModuleAsEventListener(BXForumModuleConfiguration.ConstantEventNameSearchProvideFilter, "forum")]
	public class BXForumModule : BXModule
	{
		#region Методы и свойства

		/// <summary>
		/// Возвращает идентификатор этого модуля.
		/// </summary>
		public override string ModuleId { get { return BXForumModuleConfiguration.Id; } }

		public override string Name { get { return BXForumModuleConfiguration.Name; } }
		public override string Description { get { return BXForumModuleConfiguration.Description; } }

		public override BXModuleInstaller GetInstaller()
		{
			return new BXForumModuleInstaller(this);
		}

		/// <summary>
		/// Passing a null file makes the four-argument overload read from the module's own message
		/// set, without HTML encoding.
		/// </summary>
		public static string GetMessage(string key)
		{
			// Тут в принципе не важно, это сообщение из модуля, поэтому путь вычислить можно.
			return GetMessage(null, key, false);
		}
		public static string GetMessage(string key, bool encode)
		{
			// Тут в принципе не важно, это сообщение из модуля, поэтому путь вычислить можно.
			return GetMessage(null, key, encode);

		}
		public static string GetMessage(string file, string key)
		{
			return GetMessage(file, key, false);
		}

		/// <summary>
		/// An empty key also throws ArgumentNullException, not only null. A null or empty file
		/// selects the module message by key; otherwise the file is appended to the module Path.
		/// With encode set, the looked-up text is HTML-encoded before it is returned.
		/// </summary>
		public static string GetMessage(string file, string key, bool encode)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");
			string message = string.IsNullOrEmpty(file) ? BXLoc.GetModuleMessage(BXForumModuleConfiguration.Id, key) : BXLoc.GetMessage(BXForumModuleConfiguration.Path + file, key);
			if (encode)
				message = HttpUtility.HtmlEncode(message);
			return message;
		}

		public override void ReceiveMessage(BXCommand command)
		{
			// The action is lowercased with the invariant culture, so every case label must be
			// lowercase. An action with no matching label adds no result at all.
			switch (command.Action.ToLowerInvariant())
			{
				// отдает список страниц
				case "nordenex.modules.bxadminmenumanager.onbuildadminmenu":
					command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Success, GetAdminMenu()));
					break;
				case "nordenex.main.user.getprofileextensionproviders":
					command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Success, BXForumProfileProvider.Instance));
					break;
				case "nordenex.main.user.onaftercreate":
					OnUserCreate(command);
					break;
				case "nordenex.main.user.ondelete":
					OnUserDelete(command);
					break;
				case "nordenex.main.site.ondelete":
					OnSiteDelete(command);
					break;
				case "nordenex.search.providefilter":
					OnSearchProvideFilter(command);
					break;
				case "nordenex.modules.bxsystemevents.registermaileventtypes":
					OnCreateEventTypes(command);
					break;
				case "nordenex.communicationutility.oncreateratingvoting":
					OnRatingVotingCreation(command);
					break;
			}
		}

		/// <summary>
		/// Does nothing unless the "Entity" parameter exists, is a BXUser and has no forum user
		/// with the same id yet, so a repeated event creates no duplicate. On success the result
		/// key carries the id, for example "BXForumUser15". On failure the key is plain
		/// "BXForumUser" and the exception is not rethrown.
		/// </summary>
		private void OnUserCreate(BXCommand command)
		{
			if (!command.Parameters.TryGetValue("Entity", out object value))
				return;
			if (value is BXUser user && BXForumUser.GetById(user.UserId) == null)
			{
				try
				{
					BXForumUser forumUser = new BXForumUser();
					forumUser.Id = user.UserId;
					forumUser.Create();
					command.AddCommandResult("BXForumUser" + forumUser.Id, BXCommandResultType.Success);
				}
				catch (Exception)
				{
					command.AddCommandResult("BXForumUser", BXCommandResultType.Error);
				}
			}
		}

		private void OnUserDelete(BXCommand command)
		{
			if (!command.Parameters.TryGetValue("Entity", out object value))
				return;
			if (value is BXUser user)
			{
				try
				{
					// сначала подписки (эти ссылаются на форум, топик, юзер).
					using (BXSqlConnection connection = new BXSqlConnection())
					{
						connection.Open();
						BXSqlCommand command1 = connection.CreateCommand();
						command1.CommandType = CommandType.Text;
						command1.CommandText = "DELETE FROM b_ForumSubscription WHERE SubscriberId = @SubscriberId;";
						command1.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SubscriberId", SqlDbType.Int, user.UserId));
						command1.ExecuteNonQuery();
					}
					// теперь топики, посты и сам пользователь форума.
					using (BXSqlTransactionHelper helper = new BXSqlTransactionHelper(command.Parameters.Get<BXSqlTransaction>("Transaction")))
					{
						BXForumTopicCollection topics = BXForumTopic.GetList(new BXFilter(new BXFilterItem(BXForumTopic.Fields.AuthorId, BXSqlFilterOperators.Equal, user.UserId)), null);
						foreach (BXForumTopic item in topics)
						{
							item.Delete(helper.Connection, helper.Transaction);
						}
						BXQueryParams parameters = new BXQueryParams();
						parameters.Transaction = helper.Transaction;
						BXForumPostCollection posts = BXForumPost.GetList(new BXFilter(new BXFilterItem(BXForumPost.Fields.AuthorId, BXSqlFilterOperators.Equal, user.UserId)), null, null, parameters);
						foreach (BXForumPost item in posts)
						{
							item.Delete(helper.Connection, helper.Transaction);
						}
						BXForumUserCollection users = BXForumUser.GetList(new BXFilter(new BXFilterItem(BXForumUser.Fields.Id, BXSqlFilterOperators.Equal, user.UserId)), null, null, parameters);
						// The filter is on the forum user's Id, so at most the first match is
						// deleted. A user who never got a forum row simply has nothing deleted
						// here.
						BXForumUser forumUser = users.Count > 0 ? users[0] : null;
						if (forumUser != null)
						{
							forumUser.Delete(helper.Connection, helper.Transaction);
						}
						helper.Commit();
					}
					command.AddCommandResult("BXForumUser" + user.UserId, BXCommandResultType.Success);
				}
				catch (Exception exc)
				{
					command.AddCommandResult("BXForumUser", new BXCommandResult(BXCommandResultType.Error, "BXForumUser.OnDelete.Error", BXForumModule.GetMessage("ForumUser.OnUserDelete.Error"), exc));
				}
			}
		}

		/// <summary>
		/// Runs only for a BXSite entity. The subscription delete and the removal of forum-to-site
		/// bindings share one transaction and are committed together after both have run.
		/// </summary>
		private void OnSiteDelete(BXCommand command)
		{
			if (!command.Parameters.TryGetValue("Entity", out object value))
				return;
			BXSite site = value as BXSite;
			if (site == null)
				return;
			// нужно удалить все подписки и привязки форумов к сайту
			try
			{
				using (BXSqlTransactionHelper helper = new BXSqlTransactionHelper(command.Parameters.Get<BXSqlTransaction>("Transaction")))
				{
					using (var sqlCommand = helper.CreateCommand("DELETE FROM b_ForumSubscription WHERE SiteId = @SiteId;"))
					{
						sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SiteId", SqlDbType.NVarChar, site.Id));
						sqlCommand.ExecuteNonQuery();
					}
					BXForum.BXForumSite.Delete(new BXFilter(new BXFilterItem(BXForum.BXForumSite.Fields.SiteId, BXSqlFilterOperators.Equal, site.Id)), helper.Connection, helper.Transaction);
					helper.Commit();
				}
				command.AddCommandResult("BXForumSite", BXCommandResultType.Success);
			}
			catch (Exception exc)
			{
				command.AddCommandResult("BXForumSite", new BXCommandResult(BXCommandResultType.Error, "BXForumSite.OnDelete.Error", BXForumModule.GetMessage("ForumSite.OnSiteDelete.Error"), exc));
			}
		}

		/// <summary>
		/// This handler does not use AddCommandResult. It stores the filter under the current
		/// result count as a string key, so with two results already present the key is "2". Name
		/// and systemName use the same message, and moduleId is the lowercased module id.
		/// </summary>
		private void OnSearchProvideFilter(BXCommand command)
		{
			BXParamsBag<string> filter = new BXParamsBag<string>();
			BXCommandResult result = new BXCommandResult(BXCommandResultType.Success, filter);
			filter.Add("id", "forum");
			filter.Add("name", GetMessage("Filter.Forums", false));
			filter.Add("systemName", GetMessage("Filter.Forums", false));
			filter.Add("moduleId", BXForumModuleConfiguration.Id.ToLowerInvariant());
			command.CommandResultDictionary.Add(command.CommandResultDictionary.Count.ToString(), result);
		}
		/// <summary>
		/// Обработчик регистрирует типы событий, генерируемых модулем.
		/// </summary>
		/// <param name="command"></param>
		private void OnCreateEventTypes(BXCommand command)
		{
			// For the event type "ForumNewPost" this registers the localisation keys
			// "EventType.ForumNewPost.Name" and "EventType.ForumNewPost.Description", plus the
			// event "Nordenex.Forum.ForumNewPost".
			foreach (string eventType in BXForumModuleConfiguration.GetEventTypes())
			{
				BXMailEventType forumMailType = new BXMailEventType(eventType);
				forumMailType.ModuleId = BXForumModuleConfiguration.Id;
				forumMailType.NameLid = "EventType." + eventType + ".Name";
				forumMailType.DescriptionLid = "EventType." + eventType + ".Description";
				forumMailType.Events.Add("Nordenex.Forum." + eventType);
				BXMailEventTypeManager.Register(forumMailType);
			}
			command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Success));
		}
		#region Админка

		/// <summary>
		/// Returns an empty collection unless the user holds ForumAdminManage globally or on at
		/// least one forum. Non-global holders get the forum list and subscriptions entries, but
		/// not the category list. Sort values 10, 15 and 20 keep the order stable when that entry
		/// is left out.
		/// </summary>
		public BXAdminMenuItemCollection GetAdminMenu()
		{
			BXAdminMenuItemCollection topLevel = new BXAdminMenuItemCollection();
			// Текущий пользователь - администратор форума.
			bool forumAdmin = BXPrincipal.Current.IsCanOperate("ForumAdminManage");
			bool isOperationOnForum = false;
			if (forumAdmin)
			{
				isOperationOnForum = true;
			}
			else
			{
				// Counts the forums that pass a ForumAdminManage permission check. One such forum
				// is enough to show the menu.
				int forumsCount = BXForum.Count(new BXFilter(new BXFilterItem(BXForum.Fields.CheckPermissions, BXSqlFilterOperators.Equal, new string[] { "ForumAdminManage" })));
				isOperationOnForum = forumsCount > 0;
			}
			if (isOperationOnForum)
			{
				BXAdminMenuItem forum = new BXAdminMenuItem(BXForumModuleConfiguration.Id, BXForumModule.GetMessage("Forum.Menu.Section.Title"), "/nordenex/admin/ForumList.aspx", "global_menu_services");
				forum.ModuleId = ModuleId;
				forum.Icon = "forum_menu_icon";
				forum.PageIcon = "forum_page_icon";
				topLevel.Add(forum);

				topLevel.Add(new BXAdminMenuItem("forum_list", BXForumModule.GetMessage("Forum.Menu.Forum.List"), "/nordenex/admin/ForumList.aspx", BXForumModuleConfiguration.Id, new string[] { "/nordenex/admin/ForumEdit.aspx" }, 10, false, ModuleId));
				if (forumAdmin)
					topLevel.Add(new BXAdminMenuItem("forum_category_list", BXForumModule.GetMessage("Forum.Menu.Category.List"), "/nordenex/admin/ForumCategoryList.aspx", BXForumModuleConfiguration.Id, new string[] { "/nordenex/admin/ForumCategoryEdit.aspx" }, 15, false, ModuleId));
				topLevel.Add(new BXAdminMenuItem("forum_subscriptions_list", BXForumModule.GetMessage("Forum.Menu.Subscriptions.List"), "/nordenex/admin/ForumSubscriptionsList.aspx", BXForumModuleConfiguration.Id, new string[] { "/nordenex/admin/ForumSubscriptionsDetail.aspx" }, 20, false, ModuleId));
			}
			return topLevel;
		}

		#endregion
		#region Рейтинг

		/// <summary>
		/// Needs a RatedItem whose identity parses to a positive Int32; anything else returns with
		/// no result. Type names are compared ordinally, so "ForumTopic" matches neither branch.
		/// For a match, only Id and AuthorId are loaded, one row at most. A vote on post 42 written
		/// by user 7 is then bound to the USER item "7". Its group total is tagged with the rated
		/// type.
		/// </summary>
		private void OnRatingVotingCreation(BXCommand command)
		{
			if (!(command.Parameters.TryGetValue("RatedItem", out BXRatedItem ratedItem) && ratedItem != null && ratedItem.TryGetIdentityAsInt32(out int ratedEntityId) && ratedEntityId > 0))
				return;
			BXForumTopicCollection topics;
			BXForumTopic topic;
			if (string.Equals(ratedItem.TypeName, "FORUMTOPIC", StringComparison.Ordinal))
			{
				topics = BXForumTopic.GetList(new BXFilter(new BXFilterItem(BXForumTopic.Fields.Id, BXSqlFilterOperators.Equal, ratedEntityId)), null, new BXSelect(BXSelectFieldPreparationMode.None, BXForumTopic.Fields.Id, BXForumTopic.Fields.AuthorId), new BXQueryParams(new BXPagingOptions(0, 1)));
				topic = topics.Count > 0 ? topics[0] : null;
				if (topic == null)
					return;
				BXRatedItem subordinatedItem = new BXRatedItem("USER", topic.AuthorId.ToString());
				command.AddCommandResult("RatingVotingBindingInfo", new BXCommandResult(BXCommandResultType.Success, new CommunicationUtility.Rating.BXRatingVotingBindingInfo(ratedItem, new CommunicationUtility.Rating.BXRatingVotingBindingInfo(subordinatedItem))));
				command.AddCommandResult("RatingVotingGroupTotalInfo", new BXCommandResult(BXCommandResultType.Success, new CommunicationUtility.Rating.BXRatingVotingGroupTotalInfo(subordinatedItem, "FORUMTOPIC")));
			}
			else if (string.Equals(ratedItem.TypeName, "FORUMPOST", StringComparison.Ordinal))
			{
				BXForumPostCollection posts = BXForumPost.GetList(new BXFilter(new BXFilterItem(BXForumPost.Fields.Id, BXSqlFilterOperators.Equal, ratedEntityId)), null, new BXSelect(BXSelectFieldPreparationMode.None, BXForumPost.Fields.Id, BXForumPost.Fields.AuthorId), new BXQueryParams(new BXPagingOptions(0, 1)));
				BXForumPost post = posts.Count > 0 ? posts[0] : null;
				if (post == null)
					return;
				BXRatedItem subordinatedItem = new BXRatedItem("USER", post.AuthorId.ToString());
				command.AddCommandResult("RatingVotingBindingInfo", new BXCommandResult(BXCommandResultType.Success, new CommunicationUtility.Rating.BXRatingVotingBindingInfo(ratedItem, new CommunicationUtility.Rating.BXRatingVotingBindingInfo(subordinatedItem))));
				command.AddCommandResult("RatingVotingGroupTotalInfo", new BXCommandResult(BXCommandResultType.Success, new CommunicationUtility.Rating.BXRatingVotingGroupTotalInfo(subordinatedItem, "FORUMPOST")));
			}
		}

		#endregion
		#endregion
	}

	#endregion
}
