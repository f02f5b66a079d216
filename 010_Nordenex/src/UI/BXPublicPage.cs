using System;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using Nordenex.Security;

namespace Nordenex.UI
{
	/// <summary>
	/// <para>Базовый класс публичных страниц сайта.</para>
	/// <para>Действие страницы (например, сброс кеша) передается в параметре запроса bxaction.</para>
	/// </summary>
	public class BXPublicPage : BXPage
	{
		private const string ActionParameterName = "bxaction";
		private const string PageCacheResetAction = "resetPageCache";

		private bool enableCsrfValidation = true;
		private string csrfTokenToValidate = null;
		private BXScriptManagerMode scriptManagerMode = BXScriptManagerMode.Auto;
		private bool? isCacheControlAllowed = null;

		/// <summary>
		/// <para>Проверять ли CSRF-токен при обработке запроса (по умолчанию — да).</para>
		/// </summary>
		public bool EnableCsrfValidation
		{
			get { return this.enableCsrfValidation; }
			set { this.enableCsrfValidation = value; }
		}

		/// <summary>
		/// <para>Токен, который проверяется вместо токена из формы; null — проверяется форма.</para>
		/// </summary>
		public string CsrfTokenToValidate
		{
			get { return this.csrfTokenToValidate; }
			set { this.csrfTokenToValidate = value; }
		}

		public BXScriptManagerMode ScriptManagerMode
		{
			get { return this.scriptManagerMode; }
			set { this.scriptManagerMode = value; }
		}

		/// <summary>
		/// <para>Действие, запрошенное для страницы, или пустая строка.</para>
		/// </summary>
		public string CurrentAction
		{
			get { return this.Request.QueryString[ActionParameterName] ?? string.Empty; }
		}

		/// <summary>
		/// <para>Может ли текущий пользователь управлять кешем (операция CacheControl).</para>
		/// </summary>
		public bool IsCacheControlAllowed
		{
			get
			{
				if (this.isCacheControlAllowed == null)
				{
					BXPrincipal principal = BXPrincipal.Current;
					this.isCacheControlAllowed = principal != null && principal.IsCanOperate("CacheControl");
				}
				return this.isCacheControlAllowed.Value;
			}
		}

		/// <summary>
		/// <para>Адрес текущей страницы с заданным действием.</para>
		/// </summary>
		public static string BuildActionUrl(string action)
		{
			HttpRequest request = HttpContext.Current.Request;
			NameValueCollection query = HttpUtility.ParseQueryString(request.Url.Query);
			query.Remove(ActionParameterName);

			StringBuilder url = new StringBuilder(request.Path);
			string queryString = query.ToString();
			url.Append('?');
			if (!string.IsNullOrEmpty(queryString))
				url.Append(queryString).Append('&');
			url.Append(ActionParameterName).Append('=').Append(HttpUtility.UrlEncode(action));
			return url.ToString();
		}

		/// <summary>
		/// <para>Адрес текущей страницы со сбросом ее кеша.</para>
		/// </summary>
		public static string GetCacheResetUrl()
		{
			return BuildActionUrl(PageCacheResetAction);
		}

		protected override void OnInit(EventArgs e)
		{
			// The cached output of the page is dropped, so this request builds it anew.
			if (string.Equals(this.CurrentAction, PageCacheResetAction, StringComparison.Ordinal) && this.IsCacheControlAllowed)
				HttpResponse.RemoveOutputCacheItem(this.Request.Path);

			base.OnInit(e);
		}
	}
}
