/*
 * Holds the blog module's fixed settings: custom-field entity ids, upload paths, event names and
 * admin page URLs. It also exposes localized titles and one stored option. Id and Path are set
 * once when the type initializes, with Path computed from ConstantId through
 * BXConfigurationUtility. The titles, Name and Description call BXBlogModule.GetMessage on every
 * read instead of keeping a value. The syndication refresh interval is stored through
 * BXOptionManager and falls back to a 60-minute default when no option is stored.
 */
namespace Nordenex.Blog
{
	using System;
	using System.Data.Common;
	using System.Collections.Generic;
	using System.Web;
	using Nordenex.Configuration;
	using Nordenex.Components;
	using Nordenex.Services;

	public static class BXBlogModuleConfiguration
	{
		#region Public

		public static readonly string CommentCustomFieldEntityId = "BlogComment";

		public static readonly string PostCustomFieldEntityId = "BlogPost";

		public static readonly string BlogCustomFieldEntityId = "Blog";

		public static readonly string ImageDirectoryName = "blog";

		public static readonly string ImageThumnailDirectoryName = "_thumbnail";

		/// <summary>
		/// Static field initializers run in textual order, so ImageDirectoryName and
		/// ImageThumnailDirectoryName must stay declared above this line or they would still be
		/// null here. AppendTrailingSlash turns "~/upload" into "~/upload/", so the result is
		/// "~/upload/blog/_thumbnail/", which ends in a slash.
		/// </summary>
		public static readonly string ImageThumbnailDirectoryVirtualPath = VirtualPathUtility.AppendTrailingSlash("~/upload") + ImageDirectoryName + "/" + ImageThumnailDirectoryName + "/";

		public static readonly string Id = ConstantId;

		/// <summary>
		/// Computed once at type initialization. It reads the const ConstantId rather than Id, so
		/// field order does not affect it.
		/// </summary>
		public static readonly string Path = BXConfigurationUtility.GetModulePath(ConstantId);

		#endregion

		#region Internal module configuration

		internal const string ConstantId = "Blog";

		internal const string ConstantEventNameBuildAdminMenu = "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu";

		internal const string ConstantEventNameRegisterMailEventTypes = "Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes";

		internal const string ConstantEventNameSiteOnDelete = "Nordenex.Main.Site.OnDelete";

		internal const string ConstantEventNameUserOnAfterCreate = "Nordenex.Main.User.OnAfterCreate";

		internal const string ConstantEventNameUserOnDelete = "Nordenex.Main.User.OnDelete";

		internal const string ConstantEventNameSearchProvideFilter = "Nordenex.Search.ProvideFilter";

		internal const string ConstantEventNameGlobalOptionsSubscribe = "Nordenex.Main.OnGlobalOptionsSubscribe";

		internal const string ConstantEventNameGlobalOptionsEdit = "Nordenex.Main.OnGlobalOptionsEdit";

		internal const string ConstantEventNameCreateRatingVoting = "Nordenex.CommunicationUtility.OnCreateRatingVoting";

		internal const string ConstantEventNameBuildRatableEntityInfos = "Nordenex.Main.OnBuildRatableEntityInfos";

		#region Admin URls

		internal const string ConstantAdminUrlBlogIndex = "/nordenex/admin/BlogIndex.aspx";

		internal const string ConstantAdminUrlBlogList = "/nordenex/admin/BlogList.aspx";

		internal const string ConstantAdminUrlBlogEdit = "/nordenex/admin/BlogEdit.aspx";

		internal const string ConstantAdminUrlBlogCategoryList = "/nordenex/admin/BlogCategoryList.aspx";

		internal const string ConstantAdminUrlBlogCategoryEdit = "/nordenex/admin/BlogCategoryEdit.aspx";

		internal const string ConstantAdminUrlBlogCommentList = "/nordenex/admin/BlogCommentList.aspx";

		internal const string ConstantAdminUrlBlogCustomFieldList = "/nordenex/admin/BlogCustomFieldList.aspx";

		#endregion

		#region Child menu items

		/// <summary>
		/// Each title property looks the message up again on every read. None of them caches the
		/// text.
		/// </summary>
		internal static string MenuItemBlogTitle
		{
			get
			{
				return BXBlogModule.GetMessage("AdminMenuItem.BlogTitle");
			}
		}

		/// <summary>
		/// Builds a new two-element array on each call, so callers may keep or change the result
		/// without affecting later calls.
		/// </summary>
		internal static IEnumerable<String> GetEventTypes()
		{
			return new string[] { "BlogNewComment", "BlogNewComment2Comment" };
		}

		internal static string MenuItemBlogListTitle
		{
			get
			{
				return BXBlogModule.GetMessage("AdminMenuItem.BlogListTitle");
			}
		}

		internal static string MenuItemBlogCategoryListTitle
		{
			get
			{
				return BXBlogModule.GetMessage("AdminMenuItem.BlogCategoryListTitle");
			}
		}

		internal static string MenuItemBlogCommentListTitle
		{
			get
			{
				return BXBlogModule.GetMessage("AdminMenuItem.BlogCommentListTitle");
			}
		}

		internal static string MenuItemBlogCustomFieldListTitle
		{
			get
			{
				return BXBlogModule.GetMessage("AdminMenuItem.BlogCustomFieldListTitle");
			}
		}

		#endregion

		#region Module settings Tabs

		internal static string ModuleSettingsTitle
		{
			get
			{
				return BXBlogModule.GetMessage("ModuleSettings.BlogTitle");
			}
		}

		#endregion

		#endregion

		#region Module descriptions

		public static string Name
		{
			get
			{
				return BXBlogModule.GetMessage("Module.Name");
			}
		}

		public static string Description
		{
			get
			{
				return BXBlogModule.GetMessage("Module.Description");
			}
		}

		#endregion

		#region Component group

		/// <summary>
		/// A new group is built on each call from the module Id and the localized Name, filed under
		/// BXComponentGroup.Communication.
		/// </summary>
		public static BXComponentGroup GetComponentGroup()
		{
			return new BXComponentGroup(BXBlogModuleConfiguration.Id, Name, 100, BXComponentGroup.Communication);
		}

		#endregion

		#region Configuration

		/// <summary>
		/// This one value serves as the getter's fallback and as the value the setter treats as "no
		/// stored option".
		/// </summary>
		public static int DefaultBlogSyndicationRefreshIntermalInMin
		{
			get
			{
				return 60;
			}
		}

		/// <summary>
		/// Reads the stored integer, or returns DefaultBlogSyndicationRefreshIntermalInMin (60)
		/// when none is stored.
		/// </summary>
		public static int BlogSyndicationRefreshIntermalInMin
		{
			get
			{
				return BXOptionManager.GetOptionInt(Id, "blogSyndicationRefreshIntermalInMin", DefaultBlogSyndicationRefreshIntermalInMin);
			}
			set
			{
				// Only a positive value that differs from the default is stored. For example,
				// setting 30 stores 30, while setting 60, 0 or -5 deletes the option, so the
				// getter then returns 60.
				if (value > 0 && value != DefaultBlogSyndicationRefreshIntermalInMin)
				{
					BXOptionManager.SetOptionInt(Id, "blogSyndicationRefreshIntermalInMin", value);
				}
				else
				{
					BXOptionManager.DeleteOption(Id, "blogSyndicationRefreshIntermalInMin", string.Empty);
				}
			}
		}

		#endregion
	}
}
