/*
 * Describes the "search" module to the host: its id, its localized name and description, its
 * installer, its admin menu and its replies to the three events named in its listener attributes.
 * ReceiveMessage lowercases the action name and answers each of those events with a result. The
 * menu is built only for principals allowed "ProductSettingsView". The nested Options class reads
 * and writes the module settings in the "Search" section of BXOptionManager, each with a default.
 * It also turns the file and folder masks into cached, anchored, case-insensitive regexes. Each
 * regex is compiled again only when the trimmed mask text changes.
 */
using System;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using Nordenex;
using Nordenex.Components;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.Search
{
	/// <summary>
	/// Определяет методы и свойства для работы с ресурсами модуля search.
	/// </summary>
	[BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsSubscribe", "search")]
	[BXModuleAsEventListener("Nordenex.Main.OnGlobalOptionsEdit", "search")]
	[BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", "search")]
	public class BXSearchModule : BXModule
	{
		/// <summary>
		/// Параметр, информирующий компонетны Nordenex.Search.socr.SearchFormComponent, Nordenex.Search.SearchResultComponent
		/// и Nordenex.Search.SearchTagsComponent подключить необходимые для работы стили, если это указано в параметре.
		/// </summary>
		public const string DisplaySearchResultsParameter = "DisplaySearchResults";

		/// <summary>
		/// Возвращает строковый идентификатор модуля.
		/// </summary>
		///	<returns>
		///		<para>Строка, определяющая модуль.</para>
		///	</returns>
		public override string ModuleId
		{
			get
			{
				return "search";
			}
		}

		/// <summary>
		/// Возвращает имя модуля.
		/// </summary>
		///	<returns>
		///		<para>Строка, содержащая имя модуля.</para>
		///	</returns>
		public override string Name
		{
			get
			{
				return GetMessage("Module.Name");
			}
		}

		/// <summary>
		/// Возвращает описание модуля.
		/// </summary>
		public override string Description
		{
			get
			{
				return GetMessage("Module.Description");
			}
		}

		/// <summary>
		/// Возвращает инсталлятор модуля, который при удалении стирает и временные файлы индексатора.
		/// </summary>
		public override BXModuleInstaller GetInstaller()
		{
			return new BXSearchModuleInstaller(this);
		}

		/// <summary>
		/// Отвечает на указанную команду и, необязательно, аргументы для неё.
		/// </summary>
		/// <param name="command">Команда, на которую требуется ответ.</param>
		public override void ReceiveMessage(BXCommand command)
		{
			// Because the action is lowercased, the case labels are written in lowercase; actions
			// that match no label add no result.
			switch (command.Action.ToLowerInvariant())
			{
				case "nordenex.main.onglobaloptionssubscribe":
					// Subscribing to the global options gets the module's display name back.
					command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, Name));
					break;

				case "nordenex.main.onglobaloptionsedit":
					// An options edit request gets the path of the options control back.
					command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, "~/nordenex/modules/search/Options.ascx"));
					break;

				case "nordenex.modules.bxadminmenumanager.onbuildadminmenu":
				{
					string[] arOpenSections;
					// The "OpenSections" parameter is optional; when it is missing, an empty array
					// is passed on, and when it is present, it must be a string[] or the cast
					// throws.
					if (command.Parameters.ContainsKey("OpenSections"))
						arOpenSections = (string[])command.Parameters["OpenSections"];
					else
						arOpenSections = new string[0];

					command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, GetAdminMenu(arOpenSections)));
					break;
				}
			}
		}

		/// <summary>
		/// Возвращает текст инрормационного сообщения.
		/// </summary>
		/// <param name="key">Ключ сообщения</param>
		/// <returns>Текст информационного сообщения.</returns>
		public static string GetMessage(string key)
		{
			return GetMessage(key, false);
		}

		/// <summary>
		/// Возвращает текст инрормационного сообщения.
		/// </summary>
		/// <param name="key">Ключ сообщения.</param>
		/// <param name="encode">Текст сообщения должен быть закодирован.</param>
		/// <returns>Текст информационного сообщения.</returns>
		public static string GetMessage(string key, bool encode)
		{
			// An empty key throws ArgumentNullException, the same as a null key.
			if (String.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			// With encode set to true, the text is HTML-encoded so it can go straight into markup.
			string m = BXLoc.GetModuleMessage("search", key);
			return encode ? HttpUtility.HtmlEncode(m) : m;
		}

		/// <summary>
		/// Возвращает структуру, описывающую административное меню модуля для текущего пользователя.
		/// </summary>
		/// <param name="arOpenSections">Массив имён разделов меню, для которых следует отобразить соответствующие подразделы.</param>
		/// <returns>Объект <see cref="BXAdminMenuItemCollection"/>, содержащий описание меню.</returns>
		public BXAdminMenuItemCollection GetAdminMenu(string[] arOpenSections)
		{
			BXAdminMenuItemCollection result = new BXAdminMenuItemCollection();

			// Without the permission the method returns an empty collection, not null.
			if (BXPrincipal.Current.IsCanOperate("ProductSettingsView"))
			{
				BXAdminMenuItem searchSettings = new BXAdminMenuItem("search_settings", GetMessage("Menu.Search"), "/nordenex/admin/SearchSettingsIndex.aspx", "global_menu_settings", null, 70);
				searchSettings.Icon = "search_menu_icon";
				searchSettings.PageIcon = "search_page_icon";
				searchSettings.ModuleId = ModuleId;

				result.Add(searchSettings);

				// This item and the tags item pass "search_settings", the id of the settings item,
				// as their fourth argument, with sort values 40 and 50.
				BXAdminMenuItem searchReindex = new BXAdminMenuItem("search_reindex", GetMessage("Menu.Search.Reindex"), "/nordenex/admin/SearchReindex.aspx", "search_settings", null, 40);
				searchReindex.ModuleId = ModuleId;

				result.Add(searchReindex);

				// The extra array names the tag edit page together with the tag list page of this
				// item.
				BXAdminMenuItem searchTags = new BXAdminMenuItem("search_tags", GetMessage("Menu.Search.Tags"), "/nordenex/admin/SearchContentTagList.aspx", "search_settings", new string[] { "/nordenex/admin/SearchContentTagEdit.aspx" }, 50);
				searchTags.ModuleId = ModuleId;

				result.Add(searchTags);
			}

			return result;
		}

		public static BXComponentGroup GetComponentGroup()
		{
			return new BXComponentGroup("search", BXSearchModule.GetMessage("Module.Name"), 100, BXComponentGroup.Utility);
		}

		#region Internal classes

		/// <summary>
		/// Each property reads or writes one "Search" option, and each getter falls back to the
		/// default shown.
		/// </summary>
		public static class Options
		{
			/// <summary>
			/// Each mask/regex pair caches the last trimmed mask and the regex built from it; the
			/// regex getters compare against the mask to reuse the regex.
			/// </summary>
			private static string currentIncludeRegexMask;
			private static Regex currentIncludeRegex;
			private static string currentExcludeRegexMask;
			private static Regex currentExcludeRegex;

			private static string currentFolderIncludeRegexMask;
			private static Regex currentFolderIncludeRegex;
			private static string currentFolderExcludeRegexMask;
			private static Regex currentFolderExcludeRegex;

			/// <summary>
			/// Separators split a mask setting into single masks; chars are the two wildcards that
			/// CreateMaskRegex replaces.
			/// </summary>
			private static readonly char[] separators = new char[] { ';', ',' };
			private static readonly char[] chars = new char[] { '*', '?' };

			public static int MaxFileSizeKB
			{
				get
				{
					try
					{
						// Any exception while reading the option also gives 500, the same as the
						// default.
						return BXOptionManager.GetOption<int>("Search", "MaxFileSizeKB", 500);
					}
					catch
					{
						return 500;
					}
				}
				set
				{
					BXOptionManager.SetOption("Search", "MaxFileSizeKB", value);
				}
			}

			public static string IncludeMask
			{
				get
				{
					return BXOptionManager.GetOption<string>("Search", "IncludeMask", "*.aspx;*.html;*.htm");
				}
				set
				{
					BXOptionManager.SetOption("Search", "IncludeMask", value);
				}
			}

			public static string ExcludeMask
			{
				get
				{
					return BXOptionManager.GetOption<string>("Search", "ExcludeMask", "~/app_offline.htm");
				}
				set
				{
					BXOptionManager.SetOption("Search", "ExcludeMask", value);
				}
			}

			public static string FolderIncludeMask
			{
				get
				{
					return BXOptionManager.GetOption<string>("Search", "FolderIncludeMask", "");
				}
				set
				{
					BXOptionManager.SetOption("Search", "FolderIncludeMask", value);
				}
			}

			public static string FolderExcludeMask
			{
				get
				{
					return BXOptionManager.GetOption<string>("Search", "FolderExcludeMask", "~/nordenex;~/APP_Code;~/APP_Data;~/Bin");
				}
				set
				{
					BXOptionManager.SetOption("Search", "FolderExcludeMask", value);
				}
			}

			public static bool UseStemming
			{
				get
				{
					return BXOptionManager.GetOption<bool>("Search", "UseStemming", true);
				}
				set
				{
					BXOptionManager.SetOption("Search", "UseStemming", value);
				}
			}

			public static string StemmingWordChars
			{
				get
				{
					return BXOptionManager.GetOption<string>("Search", "StemmingWordChars", "");
				}
				set
				{
					BXOptionManager.SetOption("Search", "StemmingWordChars", value);
				}
			}

			public static bool UseSimplifiedRanking
			{
				get
				{
					return BXOptionManager.GetOption<bool>("Search", "UseSimplifiedRanking", false);
				}
				set
				{
					// The stem frequency cache table is truncated only when simplified ranking
					// goes from off to on, and this happens before the option is saved.
					if ((value == true) && (UseSimplifiedRanking == false))
						using (BXSqlCommand command = new BXSqlCommand("TRUNCATE TABLE b_Search_StemFrequencyCache"))
							command.ExecuteNonQuery();

					BXOptionManager.SetOption("Search", "UseSimplifiedRanking", value);
				}
			}

			public static int MaxSearchResults
			{
				get
				{
					// Negative stored values clamp to 0, and 0 becomes 500 under simplified
					// ranking; e.g. a stored -5 reads as 500 with simplified ranking and as 0
					// without it.
					int result = Math.Max(BXOptionManager.GetOption<int>("Search", "MaxSearchResults", 500), 0);
					if (result <= 0)
						return UseSimplifiedRanking ? 500 : 0;
					return result;
				}
				set
				{
					// The comparison uses the effective getter value; e.g. with simplified ranking
					// on and 0 stored (read as 500), setting 500 saves 500 without truncating the
					// cache.
					value = Math.Max(value, 0);
					if ((MaxSearchResults != value) && UseSimplifiedRanking)
						using (BXSqlCommand command = new BXSqlCommand("TRUNCATE TABLE b_Search_StemFrequencyCache"))
							command.ExecuteNonQuery();

					BXOptionManager.SetOption("Search", "MaxSearchResults", value);
				}
			}

			public static Regex IncludeRegex
			{
				get
				{
					// A null or blank mask gives null, and callers treat null as no regex; if the
					// mask holds only separators, the cached regex is null.
					string mask = (IncludeMask ?? String.Empty).Trim();

					if (String.IsNullOrEmpty(mask))
						return null;

					if (mask == currentIncludeRegexMask)
						return currentIncludeRegex;

					currentIncludeRegexMask = mask;
					currentIncludeRegex = CreateMaskRegex(currentIncludeRegexMask);

					return currentIncludeRegex;
				}
			}

			public static Regex ExcludeRegex
			{
				get
				{
					string mask = (ExcludeMask ?? String.Empty).Trim();

					if (String.IsNullOrEmpty(mask))
						return null;

					if (mask == currentExcludeRegexMask)
						return currentExcludeRegex;

					currentExcludeRegexMask = mask;
					currentExcludeRegex = CreateMaskRegex(currentExcludeRegexMask);

					return currentExcludeRegex;
				}
			}

			public static Regex FolderIncludeRegex
			{
				get
				{
					string mask = (FolderIncludeMask ?? String.Empty).Trim();

					if (String.IsNullOrEmpty(mask))
						return null;

					if (mask == currentFolderIncludeRegexMask)
						return currentFolderIncludeRegex;

					currentFolderIncludeRegexMask = mask;
					currentFolderIncludeRegex = CreateMaskRegex(currentFolderIncludeRegexMask);

					return currentFolderIncludeRegex;
				}
			}

			public static Regex FolderExcludeRegex
			{
				get
				{
					string mask = (FolderExcludeMask ?? String.Empty).Trim();

					if (String.IsNullOrEmpty(mask))
						return null;

					if (mask == currentFolderExcludeRegexMask)
						return currentFolderExcludeRegex;

					currentFolderExcludeRegexMask = mask;
					currentFolderExcludeRegex = CreateMaskRegex(currentFolderExcludeRegexMask);

					return currentFolderExcludeRegex;
				}
			}

			/// <summary>
			/// The indexer reads and writes "PageTagsKeyword", or "PageTagsKeyword_" plus the site
			/// when the site is not empty; the getter turns null into "".
			/// </summary>
			public class SiteTags
			{
				internal SiteTags()
				{
				}

				public string this[string site]
				{
					get
					{
						return BXOptionManager.GetOption<string>("Search", "PageTagsKeyword" + (String.IsNullOrEmpty(site) ? "" : "_" + site), "") ?? "";
					}
					set
					{
						BXOptionManager.SetOption("Search", "PageTagsKeyword" + (String.IsNullOrEmpty(site) ? "" : "_" + site), value);
					}
				}
			}

			private static SiteTags siteTags;
			public static SiteTags PageTagsKeyword
			{
				get
				{
					// Created lazily; the instance holds no state, so every caller shares the same
					// one.
					return siteTags ?? (siteTags = new SiteTags());
				}
			}

			/// <summary>
			/// Builds "^(?:m1|m2|...)$" with IgnoreCase, where '*' becomes ".*", '?' becomes "."
			/// and literal runs pass through BXStringUtility.RegexEncode; e.g. "*.htm; ~/Bin"
			/// becomes ^(?:.* + encoded ".htm" | encoded "~/Bin")$, so it matches the whole string.
			/// Blank parts are skipped, and if no part is left the result is null.
			/// </summary>
			private static Regex CreateMaskRegex(string mask)
			{
				string[] masksList = mask.Split(separators);

				StringBuilder rb = new StringBuilder();

				rb.Append("^(?:");

				bool empty = true;

				int k, j;

				foreach (string p in masksList)
				{
					string i = p.Trim();
					if (String.IsNullOrEmpty(i))
						continue;

					if (empty == false)
						rb.Append("|");

					empty = false;

					k = 0;
					// k marks where the pending literal starts and j is the next wildcard; the
					// literal between them is written before the wildcard, and k then moves past
					// the wildcard.
					while ((j = i.IndexOfAny(chars, k)) != -1)
					{
						if (k < j)
							rb.Append(BXStringUtility.RegexEncode(i.Substring(k, j - k)));

						switch (i[j])
						{
							case '*':
								rb.Append(".*");
								break;
							case '?':
								rb.Append(".");
								break;
						}
						k = j + 1;
					}
					// Writes the literal text after the last wildcard, or the whole mask when it
					// has no wildcard.
					if (k < i.Length)
						rb.Append(BXStringUtility.RegexEncode(i.Substring(k, i.Length - k)));
				}

				if (empty)
				{
					rb.Length = 0;
					return null;
				}

				rb.Append(")$");

				Regex regex = new Regex(rb.ToString(), RegexOptions.IgnoreCase);

				rb.Length = 0;

				return regex;
			}
		}

		#endregion
	}
}
