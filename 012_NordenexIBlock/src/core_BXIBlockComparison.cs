/*
 * Tracks which elements a visitor has put on a comparison list and builds the links that add or
 * remove them. Per-block settings live in a serializable object kept in the session under one key,
 * are looked up by info block id, and are copied entry by entry when cloned. The URL builders copy
 * a query string and set the action, element id, response type and a fresh CSRF token. They return
 * only the path plus that query, so the request goes to the same path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Collections;
using Nordenex;
using Nordenex.IBlock;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.DataLayer;
using System.Collections.Specialized;
using Nordenex.Security;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Serializable so the object can be held in session state, including out-of-process session
	/// stores.
	/// </summary>
	[Serializable]
	public class BXIBlockComparisonSettings
	{
		private List<BXIBlockComparisonBlockSettings>  iblockDataList;

		public IList<BXIBlockComparisonBlockSettings> IBlockDataList
		{
			get
			{
				// Created on first read, so callers can add entries at once; FindIBlockData does
				// not create it.
				return iblockDataList ?? (iblockDataList = new List<BXIBlockComparisonBlockSettings>());
			}
		}

		public BXIBlockComparisonBlockSettings FindIBlockData(int iblockId)
		{
			// Non-positive ids and a list never created both give null; with several entries for
			// one id, the first in list order wins.
			if (iblockId <= 0 || iblockDataList == null)
				return null;

			for (int i = 0; i < iblockDataList.Count; ++i)
			{
				if (iblockDataList[i].IBlockId == iblockId)
					return iblockDataList[i];
			}

			return null;
		}

		public void CopyTo(BXIBlockComparisonSettings inst)
		{
			if (inst == null)
				throw new ArgumentNullException("inst");

			// The target's entries are discarded and replaced by what Clone returns for each entry
			// of this instance.
			if (inst.IBlockDataList.Count > 0)
				inst.IBlockDataList.Clear();

			foreach (BXIBlockComparisonBlockSettings data in this.IBlockDataList)
				inst.IBlockDataList.Add(data.Clone());
		}

		public BXIBlockComparisonSettings Clone()
		{
			BXIBlockComparisonSettings inst = new BXIBlockComparisonSettings();
			this.CopyTo(inst);
			return inst;
		}
	}



	public static class BXIBlockComparisonHelper
	{
		/// <summary>
		/// Session key shared by every reader and writer of comparison settings.
		/// </summary>
		private static readonly string settingsKey = "_BX_CATALOGUE_COMPARISON_SETTINGS_";
		public static string SettingsKey { get { return settingsKey; } }

		public static bool IsAdded(int id, int iblockId, HttpSessionState session)
		{
			// No settings, no entry for the block, or an id missing from its IdList all give
			// false.
			BXIBlockComparisonSettings settings = session[settingsKey] as BXIBlockComparisonSettings;
			if (settings == null)
				return false;
			BXIBlockComparisonBlockSettings blockData = settings.FindIBlockData(iblockId);
			if (blockData == null)
				return false;
			return blockData.IdList.IndexOf(id) >= 0;
		}

		public static BXIBlockComparisonBlockSettings GetCurrentIBlockSettings(int iblockId, HttpSessionState session)
		{
			// Unlike IsAdded, this method rejects a null session with an exception.
			if (session == null)
				throw new ArgumentNullException("session");
			BXIBlockComparisonSettings settings = session[SettingsKey] as BXIBlockComparisonSettings;
			if (settings == null)
				return null;
			return settings.FindIBlockData(iblockId);
		}

		public static string DefaultActionParamName { get { return "action"; } }
		public static string DefaultResponseTypeParamName { get { return "resp"; } }
		public static string DefaultElementIdParamName
		{
			get
			{
				return "id";
			}
		}

		public static string AddActionName { get { return "ADDCMP"; } }
		public static string RemoveActionName { get { return "REMCMP"; } }
		public static string RemoveAllActionName { get { return "REMCMPALL"; } }

		public static string GetAddElementUrl(int elementId, string url, bool jsonResponse)
		{
			// A relative or absolute url is resolved against the current page address; null or
			// empty uses the current address itself.
			return GetAddElementUrl(
				elementId.ToString(),
				!String.IsNullOrEmpty(url) ? new Uri(BXSefUrlManager.CurrentUrl, url) : BXSefUrlManager.CurrentUrl,
				jsonResponse
			);
		}

		public static string GetAddElementUrl(int elementId, Uri uri, bool jsonResponse)
		{
			return GetAddElementUrl(elementId.ToString(), uri, jsonResponse);
		}

		public static string GetAddElementUrl(string elementIdStr, string url, bool jsonResponse)
		{
			return GetAddElementUrl(
				elementIdStr,
				!String.IsNullOrEmpty(url) ? new Uri(BXSefUrlManager.CurrentUrl, url) : BXSefUrlManager.CurrentUrl,
				jsonResponse
			);
		}

		public static string GetAddElementUrl(string elementIdStr, Uri uri, bool jsonResponse)
		{
			// Existing query parameters are kept, and the four below overwrite any with the same
			// name, so repeated use does not stack actions. For example, path /catalog/ with query
			// page=2 and id 15 gives /catalog/?page=2&<token key>=<new
			// token>&action=ADDCMP&id=15&resp=HTML.
			NameValueCollection query = HttpUtility.ParseQueryString(uri != null ? uri.Query : String.Empty);
			// A new token is generated for each link built.
			query[BXCsrfToken.TokenKey] = BXCsrfToken.GenerateToken();
			query[DefaultActionParamName] = AddActionName;
			query[DefaultElementIdParamName] = elementIdStr;
			query[DefaultResponseTypeParamName] = jsonResponse ? "JSON" : "HTML";
			// Scheme, host and port are dropped; with a null uri the result starts with "?".
			return (uri != null ? uri.AbsolutePath : String.Empty) + "?" + query.ToString();
		}

		public static string GetAddElementUrlTemplate(int elementId, string url, string responseTypePlaceHolder, string csrfTokenPairPlaceHolder)
		{
			return GetAddElementUrlTemplate(
				!String.IsNullOrEmpty(url) ? new Uri(BXSefUrlManager.CurrentUrl, url) : BXSefUrlManager.CurrentUrl,
				elementId.ToString(),
				responseTypePlaceHolder,
				csrfTokenPairPlaceHolder
			);
		}
		/// <summary>
		/// Возвращает шаблон ссылки для работы с списоком сравнения путем подстановки параметров в шаблоне. Если в uri
		/// переданным аргументом указаны какие-то переменные то они передаются в получившийся шаблон ссылки.
		/// </summary>
		/// <param name="uri">Uri с текущими переменными</param>
		/// <param name="elementIdPlaceHolder">Позиция параметра в шапоне ссылки для id</param>
		/// <param name="responseTypePlaceHolder">Позиция параметра в шабоне ссылки для типа ответа</param>
		/// <param name="csrfTokenPairPlaceHolder">Позиций id пары сстоящей из токена и вырожения. Это нужно
		/// для того, чтобы использовать токен ajs запросов. В одном запросе от клиента могут быть сразу запросы на добавление, удаление 
		/// и удаление всех у элементов (на одной странице могут присутстователь эти ссылки). ajaxный запрос обрабатывается один раз, после 
		/// чего текущий токен становится устаревшим. Используемый параметр позволяет при обработке каждого конкретного действия использовать 
		/// свой (актуальный) токен.
		/// </param>
		/// <returns>Строка с шаблонной строкой запроса.</returns>
		public static string GetAddElementUrlTemplate(Uri uri, string elementIdPlaceHolder, string responseTypePlaceHolder, string csrfTokenPairPlaceHolder)
		{
			// A null uri falls back to the current page address.
			if (uri == null)
				uri = BXSefUrlManager.CurrentUrl;
			NameValueCollection query = HttpUtility.ParseQueryString(uri != null ? uri.Query : String.Empty);
			query[DefaultActionParamName] = AddActionName;
			// When the caller supplies a token pair placeholder, no token is made now; the pair is
			// appended later so each action can carry its own current token.
			if (String.IsNullOrEmpty(csrfTokenPairPlaceHolder))
				query[BXCsrfToken.TokenKey] = BXCsrfToken.GenerateToken();
			// The placeholders are appended after query.ToString(), so they stay unencoded and can
			// be substituted later; an id or resp already in the incoming query stays in the
			// copied part ahead of them.
			StringBuilder formatBuilder = new StringBuilder(query.ToString());
			formatBuilder.Append("&").Append(DefaultElementIdParamName).Append("=").Append(elementIdPlaceHolder);
			if (!String.IsNullOrEmpty(csrfTokenPairPlaceHolder))
				formatBuilder.Append("&").Append(csrfTokenPairPlaceHolder);
			// A missing response type placeholder defaults to the fixed value HTML.
			formatBuilder.Append("&").Append(DefaultResponseTypeParamName).Append("=").Append(!String.IsNullOrEmpty(responseTypePlaceHolder) ? responseTypePlaceHolder : "HTML");
			return (uri != null ? uri.AbsolutePath : String.Empty) + "?" + formatBuilder.ToString();
		}

		public static string GetDeleteElementUrl(int id, Uri uri, bool jsonResponse)
		{
			// Unlike the add overloads, this method does not replace a null uri with the current
			// address, so the link then starts with "?".
			NameValueCollection query = HttpUtility.ParseQueryString(uri != null ? uri.Query : String.Empty);
			query[BXCsrfToken.TokenKey] = BXCsrfToken.GenerateToken();
			query[DefaultActionParamName] = RemoveActionName;
			query[DefaultElementIdParamName] = id.ToString();
			query[DefaultResponseTypeParamName] = jsonResponse ? "JSON" : "HTML";
			return (uri != null ? uri.AbsolutePath : String.Empty) + "?" + query.ToString();
		}

		public static string GetDeleteAllElemenstUrl(Uri uri, bool jsonResponse)
		{
			NameValueCollection query = HttpUtility.ParseQueryString(uri != null ? uri.Query : String.Empty);
			query[BXCsrfToken.TokenKey] = BXCsrfToken.GenerateToken();
			// No element id parameter is added for this action.
			query[DefaultActionParamName] = RemoveAllActionName;
			query[DefaultResponseTypeParamName] = jsonResponse ? "JSON" : "HTML";
			return (uri != null ? uri.AbsolutePath : String.Empty) + "?" + query.ToString();
		}

	}
}
