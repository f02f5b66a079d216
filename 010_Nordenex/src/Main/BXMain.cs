/*
 * Acts as the site's main module: it answers broadcast BXCommand actions in ReceiveMessage, which
 * matches the action name case-insensitively, runs one branch, adds that branch's result to the
 * command, and returns. For the admin control panel it builds a flat BXAdminMenuItemCollection
 * whose items point to their parents by id string. File-manager folders and per-module settings
 * links are added up front when their section is open, or later through the OnBuildAdminSubMenu
 * action. For the public panel, CreateMenu only ensures the standard sections exist and
 * PopulateMenu fills menus with items, each gated by the current BXPrincipal's permissions. Both
 * panel methods need a "HermitageInfo" result already present in the command's result dictionary.
 * Localized text comes from GetModuleMessage, and request, user, options and the application
 * memory cache are read from shared context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using Nordenex;
using Nordenex.Configuration;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Rating;
using Nordenex.Services.Text;
using Nordenex.Modules;
using System.Reflection;
using Nordenex.UI;
using Nordenex.UI.Handlers;
using System.Web;
using Nordenex.DataLayer;
using Nordenex.UI.Hermitage;
using Nordenex.Services.Js;
using System.Web.UI.WebControls;

namespace Nordenex.Main
{
	/// <summary>
	/// Модуль поддержки сайта.
	/// </summary>
	[BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsSubscribe", "main")]
	[BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsEdit", "main")]
	[BXModuleAsEventListener("Nordenex.Modules.BXPublicPanel.PopulateMenu", "main")]
	[BXModuleAsEventListener("Nordenex.Modules.BXPublicPanel.CreateMenu", "main")]
	[BXModuleAsEventListener("Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes", "main")]
	[BXModuleAsEventListener("Nordenex.Search.ProvideFilter", "main")]
	[BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminSubMenu", "main")]
	[BXModuleAsEventListener("Nordenex.Main.OnBuildRatableEntityInfos", "main")]
	[BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", "main")]
	[BXModuleAsEventListener("Nordenex.Main.OnBuildPromotableEntityInfos", "main")]
	[BXModuleAsEventListener("Nordenex.Main.BXPublicPanel.HandleEvent", "main")]
	public class BXMain : BXModule
	{
		/// <summary>
		/// Single source of the module id: ModuleId, GetModuleId, GetModuleMessage's resource
		/// lookup and modulePath all derive from it.
		/// </summary>
		private const string moduleId = "Main";
		/// <summary>
		/// Evaluates to "~/nordenex/modules/Main/" once, at type initialization; GetModuleMessage
		/// prefixes relative message file paths with it.
		/// </summary>
		private static readonly string modulePath = String.Format("~/nordenex/modules/{0}/", GetModuleId());

		/// <summary>
		/// Prefix of every file-manager menu item id. Folder items are "main_fileman_" plus the
		/// URL-encoded lower-case path, and ReceiveMessage strips the prefix plus one underscore to
		/// recover the path.
		/// </summary>
		public static string FileManagerMenuItemId { get { return "main_fileman"; } }
		/// <summary>
		/// Id of the dynamic "global settings" admin item; its children get this id plus "_" and
		/// the URL-encoded key of the module that answered.
		/// </summary>
		public static string ModuleGlobalSettingsMenuItemId { get { return "main_glo_settings"; } }

		/// <summary>
		/// The instance property delegates to the static accessor, so static helpers and instance
		/// code report the same id.
		/// </summary>
		public override string ModuleId { get { return GetModuleId(); } }

		public static string GetModuleId() { return moduleId; }

		/// <summary>
		/// Метод для получения строковых пользовательских сообщений элементов Nordenex CMS.
		/// </summary>
		/// <param name="key">Идентификатор сообщения.</param>
		/// <returns>Локализованное пользовательское сообщение.</returns>
		public static string GetModuleMessage(string key)
		{
			// The three shorter overloads all forward to the four-argument form, defaulting the
			// file to null (module resources) and encode to false.
			return GetModuleMessage(null, key, false);
		}

		/// <summary>
		/// Метод для получения строковых пользовательских сообщений элементов Nordenex CMS.
		/// </summary>
		/// <param name="key">Идентификатор сообщения.</param>
		/// <param name="encode"><b>true</b>, если необходимо кодировать тэги ссылок брутто-кода &lt;A HREF&gt; для отображения в браузере</param>
		/// <returns>Локализованное пользовательское сообщение.</returns>
		public static string GetModuleMessage(string key, bool encode)
		{
			return GetModuleMessage(null, key, encode);
		}

		/// <summary>
		/// Метод для получения строковых пользовательских сообщений компонентов Nordenex CMS.
		/// </summary>
		/// <param name="file">Путь к файлу с сообщениями локализации. Может быть абсолютным или относительным. В случае, если путь является относительным, асолютный путь считается относительно папки модуля.</param>
		/// <param name="key">Идентификатор сообщения.</param>
		/// <returns>Локализованное пользовательское сообщение.</returns>
		public static string GetModuleMessage(string file, string key)
		{
			return GetModuleMessage(file, key, false);
		}

		/// <summary>
		/// Shared implementation for every overload. An empty key is rejected with
		/// ArgumentNullException as well as a null one.
		/// </summary>
		public static string GetModuleMessage(string file, string key, bool encode)
		{
			if (String.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			// With no file, messages come from the module's own resources. Otherwise a relative
			// path is resolved under modulePath, for example "~/nordenex/modules/Main/" plus the
			// file.
			string retvalue = String.IsNullOrEmpty(file) ?
								BXLoc.GetModuleMessage(moduleId, key) : BXLoc.GetMessage(modulePath + file, key);

			// Encoding applies to the whole message, so markup inside it is shown as text; for
			// example "<b>x</b>" comes back as "&lt;b&gt;x&lt;/b&gt;".
			if (encode)
				retvalue = HttpUtility.HtmlEncode(retvalue);

			return retvalue;
		}

		/// <summary>
		/// Возвращает типы почтовых сообщений, поддерживаемые данным модулем.
		/// </summary>
		/// <returns>типы почтовых сообщений, поддерживаемые данным модулем.</returns>
		public static IEnumerable<string> GetMailerEventTypes()
		{
			// These three names match the three BXMailEventType objects registered in
			// ReceiveMessage's RegisterMailEventTypes branch, so a name added in one place has to
			// be added in the other.
			return new[] { "PasswordRecovery", "ConfirmationRequest", "EmailChangeRequest" };
		}

		public override string Name
		{
			get
			{
				// The display name comes from the module's localized resources under
				// "Module.Name". OnGlobalOptionsSubscribe returns it, and it becomes the text of
				// this module's global settings menu item.
				return GetMessage("Module.Name");
			}
		}

		public override string Description
		{
			get
			{
				return GetMessage("Module.Description");
			}
		}

		/// <summary>
		/// Вызывает обработчик, зарегестрированный для данного модуля системы событий <see cref="BXModuleEventManager"/> .
		/// </summary>
		/// <param name="command">Объект-команда, содержащий данные для обработки.</param>
		/// <seealso cref="BXModuleEventManager.GetEventHandler(string, string)"/>
		/// <seealso cref="BXModule.OnEvent"/>
		public override void ReceiveMessage(BXCommand command)
		{
			//
			// AdminMenu
			//
			if (String.Equals(command.Action, "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", StringComparison.OrdinalIgnoreCase))
			{
				// OpenSections is optional. When it is absent an empty array is passed, so
				// GetAdminMenu can copy it into a List without a null check.
				string[] arOpenSections = ((command.Parameters.ContainsKey("OpenSections")) ? (string[])command.Parameters["OpenSections"] : new string[0]);

				// The result is stored under this class's full type name. Each branch returns
				// right after answering, so at most one branch handles a given action.
				command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, GetAdminMenu(arOpenSections)));

				return;
			}

			//
			// Register mail types
			//
			if (String.Equals(command.Action, "Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes", StringComparison.OrdinalIgnoreCase))
			{
				// Each mail event type is created, registered, and then given its module id, the
				// localization keys for its name and description, and the event name it reacts to.
				// The three blocks differ only in the type name.
				var passwordRecoveryEventType = new BXMailEventType("PasswordRecovery");
				BXMailEventTypeManager.Register(passwordRecoveryEventType);
				passwordRecoveryEventType.ModuleId = ModuleId;
				passwordRecoveryEventType.NameLid = "EventType.PasswordRecovery.Name";
				passwordRecoveryEventType.DescriptionLid = "EventType.PasswordRecovery.Description";
				passwordRecoveryEventType.Events.Add("Nordenex.Main.PasswordRecovery");

				var confirmationRequestEventType = new BXMailEventType("ConfirmationRequest");
				BXMailEventTypeManager.Register(confirmationRequestEventType);
				confirmationRequestEventType.ModuleId = ModuleId;
				confirmationRequestEventType.NameLid = "EventType.ConfirmationRequest.Name";
				confirmationRequestEventType.DescriptionLid = "EventType.ConfirmationRequest.Description";
				confirmationRequestEventType.Events.Add("Nordenex.Main.ConfirmationRequest");

				var emailChangeRequestEventType = new BXMailEventType("EmailChangeRequest");
				BXMailEventTypeManager.Register(emailChangeRequestEventType);
				emailChangeRequestEventType.ModuleId = ModuleId;
				emailChangeRequestEventType.NameLid = "EventType.EmailChangeRequest.Name";
				emailChangeRequestEventType.DescriptionLid = "EventType.EmailChangeRequest.Description";
				emailChangeRequestEventType.Events.Add("Nordenex.Main.EmailChangeRequest");

				// A bare Ok result acknowledges the registration; nothing else is returned.
				command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Ok));

				return;
			}

			//
			// Параметры главного модуля
			//
			if (String.Equals(command.Action, "Nordenex.Main.OnGlobalOptionsSubscribe", StringComparison.InvariantCultureIgnoreCase))
			{
				// Replies with the localized module name. GetModuleGlobalSettings sends this same
				// action and turns each Ok reply into a menu item whose text is the reply and
				// whose module_id is the reply's key.
				command.AddCommandResult(
					GetType().FullName,
					new BXCommandResult(BXCommandResultType.Ok, Name));
				return;
			}
			
			if (String.Equals(command.Action, "Nordenex.Main.OnGlobalOptionsEdit", StringComparison.InvariantCultureIgnoreCase))
			{
				// Gives the application-relative path of the user control that edits this module's
				// global options.
				command.AddCommandResult(
					GetType().FullName,
					new BXCommandResult(BXCommandResultType.Ok, "~\\nordenex\\modules\\main\\Options.ascx"));
				return;
			}

			if (String.Equals(command.Action, "Nordenex.Modules.BXPublicPanel.CreateMenu", StringComparison.InvariantCultureIgnoreCase))
			{
				// Public-panel section setup. It throws when no HermitageInfo result was placed in
				// the command beforehand.
				CreateMenu(command);

				return;
			}

			if (String.Equals(command.Action, "Nordenex.Modules.BXPublicPanel.PopulateMenu", StringComparison.InvariantCultureIgnoreCase))
			{
				// Fills the public panel menus. It has the same HermitageInfo precondition as
				// CreateMenu.
				PopulateMenu(command);

				return;
			}

			if (String.Equals(command.Action, "Nordenex.Search.ProvideFilter", StringComparison.InvariantCultureIgnoreCase))
			{
				// The dictionary is wrapped in the result first and filled afterwards, so the
				// result carries the filled entries.
				var dict = new BXParamsBag<string>();
				var result = new BXCommandResult(BXCommandResultType.Ok, dict);
				dict.Add("id", "main");
				dict.Add("name", GetMessage("Filter.Static"));
				dict.Add("systemName", GetMessage("Filter.Static"));
				dict.Add("moduleId", "main");

				// The key is the current result count, so each module answering the same command
				// appends rather than overwrites. With two results already present, this one is
				// stored under "2".
				command.CommandResultDictionary.Add(command.CommandResultDictionary.Count.ToString(), result);
				return;
			}

			if (string.Equals(command.Action, "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminSubMenu", StringComparison.OrdinalIgnoreCase))
			{
				// This local shadows the moduleId constant. The ordinal comparison against
				// ModuleId is case-sensitive, and a request for another module falls through to
				// the remaining checks, which do not match this action, so no result is added.
				string moduleId = command.Parameters.ContainsKey("moduleId") ? (string)command.Parameters["moduleId"] : null;
				if (string.CompareOrdinal(moduleId, ModuleId) == 0)		// ok, it's for us
				{
					string itemId = command.Parameters.ContainsKey("itemId") ? (string)command.Parameters["itemId"] : null;
					var collection = new BXAdminMenuItemCollection();

					// Sub-menu ids carry a path after the prefix and an underscore. For example
					// "main_fileman_docs" decodes to "docs", and the child folders of that path
					// are listed.
					if (itemId.StartsWith(FileManagerMenuItemId, StringComparison.InvariantCulture))
					{
						// The current user must be a BXPrincipal, because its operation checks
						// gate the listing.
						BXPrincipal principal = HttpContext.Current.User as BXPrincipal;
						if (principal == null)
							throw new InvalidOperationException("Could not find current user!");

						// Without FileManage the collection stays empty, but an Ok result is still
						// returned below.
						if (principal.IsCanOperate("FileManage"))
						{
							string srcPath = HttpUtility.UrlDecode(itemId.Substring(FileManagerMenuItemId.Length + 1));
							DirectoryList2Menu(srcPath, collection);
						}
					}
					else if (itemId.StartsWith(ModuleGlobalSettingsMenuItemId, StringComparison.InvariantCulture))
					{
						// Null when no module answered OnGlobalOptionsSubscribe, so nothing is
						// added to the collection in that case.
						var menuItems = GetModuleGlobalSettings();
						if (menuItems != null && menuItems.Length > 0)
							collection.AddRange(menuItems);
					}

					// Both sub-menu kinds, and an unmatched itemId, end here with whatever the
					// collection holds.
					command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, collection));
					return;
				}
			}

			if (String.Equals(command.Action, "Nordenex.Main.OnBuildRatableEntityInfos", StringComparison.OrdinalIgnoreCase))
			{
				// Provides user rating type information, so users can be rated.
				command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, BXUserRatableTypeInfo.Current));
				return;
			}

			if (String.Equals(command.Action, "Nordenex.Main.OnBuildPromotableEntityInfos", StringComparison.OrdinalIgnoreCase))
			{
				// Provides the user type info for promotion rules.
				command.AddCommandResult(GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, BXUser.GetTypeInfo()));
				return;
			}

			if (String.Equals(command.Action, "Nordenex.Main.BXPublicPanel.HandleEvent", StringComparison.OrdinalIgnoreCase))
			{
				// The event names checked below are the ones that the panel scripts built in
				// PopulateMenu post with a CSRF token.
				string evt = command.Parameters["event"] as string;

				// Each event also requires an operation right. An unknown event, or a user without
				// the right, gets no result at all.
				if (String.Equals(evt, "Nordenex.RefreshMenuCache", StringComparison.OrdinalIgnoreCase) && BXPrincipal.CheckOperation("CacheControl"))
				{
					// Broadcasts a menu-cache refresh command, then answers with client script
					// that refreshes the document.
					new BXCommand("Nordenex.Main.BXPublicPanel.RefreshMenuCache").Send();
					command.AddCommandResult(GetType().FullName,
						new BXCommandResult(BXCommandResultType.Ok, BXHermitageEventHandler.Script.DocumentRefresh(true)));
				}
				else if (String.Equals(evt, "Nordenex.ToggleSqlStatistics", StringComparison.OrdinalIgnoreCase) && BXPrincipal.CheckOperation("SystemMaintenance"))
				{
					// The request passed in the parameters takes precedence; otherwise the current
					// HTTP request is used.
					HttpRequest request = command.Parameters["request"] as HttpRequest ?? HttpContext.Current.Request;
					if (request == null)
					{
						command.AddCommandResult(GetType().FullName,
							new BXCommandResult(BXCommandResultType.Error,
								"Could not find request!"));
						return;
					}

					Uri refererUrl = request.UrlReferrer;
					NameValueCollection queryStrings = HttpUtility.ParseQueryString(refererUrl.Query);
					// Flips the global SQL statistics flag and writes the new state into the
					// referrer's query. For example, a referrer "/news/?page=2" with the flag off
					// becomes "/news/?page=2&sql_stats=Y", and the browser is redirected there.
					queryStrings["sql_stats"] = (BXConfigurationUtility.IsSqlStatisticsMode = !BXConfigurationUtility.IsSqlStatisticsMode) ? "Y" : "N";

					command.AddCommandResult(GetType().FullName,
						new BXCommandResult(BXCommandResultType.Ok,
							BXHermitageEventHandler.Script.DocumentRedirect(refererUrl.AbsolutePath + "?" + queryStrings)));
				}
			}
		}

		/// <summary>
		/// Ensures only the standard sections exist, not their items. The sections are chosen from
		/// the user's rights on the folder of the executing file and from global operations;
		/// PopulateMenu later adds items to the menus inside them.
		/// </summary>
		private static void CreateMenu(BXCommand command)
		{
			BXCommandResult hermitageInfoResult = null;
			if (!command.CommandResultDictionary.TryGetValue("HermitageInfo", out hermitageInfoResult))
				throw new InvalidOperationException("Could not find HermitageInfo!");

			// The entry must exist and hold a BXHermitagePublicPanelInfo; either failure throws,
			// so the caller has to add it before sending CreateMenu.
			BXHermitagePublicPanelInfo hermitageInfo = hermitageInfoResult.Result as BXHermitagePublicPanelInfo;
			if (hermitageInfo == null)
				throw new InvalidOperationException("Could not find HermitageInfo");


			// The directory part of the app-relative path of the executing file is the folder
			// whose write rights are checked below.
			var relDir = BXPath.ToVirtualRelativePath(Path.GetDirectoryName(HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath));
			var relFile = BXPath.ToVirtualRelativePath(HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath);

			// A direct cast, so a current user that is not a BXPrincipal throws here.
			var principal = (BXPrincipal)HttpContext.Current.User;

			// Create and Modify are ensured together when the user may write either executables or
			// directories in that folder.
			if (principal.IsCanOperateFile(relDir, "WriteExecutable") || principal.IsCanOperateFile(relDir, "WriteDirectory"))
			{
				hermitageInfo.EnsureStandardSection(BXHermitagePublicPanelInfo.StandardSections.Create.Id);
				hermitageInfo.EnsureStandardSection(BXHermitagePublicPanelInfo.StandardSections.Modify.Id);
			}

			if (principal.IsCanOperate("FileManage"))
				hermitageInfo.EnsureStandardSection(BXHermitagePublicPanelInfo.StandardSections.Structure.Id);

			if (principal.IsCanOperate("CacheControl"))
				hermitageInfo.EnsureStandardSection(BXHermitagePublicPanelInfo.StandardSections.Cache.Id);

			// Developer tools appear for either product-settings or maintenance rights, matching
			// the Templates and Performance menus that PopulateMenu fills.
			if(principal.IsCanOperate("ProductSettingsManage") || principal.IsCanOperate("SystemMaintenance"))
				hermitageInfo.EnsureStandardSection(BXHermitagePublicPanelInfo.StandardSections.DeveloperTools.Id);
			
		}

		/// <summary>
		/// Computes the paths and permission flags once, then fills each panel region in turn.
		/// Items go into menus obtained through EnsureMenuCreated, so several blocks can add to the
		/// same menu, such as "Edit.Page".
		/// </summary>
		private static void PopulateMenu(BXCommand command)
		{
			BXCommandResult hermitageInfoResult = null;
			if (!command.CommandResultDictionary.TryGetValue("HermitageInfo", out hermitageInfoResult))
				throw new InvalidOperationException("Could not find HermitageInfo!");

			BXHermitagePublicPanelInfo hermitageInfo = hermitageInfoResult.Result as BXHermitagePublicPanelInfo;
			if (hermitageInfo == null)
				throw new InvalidOperationException("Could not find HermitageInfo");

			#region RelDir and like...
			HttpRequest request = HttpContext.Current.Request;
			if (request == null)
				throw new HttpException("Could not find request!");

			// The URL-decoded, app-relative path of the file actually executing. Dialogs receive
			// it as the page to edit.
			string relFile = BXPath.ToVirtualRelativePath(HttpUtility.UrlDecode(request.AppRelativeCurrentExecutionFilePath));
			string query = request.QueryString.ToString();
			// The visible URL from the SEF manager: the decoded path plus the raw query. It may
			// differ from the executing file, and it is used only as the return URL for the
			// editors.
			string absoluteUrl = HttpUtility.UrlDecode(BXSefUrlManager.CurrentUrl.AbsolutePath) + BXSefUrlManager.CurrentUrl.Query;

			string relDir = null;
			string fileName = null;
			// Splits relFile into its folder and its file name. Folder-level permissions are
			// checked against relDir.
			BXPath.BreakPath(relFile, ref relDir, ref fileName);

			// Turns the visible URL into "~/..." form. With application path "/site",
			// "/site/news/?id=5" loses its first five characters and becomes "~/news/?id=5". With
			// "/", the slash is stripped and then re-added.
			var absoluteUrlSb = new StringBuilder(absoluteUrl);
			{

				string applicationPath = request.ApplicationPath;
				if (!String.IsNullOrEmpty(applicationPath) && absoluteUrlSb.Length >= applicationPath.Length)
					// Some browsers return an incorrectly matched server-relative URL,
					// so the application path is stripped here explicitly.
					absoluteUrlSb.Remove(0, applicationPath.Length);

				if (absoluteUrlSb.Length == 0 || absoluteUrlSb[0] != '/')
					absoluteUrlSb.Insert(0, '/');

				// Make request url a server-relative static ASP Net application path
				absoluteUrlSb.Insert(0, '~');
			}

			// The flag names do not all match what they test. canCreateFile is WriteDirectory on
			// the folder, canCreateExecutable is WriteExecutable on the folder, and
			// canCreateDirectory comes from BXSecureIO.CheckWriteDirectory.
			BXPrincipal p = BXPrincipal.Current;

			bool canCreateFile = p.IsCanOperateFile(relDir, "WriteDirectory");
			bool canCreateExecutable = p.IsCanOperateFile(relDir, "WriteExecutable");
			bool canEditExecutable = p.IsCanOperateFile(relFile, "WriteExecutable");
			bool canCreateDirectory = BXSecureIO.CheckWriteDirectory(relDir);
			bool canEditFilePermissions = p.IsCanOperateFile(relFile, "Security");
			bool canEditDirPermissions = p.IsCanOperateFile(relDir, "Security");

			bool isCanOperateAccessAdminSystem = p.IsCanOperate("AccessAdminSystem");
			bool isCanOperateCacheControl = p.IsCanOperate("CacheControl");
			bool isCanOperateProductSettingsManage = p.IsCanOperate("ProductSettingsManage");
			bool isCanOperateSystemMaintenance = p.IsCanOperate("SystemMaintenance");

			// The site id is decoded through the site's text encoder. It is then used in admin
			// links, per-site option lookups and the site list.
			string siteId = BXSite.Current.TextEncoder.Decode(BXSite.Current.Id);
			#endregion

			#region CREATE section

			// Create items need WriteExecutable on the folder. The new-folder item is nested
			// inside and also needs WriteDirectory, so a user with only WriteDirectory gets an
			// empty Create section from CreateMenu.
			if (canCreateExecutable)
			{
				BXHermitagePublicPanelMenuInfo newPageSection = EnsureMenuCreated("Create.Page", hermitageInfo);
				var menuItem = newPageSection.Popup.CreateItem();
				menuItem.Title = GetModuleMessage("PublicPanelPopulator.MenuInfoTitle.CreatePage");
				menuItem.Text = GetModuleMessage("PublicPanelPopulator.MenuInfoText.CreatePage");
				menuItem.IconCssClass = "panel-new-file";
				menuItem.IsDefault = true;
				// Doubled braces in the format string produce the literal JavaScript object
				// braces. The path argument is empty when the page sits at the root.
				menuItem.ClientClickScript =
					String.Format("(new BX.CDialogNet({{ 'content_url':'{0}?clientType=WindowManager&path={1}', 'min_width':'655', 'min_height':'384', 'width':'655', 'height':'390' }})).Show();",
						BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/NewPageWizard.aspx")),
						BXJSUtility.Encode(!String.IsNullOrEmpty(relDir) ? HttpUtility.UrlEncode(relDir) : String.Empty));

				if (isCanOperateAccessAdminSystem)
				{
					newPageSection.Popup.EnsureSeparator("Create.Page.CpSeparator");

					var cpMenuItem = newPageSection.Popup.CreateItem();
					cpMenuItem.Title = GetModuleMessage("PublicPanelPopulator.MenuInfoTitle.CreatePageInCp");
					cpMenuItem.Text = GetModuleMessage("Main.PopupMenuItem.InControlPanel");
					// Every control-panel link in this method uses Sort 1000, separating it from
					// the default items, which carry no explicit Sort.
					cpMenuItem.Sort = 1000;
					// back_url carries the raw URL of the current request, so the admin editor can
					// return to the page it was opened from.
					cpMenuItem.ClientClickScript =
						String.Format("jsUtils.Redirect([], '{0}')",
								BXJSUtility.Encode(
									String.Format("{0}?path={1}&encoding={2}&new=&{3}={4}&showsaved=",
										BXPath.ToVirtualAbsolutePath("~/nordenex/admin/FileManEdit.aspx"),
										!String.IsNullOrEmpty(relDir)
											? HttpUtility.UrlEncode(relDir) : string.Empty,
										HttpUtility.UrlEncode(BXConfigurationUtility.DefaultEncoding.WebName),
										"back_url",
										HttpUtility.UrlEncode(request.RawUrl))
									)
							);

				}

				if (canCreateFile)
				{
					BXHermitagePublicPanelMenuInfo newFolderSection = EnsureMenuCreated("Create.Section", hermitageInfo);

					menuItem = newFolderSection.Popup.CreateItem();
					menuItem.Title = GetModuleMessage("PublicPanelPopulator.MenuInfoTitle.CreateSection");
					menuItem.Text = GetModuleMessage("PublicPanelPopulator.MenuInfoText.CreateSection");
					menuItem.IconCssClass = "panel-new-folder";
					menuItem.IsDefault = true;
					menuItem.ClientClickScript = String.Format("(new BX.CDialogNet({{ 'content_url':'{0}?clientType=WindowManager&path={1}', 'min_width':'655', 'min_height':'384', 'width':'655', 'height':'390' }})).Show();",
						BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/NewFolderWizard.aspx")),
							!String.IsNullOrEmpty(relDir) ? BXJSUtility.Encode(HttpUtility.UrlEncode(relDir)) : String.Empty);

					if (isCanOperateAccessAdminSystem)
					{
						newFolderSection.Popup.EnsureSeparator("Create.Section.CpSeparator");

						menuItem = newFolderSection.Popup.CreateItem();
						menuItem.Title = GetModuleMessage("PublicPanelPopulator.MenuInfoTitle.CreateSectionInCp");
						menuItem.Text = GetModuleMessage("Main.PopupMenuItem.InControlPanel");
						menuItem.Sort = 1000;
						menuItem.ClientClickScript =
							String.Format("jsUtils.Redirect([], '{0}')",
									BXJSUtility.Encode(
										String.Format("{0}?path={1}&{2}={3}",
											VirtualPathUtility.ToAbsolute("~/nordenex/admin/FileManNewFolder.aspx"),
											!String.IsNullOrEmpty(relDir)
												? HttpUtility.UrlEncode(relDir) : string.Empty,
											"back_url",
											HttpUtility.UrlEncode(request.RawUrl))
										)
								);

					}
				}
			}

			#endregion

			#region EDIT - page section
			// The visual-editor and page-properties items are gated by write rights on the folder,
			// not on the file itself.
			if (canCreateExecutable)
			{
				BXHermitagePublicPanelMenuInfo menuInfo = EnsureMenuCreated("Edit.Page", hermitageInfo);
				var menuItem = menuInfo.Popup.CreateItem();
				menuItem.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyPageInVisualEditor");
				menuItem.Text = GetModuleMessage("PublicPanelPopulator.MenuInfoText.ModifyPageInVisualEditor");
				menuItem.IconCssClass = "panel-edit-visual";
				menuItem.IsDefault = true;
				// returnUrl is the "~"-prefixed visible URL built above, and query is the current
				// query string, so the editor can reopen the same view.
				menuItem.ClientClickScript = string.Format("(new BX.CDialogNet({{ 'content_url':'{0}?path={1}&query={2}&returnUrl={3}&clientType=WindowManager', 'min_width':'780', 'min_height':'400', 'width':'968', 'height':'604' }})).Show();",
						BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/VisualPageEditor.aspx")),
						BXJSUtility.Encode(HttpUtility.UrlEncode(relFile)),
						BXJSUtility.Encode(HttpUtility.UrlEncode(query)),
						BXJSUtility.Encode(HttpUtility.UrlEncode(absoluteUrlSb.ToString())));

				menuItem = menuInfo.Popup.CreateItem();
				menuItem.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyPageProperties");
				menuItem.Text = GetModuleMessage("PublicPanelPopulator.MenuInfoText.PagePropertiesSection");
				menuItem.IconCssClass = "panel-file-props";
				menuItem.ClientClickScript =
					String.Format("(new BX.CDialogNet({{ 'content_url':'{0}?path={1}&query={2}&clientType=WindowManager' }})).Show();", BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/PageSettings.aspx")),
									  BXJSUtility.Encode(HttpUtility.UrlEncode(relFile)),
									  BXJSUtility.Encode(HttpUtility.UrlEncode(query)));
			}

			// Security rights on the file add the access-rights item below a separator in the same
			// Edit.Page menu.
			if (canEditFilePermissions)
			{
				BXHermitagePublicPanelMenuInfo menuInfo = EnsureMenuCreated("Edit.Page", hermitageInfo);

				// This separator id is the same one the delete block below uses.
				menuInfo.Popup.EnsureSeparator("Edit.MiscSeparator");

				BXHermitagePopupMenuItem menuItem = menuInfo.Popup.CreateItem();
				menuItem.Title = GetModuleMessage("Main.PopupMenuItem.Title.AdjustAccessRightsForPage");
				menuItem.Text = GetModuleMessage("PublicPanelPopulator.MenuInfoText.AdjustAccessRightsForPage");
				menuItem.IconCssClass = "panel-file-access";
				menuItem.ClientClickScript =
					string.Format(
						"(new BX.CDialogNet({{ 'content_url': '{0}?path={1}&clientType=WindowManager', 'min_width':'532', 'min_height':'554', 'width':'532', 'height':'554' }})).Show();",
						BXJSUtility.Encode(BXPath.ToVirtualAbsolutePath("~/nordenex/dialogs/Security.aspx")),
						BXJSUtility.Encode(relFile));
			}

			// Delete and source editing require WriteExecutable on the file itself.
			if (canEditExecutable)
			{
				BXHermitagePublicPanelMenuInfo menuInfo = EnsureMenuCreated("Edit.Page", hermitageInfo);

				menuInfo.Popup.EnsureSeparator("Edit.MiscSeparator");

				BXHermitagePopupMenuItem menuItem = menuInfo.Popup.CreateItem();
				menuItem.Title = GetModuleMessage("PublicPanelPopulator.MenuInfoHint.Delete");
				menuItem.Text = GetModuleMessage("PublicPanelPopulator.MenuInfoText.DeletePage");
				menuItem.IconCssClass = "icon-delete";
				menuItem.ClientClickScript =
					String.Format("(new BX.CDialogNet({{ 'content_url':'{0}?path={1}&clientType=WindowManager', 'min_width':384, 'min_height':276, 'width':384, 'height':276 }})).Show();",
							BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/DeletePage.aspx")),
							BXJSUtility.Encode(HttpUtility.UrlEncode(relFile)));
			}

			if (canEditExecutable)
			{
				BXHermitagePublicPanelMenuInfo menuInfo = EnsureMenuCreated("Edit.Page", hermitageInfo);

				menuInfo.Popup.EnsureSeparator("Edit.PageCodeSeparator");

				var menuItem = menuInfo.Popup.CreateItem();
				menuItem.Title = GetModuleMessage("PublicPanelPopulator.MenuInfoTitle.EditPageAsSrc");
				menuItem.Text = GetModuleMessage("PublicPanelPopulator.MenuInfoText.EditPageAsSrc");
				menuItem.IconCssClass = "panel-edit-php";
				// The same VisualPageEditor dialog is opened in PlainText mode, so the page source
				// is edited instead of the visual layout.
				menuItem.ClientClickScript = string.Format("(new BX.CDialogNet({{ 'content_url':'{0}?vpe_mode=PlainText&path={1}&query={2}&returnUrl={3}&clientType=WindowManager', 'min_width':'780', 'min_height':'570', 'width':'780', 'height':'570' }})).Show();",
						BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/VisualPageEditor.aspx")),
						BXJSUtility.Encode(HttpUtility.UrlEncode(relFile)),
						BXJSUtility.Encode(HttpUtility.UrlEncode(query)),
						BXJSUtility.Encode(HttpUtility.UrlEncode(absoluteUrlSb.ToString())));

				if (isCanOperateAccessAdminSystem)
				{
					menuInfo.Popup.EnsureSeparator("Edit.Page.CpSeparator");

					var cpMenuItem = menuInfo.Popup.CreateItem();
					cpMenuItem.Title = GetModuleMessage("PublicPanelPopulator.MenuInfoTitle.EditPageInCp");
					cpMenuItem.Text = GetModuleMessage("Main.PopupMenuItem.InControlPanel");
					cpMenuItem.Sort = 1000;
					cpMenuItem.ClientClickScript =
						String.Format("jsUtils.Redirect([], '{0}')",
								BXJSUtility.Encode(
									String.Format("{0}?path={1}&{2}={3}&showsaved=",
										BXPath.ToVirtualAbsolutePath("~/nordenex/admin/FileManEdit.aspx"),
										HttpUtility.UrlEncode(relFile),
										"back_url",
										HttpUtility.UrlEncode(HttpContext.Current.Request.RawUrl))
									)
							);
				}
			}

			#endregion

			#region EDIT - Section
			// Folder properties appear when BXSecureIO.CheckWriteDirectory allows writing to the
			// folder.
			if (canCreateDirectory)
			{
				BXHermitagePublicPanelMenuInfo menuInfo = EnsureMenuCreated("Edit.Section", hermitageInfo);

				var menuItem = menuInfo.Popup.CreateItem();
				menuItem.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyFolderProperties");
				menuItem.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifyFolderProperties");
				menuItem.IconCssClass = "panel-folder-props";
				menuItem.IsDefault = true;
				menuItem.ClientClickScript = String.Format("(new BX.CDialogNet({{ 'content_url':'{0}?path={1}&query={2}&clientType=WindowManager' }})).Show();",
									BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/FolderSettings.aspx")),
									BXJSUtility.Encode(HttpUtility.UrlEncode(relFile)),
									BXJSUtility.Encode(HttpUtility.UrlEncode(query)));
			}

			// Security rights on the folder add the folder access-rights item to the same
			// Edit.Section menu.
			if (canEditDirPermissions)
			{
				BXHermitagePublicPanelMenuInfo menuInfo = EnsureMenuCreated("Edit.Section", hermitageInfo);

				var menuItem = menuInfo.Popup.CreateItem();
				menuItem.Title = GetModuleMessage("Main.PopupMenuItem.Title.AdjustAccessRightsForFolder");
				menuItem.Text = GetModuleMessage("PublicPanelPopulator.MenuInfoText.AdjustAccessRightsForSection");
				menuItem.IconCssClass = "panel-folder-access";
				menuItem.ClientClickScript =
					String.Format(
						"(new BX.CDialogNet({{ 'content_url':'{0}?path={1}&clientType=WindowManager', 'min_width':'532', 'min_height':'554', 'width':'532', 'height':'554' }})).Show();",
						BXJSUtility.Encode(BXPath.ToVirtualAbsolutePath("~/nordenex/dialogs/Security.aspx")),
						BXJSUtility.Encode(relDir));
			}

			// The control-panel folder settings link needs folder write access and admin-system
			// access.
			if (canCreateDirectory)
			{
				BXHermitagePublicPanelMenuInfo menuInfo = EnsureMenuCreated("Edit.Section", hermitageInfo);

				if (isCanOperateAccessAdminSystem)
				{
					menuInfo.Popup.EnsureSeparator("Edit.Section.CpSeparator");

					var menuItem = menuInfo.Popup.CreateItem();
					menuItem.Title = GetModuleMessage("PublicPanelPopulator.MenuInfoTitle.SectionPropertiesInCp");
					menuItem.Text = GetModuleMessage("Main.PopupMenuItem.InControlPanel");
					menuItem.Sort = 1000;
					menuItem.ClientClickScript =
						String.Format("jsUtils.Redirect([], '{0}?path={1}', {{}})",
							VirtualPathUtility.ToAbsolute("~/nordenex/admin/FileManFolderSettings.aspx"),
							HttpUtility.UrlEncode(relDir));

				}
			}
			#endregion

			#region CACHE
			// The page-cache reset redirects to the URL from BXPublicPage, which appends to a
			// Cache.ClearCache menu.
			if (isCanOperateCacheControl)
			{
				BXHermitagePublicPanelMenuInfo menuInfo = EnsureMenuCreated("Cache.ClearCache", hermitageInfo);

				var menuItem = menuInfo.Popup.CreateItem();
				menuItem.Title = GetModuleMessage("PublicPanelPopulator.MenuInfoTitle.RefreshPageCache");
				menuItem.Text = GetModuleMessage("Main.PopupMenuItem.Text.RefreshPageCache");
				menuItem.IconCssClass = "panel-page-cache";
				menuItem.IsDefault = true;
				menuItem.ClientClickScript = String.Format("jsUtils.Redirect([], '{0}')", BXJSUtility.Encode(BXPublicPage.GetCacheResetUrl()));

				// Component and menu cache items are added only when the include-areas flag is on.
				if (BXConfigurationUtility.GetHermitageIncludeAreasFlag())
				{
					menuItem = menuInfo.Popup.CreateItem();
					menuItem.Title = GetModuleMessage("PublicPanelPopulator.MenuInfoTitle.RefreshComponentsCache");
					menuItem.Text = GetModuleMessage("Main.PopupMenuItem.Text.RefreshComponentsCache");
					menuItem.IconCssClass = "panel-comp-cache";
					menuItem.ClientClickScript = String.Format("jsUtils.Redirect([], '{0}')",
						BXJSUtility.Encode(BXComponent.GetCacheResetUrl()));

					menuItem = menuInfo.Popup.CreateItem();
					menuItem.Title = GetModuleMessage("Main.PopupMenuItem.Title.RefreshMenuCache");
					menuItem.Text = GetModuleMessage("Main.PopupMenuItem.Text.RefreshMenuCache");
					menuItem.IconCssClass = "panel-comp-cache";
					// Posts the RefreshMenuCache event with a freshly generated CSRF token under
					// BXCsrfToken.TokenKey; HandleEvent's matching branch acts on that event name.
					menuItem.ClientClickScript =
						String.Format("BX.ajax({{'method':'POST', 'dataType':'JSON', 'url':'{0}', 'data':{{ 'event':'Nordenex.RefreshMenuCache', '{1}':'{2}'}}}});",
							BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/handlers/Main/HermitageEventHandler.ashx")),
							BXJSUtility.Encode(BXCsrfToken.TokenKey),
							BXJSUtility.Encode(BXCsrfToken.GenerateToken()));
				}
			}
			#endregion

			#region STYLES section

			// The style items need product-settings rights and a current template. Each stylesheet
			// item is added only if the file under "~/nordenex/templates/<template>/" is viewable.
			if (isCanOperateProductSettingsManage)
			{
				BXHermitagePublicPanelMenuInfo menuInfo = EnsureMenuCreated("DeveloperTools.Templates", hermitageInfo);

				BXHermitagePopupMenuItem menuItem;


				string currentTemplate = BXSite.CurrentTemplate;
				if (!String.IsNullOrEmpty(currentTemplate))
				{
					if (BXSecureIO.CheckView(BXPath.Combine("~/nordenex/templates/", currentTemplate, "styles.css")))
					{
						menuItem = menuInfo.Popup.CreateItem();
						menuItem.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifySiteStyles1");
						menuItem.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifySiteStyles");
						menuItem.IconCssClass = "panel-edit-text";
						menuItem.ClientClickScript =
							String.Format("(new BX.CDialogNet({{ 'content_url':'{0}?id={1}&StylesheetEditorMode=SiteStyle&clientType=WindowManager' }})).Show();",
								BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/stylesheeteditor.aspx")),
									BXJSUtility.Encode(currentTemplate));
					}

					if (BXSecureIO.CheckView(BXPath.Combine("~/nordenex/templates/", currentTemplate, "template_styles.css")))
					{
						menuItem = menuInfo.Popup.CreateItem();
						menuItem.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyTemplateStyle1");
						menuItem.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifyTemplateStyle");
						menuItem.IconCssClass = "panel-edit-text";
						menuItem.ClientClickScript =
							String.Format("(new BX.CDialogNet({{ 'content_url':'{0}?id={1}&StylesheetEditorMode=TemplateStyle&clientType=WindowManager' }})).Show();",
									BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/stylesheeteditor.aspx")),
									BXJSUtility.Encode(currentTemplate));
					}

					if (isCanOperateAccessAdminSystem)
					{
						menuInfo.Popup.EnsureSeparator("DeveloperTools.Templates.CpSeparator");

						// A nested container groups the template and site control-panel links
						// under one entry.
						var cpMenuContainer = menuInfo.Popup.CreateContainer();
						cpMenuContainer.Title = cpMenuContainer.Text = GetModuleMessage("Main.PopupMenuItem.InControlPanel");
						cpMenuContainer.Sort = 1000;

						var cpMenuItem = cpMenuContainer.CreateItem();
						cpMenuItem.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifyTemplateInControlPanel");
						cpMenuItem.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifyTemplateInControlPanel1");
						cpMenuItem.ClientClickScript =
							String.Format("jsUtils.Redirect([], '{0}?id={1}&{2}={3}')",
								VirtualPathUtility.ToAbsolute("~/nordenex/admin/TemplateEdit.aspx"),
									currentTemplate,
									"back_url",
									HttpUtility.UrlEncode(HttpContext.Current.Request.RawUrl));

						cpMenuItem = cpMenuContainer.CreateItem();
						cpMenuItem.Title = GetModuleMessage("Main.PopupMenuItem.Title.ModifySiteSettingsInControlPanel");
						cpMenuItem.Text = GetModuleMessage("Main.PopupMenuItem.Text.ModifySiteSettingsInControlPanel1");
						cpMenuItem.ClientClickScript =
							String.Format("jsUtils.Redirect([], '{0}?id={1}&{2}={3}')",
								VirtualPathUtility.ToAbsolute("~/nordenex/admin/SiteEdit.aspx"),
									siteId,
									"back_url",
									HttpUtility.UrlEncode(HttpContext.Current.Request.RawUrl));




					}

				}
			}
			#endregion

			#region SYSTEM MAINTENANCE section
			// System maintenance tools. The SQL statistics item is shown as checked while the mode
			// is on.
			if (isCanOperateSystemMaintenance)
			{
				BXHermitagePublicPanelMenuInfo menuInfo = EnsureMenuCreated("DeveloperTools.Performance", hermitageInfo);

				BXHermitagePopupMenuItem menuItem = menuInfo.Popup.CreateItem();
				menuItem.Title = GetModuleMessage("Main.PopupMenuItem.Title.SqlStat");
				menuItem.Text = GetModuleMessage("Main.PopupMenuItem.Text.SqlStat");
				if (BXConfigurationUtility.IsSqlStatisticsMode)
					menuItem.IconCssClass = "checked";
				// Clicking it posts ToggleSqlStatistics, which HandleEvent flips before
				// redirecting back to the page.
				menuItem.ClientClickScript =
					String.Format("BX.ajax({{'method':'POST', 'dataType':'JSON', 'url':'{0}', 'data':{{ 'event':'Nordenex.ToggleSqlStatistics', '{1}':'{2}'}}}});",
						BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/handlers/Main/HermitageEventHandler.ashx")),
						BXJSUtility.Encode(BXCsrfToken.TokenKey),
						BXJSUtility.Encode(BXCsrfToken.GenerateToken()));

				menuItem = menuInfo.Popup.CreateItem();
				menuItem.Title = GetModuleMessage("MenuItemTitle.SiteMap");
				menuItem.Text = GetModuleMessage("MenuItemText.SiteMap");
				// Opens the debug menu dialog in SiteMap mode; the next item opens the same dialog
				// without a mode parameter.
				menuItem.ClientClickScript =
					String.Format("(new BX.CDialogNet({{ 'content_url':'{0}?debugMenuMode=SiteMap&clientType=WindowManager' }})).Show();",
							BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/DebugMenu.aspx")));

				menuItem = menuInfo.Popup.CreateItem();
				menuItem.Title = GetModuleMessage("MenuItemTitle.MenuTree");
				menuItem.Text = GetModuleMessage("MenuItemText.MenuTree");
				menuItem.ClientClickScript =
					String.Format("(new BX.CDialogNet({{ 'content_url':'{0}?clientType=WindowManager' }})).Show();",
							BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/DebugMenu.aspx")),
								!String.IsNullOrEmpty(relDir) ? BXJSUtility.Encode(HttpUtility.UrlEncode(relDir)) : String.Empty);
			}
			#endregion

			#region Solution Wizards menu
			// Wizard menus need all three rights at once: AccessAdminSystem, ProductSettingsManage
			// and SystemMaintenance.
			if (isCanOperateAccessAdminSystem)
			{
				if (isCanOperateProductSettingsManage)
				{
					if (isCanOperateSystemMaintenance)
					{
						// A per-site option. When it is set, a setup link for the installed
						// solution is offered.
						string InstalledSolution = BXOptionManager.GetOptionString("main", "InstalledSolution", null, siteId);

						if (!String.IsNullOrEmpty(InstalledSolution))
						{
							BXHermitagePublicPanelMenuInfo menuInfo = EnsureMenuCreated("Wizards.ChangeSolutionSettings", hermitageInfo);
							var menuItem = menuInfo.Popup.CreateItem();
							menuItem.Title = GetModuleMessage("Main.PopupMenuItem.Title.WizardSetupSolution");
							menuItem.Text = GetModuleMessage("Main.PopupMenuItem.Text.WizardSetupSolution");
							menuItem.IconCssClass = "bx-popup-item-wizard-icon";
							menuItem.IsDefault = true;
							menuItem.ClientClickScript = String.Format("jsUtils.Redirect([], '{0}?site={1}&act=setup&{2}={3}')",
								VirtualPathUtility.ToAbsolute("~/nordenex/admin/InstallSolutionWizard.aspx"),
									HttpUtility.UrlEncode(siteId),
									"back_url",
									HttpUtility.UrlEncode(HttpContext.Current.Request.RawUrl));
						}


						// The install-solution menu shows unless the per-site hide option is true.
						// It also needs an HTTP context, because it reads the request and may
						// redirect.
						if (!BXOptionManager.GetOption<bool>("Nordenex.Hermitage.PublicPanelMenu", "HideInstallSolutionMenu", false, siteId) && HttpContext.Current != null)
						{
							HttpContext context = HttpContext.Current;
							// This is the second half of a round trip: the "hide" item below links
							// back here with hideMenu and a token.
							if (String.Equals(context.Request["hideMenu"], "wizards_install_solution", StringComparison.OrdinalIgnoreCase))
							{
								// The hide option is stored only when a CSRF token is present and
								// passes the check. Without a valid token, the parameters are
								// still stripped and the page reloads unchanged.
								if (!String.IsNullOrEmpty(context.Request[BXCsrfToken.TokenKey])
									&& BXCsrfToken.CheckToken(context.Request[BXCsrfToken.TokenKey]))
								{
									BXOptionManager.SetOption<bool>("Nordenex.Hermitage.PublicPanelMenu", "HideInstallSolutionMenu",
										true, siteId);
								}
								Uri url = BXSefUrlManager.CurrentUrl;

								NameValueCollection queryStrs = HttpUtility.ParseQueryString(url.Query);
								queryStrs.Remove("hideMenu");
								queryStrs.Remove(BXCsrfToken.TokenKey);

								// Redirects to the same path without the two parameters, and drops
								// the "?" when no other parameter remains. Response.Redirect with
								// one argument ends the response.
								HttpContext.Current.Response.Redirect(queryStrs.Count > 0
									? url.AbsolutePath + "?" + queryStrs : url.AbsolutePath);
							}
							else
							{

								BXHermitagePublicPanelMenuInfo menuInfo = EnsureMenuCreated("Wizards.InstallSolution", hermitageInfo);

								var menuItem = menuInfo.Popup.CreateItem();
								menuItem.Text = GetModuleMessage("PublicPanelPopulator.MenuInfoText.TestNewSolution");
								menuItem.Title = GetModuleMessage("PublicPanelPopulator.MenuInfoTitle.TestNewSolution");
								menuItem.IsDefault = true;
								menuItem.ClientClickScript = string.Format("jsUtils.Redirect([], '{0}')", VirtualPathUtility.ToAbsolute("~/nordenex/admin/InstallSolutionWizard.aspx"));

								menuItem = menuInfo.Popup.CreateItem();
								Uri url = BXSefUrlManager.CurrentUrl;
								NameValueCollection queryStrs = HttpUtility.ParseQueryString(url.Query);
								queryStrs["hideMenu"] = "wizards_install_solution";
								// A new token is generated on every render, so the hide link
								// carries a token that BXCsrfToken.CheckToken validates on the
								// return trip.
								queryStrs[BXCsrfToken.TokenKey] = BXCsrfToken.GenerateToken();
								menuItem.Text = GetModuleMessage("Main.PopupMenuItem.Text.HideThisMenuButton");
								menuItem.Title = GetModuleMessage("Main.PopupMenuItem.Title.HideThisMenuButton");
								menuItem.ClientClickScript = string.Format("jsUtils.Redirect([], '{0}?{1}')",
									BXJSUtility.Encode(url.AbsolutePath),
										BXJSUtility.Encode(queryStrs.ToString()));
								menuItem.Sort = 900;

								menuInfo.Popup.EnsureSeparator("Wizards.InstallSolution.SiteSeparator");

								var container = menuInfo.Popup.CreateContainer();
								container.Title = container.Text = GetModuleMessage("Main.PopupMenuItem.Text.Go2Site");
								container.Sort = 1000;

								// Active sites are cached in the application memory cache for 60
								// minutes (absolute expiry, no sliding expiry, low priority), with
								// a dependency on the "site:all" tag.
								const string activeSitesCacheKey = "_BX_MAIN_HERMITAGE_MENU_ACTIVE_SITES";
								var sites = (BXCacheManager.MemoryCache.Application.Get(activeSitesCacheKey) ?? null) as BXSiteCollection;
								if (sites == null)
								{
									using (BXTagCachingScope cachingScope = BXTagCachingScope.Open(activeSitesCacheKey))
									{
										BXFilter filter = new BXFilter(new BXFilterItem(BXSite.Fields.Active,
											BXSqlFilterOperators.Equal, true));
										var orderBy = new BXOrderBy(new BXOrderByPair(BXSite.Fields.ID, BXOrderByDirection.Asc));
										sites = BXSite.GetList(filter, orderBy,
											new BXSelect(BXSelectFieldPreparationMode.Normal,
												BXSite.Fields.ID,
												BXSite.Fields.Name,
												BXSite.Fields.SiteName,
												BXSite.Fields.Directory), null, BXTextEncoder.EmptyTextEncoder);
										cachingScope.AddTag("site:all");
										BXCacheManager.MemoryCache.Application.Insert(activeSitesCacheKey, sites,
											cachingScope.CreateDependency(), DateTime.Now.AddMinutes(60), System.Web.Caching.Cache.NoSlidingExpiration,
											System.Web.Caching.CacheItemPriority.Low, null);
									}
								}

								// The index stays -1 when the site id is empty or no listed site
								// matches it, and in that case every site is simply appended in id
								// order.
								int currentSiteIndex = String.IsNullOrEmpty(siteId) ? -1 : sites.FindIndex(delegate(BXSite x) { return x.Id == siteId; });

								for (int i = 0; i < sites.Count; i++)
								{
									BXSite site = sites[i];

									var siteItem = new BXHermitagePopupMenuItem();
									// Display name fallback: SiteName, then Name, then Id, so an
									// item always gets some text.
									var siteName = site.SiteName;
									if (String.IsNullOrEmpty(siteName))
										siteName = site.Name;

									if (String.IsNullOrEmpty(siteName))
										siteName = site.Id;

									// The default site's label gets a localized suffix; the
									// current site gets the "checked" icon.
									siteItem.Text = (BXSite.DefaultSite != null &&
										site.Id == BXSite.DefaultSite.Id)
														? siteName + " " + GetModuleMessage("Main.PopupMenuItem.Text.DefaultSite")
														: siteName;

									siteItem.Title = String.Format(GetModuleMessage("Main.PopupMenuItem.Title.Go2Site"), siteItem.Text);

									if (BXSite.Current != null && site.Id == BXSite.Current.Id)
										siteItem.IconCssClass = "checked";

									siteItem.ClientClickScript = String.Format("jsUtils.Redirect([], '{0}')",
																			   BXJSUtility.Encode(site.DirectoryAbsolutePath));

									// The current site is moved to the top. With sites [s1, s2,
									// s3] and s2 current, the list becomes [s2, s1, s3].
									if (i != currentSiteIndex)
										container.Items.Add(siteItem);
									else
										container.Items.Insert(0, siteItem);
								}
							}
						}
					}
				}
			}
			#endregion
		}

		/// <summary>
		/// Rejects a null info object, then lets the panel info create or return the standard menu
		/// with the given id.
		/// </summary>
		private static BXHermitagePublicPanelMenuInfo EnsureMenuCreated(string id, BXHermitagePublicPanelInfo info)
		{
			if (info == null)
				throw new ArgumentNullException("info");
			return info.EnsureStandardMenuCreated(id);
		}

		/// <summary>
		/// Lists one level of child folders of srcPath as admin menu items under the item for
		/// srcPath. The root uses the bare prefix as its parent id; a non-empty path uses the
		/// prefix plus the encoded path.
		/// </summary>
		private void DirectoryList2Menu(string srcPath, BXAdminMenuItemCollection collection)
		{
			if (collection == null)
				throw new ArgumentNullException("collection");

			string parentItemId = !string.IsNullOrEmpty(srcPath)
									? string.Format("{0}_{1}", FileManagerMenuItemId, HttpUtility.UrlEncode(srcPath))
									: FileManagerMenuItemId;

			// Each row provides a "path" and a "name" column; rows are turned into items in
			// listing order.
			DataView dataView = BXSecureIO.DirectoryList(srcPath, false, null);
			int index = 1;

			foreach (DataRowView row in dataView)
			{
				string directory = (string)row["path"];
				// The path is lowercased before encoding, so item ids match the lower-case ids
				// that BuildFileManMenu builds for the same folder.
				string encodedDirectory = HttpUtility.UrlEncode(directory.ToLowerInvariant());

				string currentItemId = string.Format("{0}_{1}", FileManagerMenuItemId, encodedDirectory);
				var tempItem = new BXAdminMenuItem(currentItemId, (string)row["name"],
					string.Format("/nordenex/admin/FileMan.aspx?path={0}", encodedDirectory), parentItemId);
				tempItem.ModuleId = ModuleId;
				tempItem.AdditionalUrls.Add(string.Format("/nordenex/admin/FileManEdit.aspx?path={0}", encodedDirectory));
				// Sorting follows listing order, starting at 1.
				tempItem.Sorting = index++;

				// A second listing per child decides whether it is Dynamic, meaning it has its own
				// subfolders to expand on demand.
				DataView adminMenuDirViewList = BXSecureIO.DirectoryList(directory, false, null);
				tempItem.Dynamic = adminMenuDirViewList.Count > 0;
				tempItem.Icon = ("fileman_menu_foldericon");
				tempItem.PageIcon = ("fileman_page_foldericon");

				collection.Add(tempItem);
			}
		}

		/// <summary>
		/// Sends OnGlobalOptionsSubscribe to every listener and turns each Ok reply into a child
		/// item of the global settings entry. Returns null when nobody answered, and an empty array
		/// when no reply was Ok.
		/// </summary>
		private BXAdminMenuItem[] GetModuleGlobalSettings()
		{
			var settingsCommand = new BXCommand("Nordenex.Main.OnGlobalOptionsSubscribe");
			settingsCommand.Send();
			Dictionary<string, BXCommandResult> commandResultDictionary = settingsCommand.CommandResultDictionary;
			int subscribersCount = commandResultDictionary != null ? commandResultDictionary.Count : 0;
			if (subscribersCount == 0)
			{
				return null;
			}
			var resultMenuItems = new List<BXAdminMenuItem>();
			foreach (string key in commandResultDictionary.Keys)
			{
				BXCommandResult commandResult = commandResultDictionary[key];
				if (commandResult.CommandResult ==
					BXCommandResultType.Ok)
				{
					// The key is the one each subscriber stored its result under (this class uses
					// its full type name). The same encoded key forms the item id suffix and the
					// module_id parameter.
					string keyHttpEncoded = HttpUtility.UrlEncode(key);
					// The reply text becomes the item title. Each item has
					// ModuleGlobalSettingsMenuItemId as its parent and sort value 80.
					var tempItem = new BXAdminMenuItem(ModuleGlobalSettingsMenuItemId + "_" + keyHttpEncoded, commandResult.Result.ToString(), "/nordenex/admin/Settings.aspx?module_id=" + keyHttpEncoded, ModuleGlobalSettingsMenuItemId, null, 80);

					resultMenuItems.Add(tempItem);
				}
			}
			return resultMenuItems.ToArray();
		}

		/// <summary>
		/// Builds the whole admin menu as a flat list. Five top-level sections have sort values 10
		/// to 50 and an empty parent id; every other item names its parent by id.
		/// </summary>
		public BXAdminMenuItemCollection GetAdminMenu(string[] arOpenSections)
		{
			var adminMenu = new BXAdminMenuItemCollection();
			// The open sections decide whether the dynamic global settings children are built now
			// rather than on demand.
			var openedSections = new List<string>(arOpenSections);
			var principal = HttpContext.Current.User as BXPrincipal;

			// Constructor arguments are id, text, URL, parent id (empty for a top-level item),
			// extra URLs that also select the item, and a sort value.
			BXAdminMenuItem tempItem = new BXAdminMenuItem("global_menu_content", GetMessage("Menu.Toolbar.Content"), "/nordenex/admin/ContentIndex.aspx", string.Empty, null, 10);
			tempItem.Icon = "button_content";
			tempItem.PageIcon = "content_title_icon";
			tempItem.IndexIcon = "content_page_icon";
			tempItem.ModuleId = ModuleId;
			adminMenu.Add(tempItem);

			tempItem = new BXAdminMenuItem("global_menu_services", GetMessage("Menu.Toolbar.Services"), null, string.Empty, null, 20);
			tempItem.Icon = "button_services";
			tempItem.PageIcon = "services_title_icon";
			tempItem.IndexIcon = "services_page_icon";
			tempItem.ModuleId = ModuleId;
			adminMenu.Add(tempItem);

			tempItem = new BXAdminMenuItem("global_menu_store", GetMessage("Menu.Toolbar.Shop"), null, string.Empty, null, 30);
			tempItem.Icon = "button_store";
			tempItem.PageIcon = "store_title_icon";
			tempItem.IndexIcon = "store_page_icon";
			tempItem.ModuleId = ModuleId;
			adminMenu.Add(tempItem);

			tempItem = new BXAdminMenuItem("global_menu_statistics", GetMessage("Menu.Toolbar.Statistic"), null, string.Empty, null, 40);
			tempItem.Icon = "button_statistics";
			tempItem.PageIcon = "statistics_title_icon";
			tempItem.IndexIcon = "statistics_page_icon";
			tempItem.ModuleId = ModuleId;
			adminMenu.Add(tempItem);

			tempItem = new BXAdminMenuItem("global_menu_settings", GetMessage("Menu.Toolbar.Settings"), "/nordenex/admin/AllSettingsIndex.aspx", string.Empty, null, 50);
			tempItem.Icon = "button_settings";
			tempItem.PageIcon = "settings_title_icon";
			tempItem.IndexIcon = "settings_page_icon";
			tempItem.ModuleId = ModuleId;
			adminMenu.Add(tempItem);

			// Any role granting UserView is enough to show the user list.
			bool isCanUserViewOperationsExist = principal.GetUserOperationRoles("UserView").Length != 0;
			bool isCanAuthorizationSettingsView = principal.IsCanOperate("AuthorizationSettingsView");
			// The authorization parent item shows if either the user list or the roles, tasks and
			// operations pages are available to the user.
			if (isCanUserViewOperationsExist || isCanAuthorizationSettingsView)
			{
				tempItem = new BXAdminMenuItem("authorization_manager", GetMessage("Menu.Auth.Title"), "/nordenex/admin/AuthUsersList.aspx", "global_menu_settings", null, 40);
				tempItem.Icon = "user_menu_icon";
				tempItem.PageIcon = "user_page_icon";
				tempItem.IndexIcon = "menu_users";
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);
			}

			// check principal rights to show users page
			if (isCanUserViewOperationsExist)
			{
				adminMenu.Add(new BXAdminMenuItem("authorization_users", GetMessage("Menu.Auth.Users"), "/nordenex/admin/AuthUsersList.aspx", "authorization_manager", new[] { "/nordenex/admin/AuthUsersEdit.aspx" }, 30, false, ModuleId));
			}

			// check principal rights to show roles page
			if (isCanAuthorizationSettingsView)
			{
				adminMenu.Add(new BXAdminMenuItem("authorization_roles", GetMessage("Menu.Auth.Roles"), "/nordenex/admin/AuthRolesList.aspx", "authorization_manager", new[] { "/nordenex/admin/AuthRolesEdit.aspx", "/nordenex/admin/AuthRolesSync.aspx" }, 40, false, ModuleId));

				// check principal rights to show tasks page
				adminMenu.Add(new BXAdminMenuItem("authorization_tasks", GetMessage("Menu.Auth.Tasks"), "/nordenex/admin/AuthTasksList.aspx", "authorization_manager", new[] { "/nordenex/admin/AuthTasksEdit.aspx" }, 50, false, ModuleId));

				// check principal rights to show operations page
				adminMenu.Add(new BXAdminMenuItem("authorization_operations", GetMessage("Menu.Auth.Operations"), "/nordenex/admin/AuthOperationsList.aspx", "authorization_manager", new[] { "/nordenex/admin/AuthOperationsEdit.aspx" }, 60, false, ModuleId));
			}


			// Everything from here to the URL-rewriting item requires ProductSettingsView.
			if (principal.IsCanOperate("ProductSettingsView"))
			{
				//settings section
				tempItem = new BXAdminMenuItem("main_settings", GetMessage("Menu.Main.Settings"), "/nordenex/admin/SettingsIndex.aspx", "global_menu_settings", null, 70);
				tempItem.Icon = "sys_menu_icon";
				tempItem.PageIcon = "sys_page_icon";
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				//site subsection
				tempItem = new BXAdminMenuItem("main_sites", GetMessage("Menu.Main.Sites"), "/nordenex/admin/SiteAdmin.aspx", "main_settings", null, 40);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				//site files item
				tempItem = new BXAdminMenuItem("main_siteslist", GetMessage("Menu.Main.SiteList"), "/nordenex/admin/SiteAdmin.aspx", "main_sites", new[] { "/nordenex/admin/SiteEdit.aspx" }, 40);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				//site templates item
				tempItem = new BXAdminMenuItem("main_templates", GetMessage("Menu.Main.SiteTemplates"), "/nordenex/admin/Template.aspx", "main_sites", new[] { "/nordenex/admin/TemplateEdit.aspx" }, 40);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				//Languages - the list of language packs and creation of new one
				tempItem = new BXAdminMenuItem("main_language", GetMessage("Menu.Main.Languages"), "/nordenex/admin/Language.aspx", "main_settings", new[] { "/nordenex/admin/LanguageEdit.aspx" }, 50);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				//Mail - subsection with mail features*
				tempItem = new BXAdminMenuItem("main_mail", GetMessage("Menu.Main.Mailer"), "/nordenex/admin/Mailer.aspx", "main_settings", null, 60);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				// Mail templates - creation and editing mail templates
				tempItem = new BXAdminMenuItem("main_mailer_templates", GetMessage("Menu.Main.MailerTemplates"), "/nordenex/admin/Mailer.aspx", "main_mail", new[] { "/nordenex/admin/MailerEdit.aspx" }, 30);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				// System mail events - assign mail templates to system mail events
				tempItem = new BXAdminMenuItem("main_mailer_types", GetMessage("Menu.Main.MailerTypes"), "/nordenex/admin/MailerTypes.aspx", "main_mail", null, 40);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);



				//Modules - list of CMS modules with the ability to install / uninstall.
				tempItem = new BXAdminMenuItem("main_modules", GetMessage("Menu.Main.Modules"), "/nordenex/admin/Modules.aspx", "main_settings", new[] { "/nordenex/admin/ModulesInstall.aspx" }, 70);
				adminMenu.Add(tempItem);

				//User fields
				tempItem = new BXAdminMenuItem("main_user_settings", GetMessage("Menu.Main.UserSettings"), "/nordenex/admin/UserSettings.aspx", "main_settings", null, 650);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				//Custom fields
				tempItem = new BXAdminMenuItem("main_custom_fields", GetMessage("Menu.Main.CustomFields"), "/nordenex/admin/CustomField.aspx", "main_settings", new[] { "/nordenex/admin/CustomFieldEdit.aspx" }, 700);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				// CAPTCHA
				tempItem = new BXAdminMenuItem("main_captcha", "CAPTCHA", "/nordenex/admin/Captcha.aspx", "main_settings", null, 710);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				// IIS application optimization
				tempItem = new BXAdminMenuItem("main_app_optim", GetMessage("Menu.Main.AppOptimization"), "/nordenex/admin/AppOptimization.aspx", "main_settings", null, 710);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				//Solutions
				tempItem = new BXAdminMenuItem("main_solutions", GetMessage("Menu.Main.Solutions"), "/nordenex/admin/SolutionList.aspx", "main_settings", new[] { "/nordenex/admin/SolutionEdit.aspx" }, 800);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				//Global options
				tempItem = new BXAdminMenuItem(ModuleGlobalSettingsMenuItemId, GetMessage("Menu.Main.GlobalSettings"), "/nordenex/admin/Settings.aspx", "main_settings", null, 80) { Dynamic = true };
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);
				// Children are built now when the section is open or when the current page is
				// Settings.aspx, so the page shows an expanded entry.
				if (openedSections.Contains(ModuleGlobalSettingsMenuItemId) ||
					HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath.Equals("~/nordenex/admin/Settings.aspx", StringComparison.InvariantCultureIgnoreCase))
				{
					BXAdminMenuItem[] subItems = GetModuleGlobalSettings();
					if (subItems != null && subItems.Length > 0)
						adminMenu.AddRange(subItems);
				}

				//Utilities
				tempItem = new BXAdminMenuItem("main_tools", GetMessage("Menu.Tools.Title"), "/nordenex/admin/ToolsIndex.aspx", "global_menu_settings", null, 80);
				tempItem.Icon = "util_menu_icon";
				tempItem.PageIcon = "util_page_icon";
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				//Journaling
				tempItem = new BXAdminMenuItem("main_logviewer", GetMessage("Menu.Tools.Log"), "/nordenex/admin/LogViewer.aspx", "main_tools", null, 40);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				//Schedule task log
				tempItem = new BXAdminMenuItem("main_tools_schedulerlog", GetMessage("Menu.Tools.SchedulerLog"), "/nordenex/admin/Scheduler.aspx", "main_tools", null, 100);
				adminMenu.Add(tempItem);

				//Events Subscriptions
				tempItem = new BXAdminMenuItem("main_tools_events_subscriptions", GetMessage("Menu.Tools.EventsSubscriptions"), "/nordenex/admin/EventSubscriptions.aspx", "main_tools", null, 90);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				//URL Rewriting
				tempItem = new BXAdminMenuItem("main_tools_url_rewriting", GetMessage("Menu.Tools.UrlRewriting"), "/nordenex/admin/UrlRewriting.aspx", "main_settings", new[] { "/nordenex/admin/UrlRewritingEdit.aspx" }, 90);
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);
			}

			// Shown only when the updater is enabled and the user has UpdateSystem.
			if (BXApplicationHelper.UpdaterEnabled &&
				principal.IsCanOperate("UpdateSystem"))
			{
				//Updates
				tempItem = new BXAdminMenuItem("main_tools_update_system", GetMessage("Menu.Tools.UpdateSystem"), "/nordenex/admin/UpdateSystem.aspx", "global_menu_settings", new[] { "/nordenex/admin/UpdateSystemLog.aspx", "/nordenex/admin/UpdateSystemSettings.aspx" }, 110);
				tempItem.Icon = "update_menu_icon";
				tempItem.PageIcon = "update_page_icon";
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);
			}

			if (principal.IsCanOperate("FileManage"))
			{
				//fileman
				tempItem = new BXAdminMenuItem(FileManagerMenuItemId + "_" + HttpUtility.UrlEncode("~"), GetMessage("Menu.Main.SiteStructure"), "/nordenex/admin/FileMan.aspx", "global_menu_content", new[] { "/nordenex/admin/FileManEdit.aspx", "/nordenex/admin/FileManView.aspx", "/nordenex/admin/FileManSecurity.aspx", "/nordenex/admin/FileManUpload.aspx", "/nordenex/admin/FileManNewFolder.aspx" }, 40) { Dynamic = true };
				tempItem.Icon = "fileman_menu_icon";
				tempItem.PageIcon = "fileman_page_icon";
				tempItem.ModuleId = ModuleId;
				adminMenu.Add(tempItem);

				// Works on a copy, so the caller's array is not changed when the current page's
				// folder is added.
				var sections = new List<string>(arOpenSections);
				// On a file-manager page, that page's path becomes the selected item and is
				// treated as open. Any exception in this step is swallowed, and the menu is built
				// without a selection.
				var singlePage = HttpContext.Current.CurrentHandler as IBXFileManPage;
				if (singlePage != null)
				{
					try
					{
						string menuItemId = FileManagerMenuItemId + "_" + HttpUtility.UrlEncode(singlePage.ProvidePath());
						BXAdminMenuManager.SetSelected(menuItemId);
						sections.Add(menuItemId);
					}
					// ReSharper disable EmptyGeneralCatchClause
					catch
						// ReSharper restore EmptyGeneralCatchClause
					{
					}
				}

				// The subtree is built only when some open section is a file-manager id; otherwise
				// the root stays collapsed and Dynamic.
				if (sections.Exists(s => s.StartsWith(FileManagerMenuItemId)))
				{
					BuildFileManMenu(adminMenu, tempItem, sections);
				}
			}

			// Reputation
			bool tempAdminPage2Log = principal.IsCanOperate("RatingManagement");
			bool tempAdminKernelLog = principal.IsCanOperate("PromotionManagement");
			// The rating-and-promotion group appears if either right is held; each child item then
			// needs its own right.
			if (tempAdminPage2Log || tempAdminKernelLog)
			{
				BXAdminMenuItem menuItem = new BXAdminMenuItem("menu_rating_and_promo", GetMessage("AdminMenuItem.RatingTitle"),
												"/nordenex/admin/RatingIndex.aspx", "global_menu_services");

				menuItem.ModuleId = ModuleId;
				menuItem.Icon = "rating_menu_icon";
				menuItem.PageIcon = "rating_title_icon";
				adminMenu.Add(menuItem);

				if (tempAdminPage2Log)
				{
					var subItem =
						new BXAdminMenuItem("menu_rating_list", GetMessage("AdminMenuItem.RatingListTitle"),
									"/nordenex/admin/RatingList.aspx", "menu_rating_and_promo",
									new[] { "/nordenex/admin/RatingEdit.aspx", }, 10, false, ModuleId);

					subItem.Icon = "rating_menu_icon";
					subItem.PageIcon = "rating_title_icon";
					adminMenu.Add(subItem);
				}
				if (tempAdminKernelLog)
				{
					var subItem =
						new BXAdminMenuItem("menu_promo_list", GetMessage("AdminMenuItem.PromoRuleListTitle"),
												"/nordenex/admin/PromoRuleList.aspx", "menu_rating_and_promo",
												new[] { "/nordenex/admin/PromoRuleEdit.aspx", }, 15, false, ModuleId);

					subItem.Icon = "promo_menu_icon";
					subItem.PageIcon = "promo_title_icon";
					adminMenu.Add(subItem);
				}


			}

			return adminMenu;
		}

		/// <summary>
		/// For each open file-manager section, lists the folders under every ancestor of its path.
		/// With "/" as the separator, "~/docs/api" lists the children of "~", "~/docs" and
		/// "~/docs/api", each under the parent id of that prefix.
		/// </summary>
		private void BuildFileManMenu(BXAdminMenuItemCollection collection, BXAdminMenuItem parent, List<string> arOpenSections)
		{
			string parentItemId = parent.ItemId;

			string itemIdPrefix = FileManagerMenuItemId + "_";

			var filteredSections = new List<string>();
			foreach (string s in arOpenSections)
			{
				if (s.StartsWith(itemIdPrefix))
					filteredSections.Add(s);
			}
			// The sort only fixes the processing order; checkedPathList prevents a folder from
			// being listed twice whatever the order.
			filteredSections.Sort();

			var checkedPathList = new List<string>();

			foreach (string section in filteredSections)
			{
				// The lowercased path gives parent ids that match the lower-case child ids built
				// in this method and in DirectoryList2Menu.
				string path = HttpUtility.UrlDecode(section.Substring(itemIdPrefix.Length)).ToLowerInvariant();
				if (checkedPathList.Contains(path))
					continue;

				// An empty path yields no segments, so nothing is listed for that section.
				string[] sDirName = String.IsNullOrEmpty(path) ? new string[0] : path.Split(BXPath.AltDirectorySeparatorChar);

				var sDirPathPartial = new StringBuilder();
				for (int i = 0; i < sDirName.Length; i++)
				{
					if (i > 0)
						sDirPathPartial.Append(BXPath.AltDirectorySeparatorChar);
					sDirPathPartial.Append(sDirName[i]);

					string sDirPath = sDirPathPartial.ToString();
					if (checkedPathList.Contains(sDirPath))
						continue;

					// The parent id for this prefix. For "~" it is "main_fileman_%7e", the root
					// item built in GetAdminMenu.
					string currentParentId = itemIdPrefix + HttpUtility.UrlEncode(sDirPath);

					DataView adminMenuDirList = BXSecureIO.DirectoryList(sDirPath, false, null);

					int index = 1;
					foreach (DataRowView adminMenuDirViewRow in adminMenuDirList)
					{
						string directory = (string)adminMenuDirViewRow["path"];
						string encodedDirectory = HttpUtility.UrlEncode(directory.ToLowerInvariant());

						string currentItemId = itemIdPrefix + encodedDirectory;
						var tempItem = new BXAdminMenuItem(currentItemId, (string)adminMenuDirViewRow["name"],
							string.Format("/nordenex/admin/FileMan.aspx?path={0}", encodedDirectory), currentParentId);
						tempItem.AdditionalUrls.Add(string.Format("/nordenex/admin/FileManEdit.aspx?path={0}", encodedDirectory));
						tempItem.Sorting = index++;
						tempItem.Dynamic = true;
						tempItem.Icon = "fileman_menu_foldericon";
						tempItem.PageIcon = "fileman_page_foldericon";
						tempItem.ModuleId = ModuleId;

						try
						{
							// An ArgumentException from Add is swallowed, so that item is skipped
							// and the remaining folders are still added.
							collection.Add(tempItem);
						}
						catch (ArgumentException)
						{
						}

					}

					// Records the prefix once its children are listed, so sections sharing
					// ancestors skip them.
					checkedPathList.Add(sDirPath);
				}
				sDirPathPartial.Length = 0;
			}
		}

		public override BXModuleInstaller GetInstaller()
		{
			// The installer is built around this module instance.
			return new BXMainModuleInstaller(this);
		}
	}
}
