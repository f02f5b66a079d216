using System;
using System.Text;
using System.Globalization;

using System.Web;
using System.Web.UI;

using Nordenex.Services;
using Nordenex.Services.Js;


namespace Nordenex.UI
{
	/// <summary>
	/// <para>Вспомогательный класс календаря.</para>
	/// </summary>
	public static class BXCalendarHelper
	{
		/// <summary>
		/// Формирование и отправка пакета с cкриптом...
		/// </summary>
		public static string GetScriptForLoadingScriptFiles(bool addScriptTags)
		{
			StringBuilder sb = new StringBuilder();

			// Without tags, the caller can embed the text inside an existing script block.
			if (addScriptTags)
			{
				sb.AppendLine("<script type=\"text/javascript\">");
			}

			// Nordenex is created only if absent, so other members already set on it survive. The
			// scripts are added as dynamic script elements in a fixed order, with the calendar
			// script, which takes the locale and culture in its query string, last.
			sb.AppendFormat(@"
                if(typeof(Nordenex) == ""undefined"")
	                var Nordenex = new Object();
                
                Nordenex.LoadBxCalendarScriptFiles = function(){{
                    var head = document.getElementsByTagName(""head"")[0];
                    var utl= document.createElement(""script"");
                    utl.type= ""text/javascript"";
                    utl.src= ""{0}"";
                    head.appendChild(utl);
                    var utlN= document.createElement(""script"");
                    utlN.type= ""text/javascript"";
                    utlN.src= ""{1}"";
                    head.appendChild(utlN);                    
                    var mn= document.createElement(""script"");
                    mn.type= ""text/javascript"";
                    mn.src= ""{2}"";
                    head.appendChild(mn);
                    var cl= document.createElement(""script"");
                    cl.type= ""text/javascript"";
                    cl.src= ""{3}?{4}&cultureName={5}"";
                    head.appendChild(cl);
                }}
                Nordenex.LoadBxCalendarScriptFiles();
                ", VirtualPathUtility.ToAbsolute("~/nordenex/js/Main/utils.js"),
                VirtualPathUtility.ToAbsolute("~/nordenex/js/Main/utils_net.js"),
                VirtualPathUtility.ToAbsolute("~/nordenex/js/Main/popup_menu_net.js"),
                VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/CalendarJS.aspx"),
                BXJSUtility.Encode(System.Web.HttpUtility.UrlEncode(BXLoc.CurrentLocale)),
                BXJSUtility.Encode(System.Web.HttpUtility.UrlEncode(CultureInfo.CurrentCulture.Name)));
            
            if (addScriptTags)
			{
				sb.AppendLine("</script>");
			}

			return sb.ToString();
		}
		/// <summary>
		/// Вставка необходимых скриптов 
		/// </summary>
		public static void RegisterScriptFiles()
		{
			// Registers the same scripts as the loader above, through the page's include mechanism
			// instead of dynamic elements.
			BXPage.Scripts.RequireUtils();
			BXPage.RegisterScriptInclude("~/nordenex/js/Main/popup_menu_net.js");
			BXPage.RegisterScriptInclude("~/nordenex/controls/Main/CalendarJS.aspx?" + System.Web.HttpUtility.UrlEncode(BXLoc.CurrentLocale) + "&cultureName=" + System.Web.HttpUtility.UrlEncode(CultureInfo.CurrentCulture.Name));
		}
		/// <summary>
		/// <para>Получить клиентский скрипт, отображающий календарь.</para>
		/// </summary>
		/// <param name="inputElement">
		///		<para><b>javascript</b>-выражение, вычисляющее элемент ввода формы.</para>
		/// </param>
		/// <param name="anchoringElement">
		///		<para><b>javascript</b>-выражение, вычисляющее базовый элемент, относительно которого будет располагаться календарный виджет.</para>
		///	</param>
		public static string GetScriptForShowByInputElement(string inputElement, string anchoringElement,bool enableInputOfTime)
		{
			// Both arguments are inserted into the script as raw JavaScript expressions, so an
			// empty one would produce broken script.
			if (string.IsNullOrEmpty(inputElement))
			{
				throw new ArgumentException("Is not defined!", "inputElement");
			}
			if (string.IsNullOrEmpty(anchoringElement))
			{
				throw new ArgumentException("Is not defined!", "anchoringElement");
			}

            String nowTimestamp;
            // Current time as whole Unix seconds passed to the client. For example, 1970-01-01
            // 00:01:40 UTC gives 100. The cast drops fractions of a second.
            DateTime nodeNow =DateTime.Now;
            DateTime utcNode = nodeNow.ToUniversalTime();
            DateTime uTime = new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);
            TimeSpan deltaUtcNodeFrom1970 = (utcNode - uTime.ToUniversalTime());
            long longNowTimestamp = (long)(deltaUtcNodeFrom1970.TotalSeconds);
            nowTimestamp = longNowTimestamp.ToString();
            
			// A C# bool prints as "True", so it is lowercased into a valid JavaScript literal.
			return string.Format("jsCalendar.Show({0}, {1}, \"\", \"\", {2}, \"{3}\");", anchoringElement, inputElement, enableInputOfTime.ToString().ToLowerInvariant(), nowTimestamp);
		}
        /// <summary>
        /// <para>Получить клиентский скрипт, отображающий календарь.</para>
        /// </summary>
        /// <param name="inputElement">
        ///		<para><b>javascript</b>-выражение, вычисляющее элемент ввода формы.</para>
        /// </param>
        /// <param name="anchoringElement">
        ///		<para><b>javascript</b>-выражение, вычисляющее базовый элемент, относительно которого будет располагаться календарный виджет.</para>
        ///	</param>
        public static string GetScriptForShowByInputElement(string inputElement, string anchoringElement, string format)
        {
            if (string.IsNullOrEmpty(inputElement))
            {
                throw new ArgumentException("Is not defined!", "inputElement");
            }
            if (string.IsNullOrEmpty(anchoringElement))
            {
                throw new ArgumentException("Is not defined!", "anchoringElement");
            }

            String nowTimestamp;
            DateTime nodeNow = DateTime.Now;
            DateTime utcNode = nodeNow.ToUniversalTime();
            DateTime uTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            TimeSpan deltaUtcNodeFrom1970 = (utcNode - uTime.ToUniversalTime());
            long longNowTimestamp = (long)(deltaUtcNodeFrom1970.TotalSeconds);
            nowTimestamp = longNowTimestamp.ToString();

            // The format is JS-encoded because it sits inside a quoted JavaScript string. The time
            // flag is passed as null in this overload.
            return string.Format("jsCalendar.Show({0}, {1}, \"\", \"\", null, \"{2}\", \"{3}\");",
                anchoringElement, inputElement,
                nowTimestamp, BXJSUtility.Encode(format));
        }
		   /// <summary>
		/// <para>Получить разметку кнопки календаря, чувствительной к расположению курсора, привязанную к определённому элементу ввода формы и отображающую календарь при клике по кнопке.</para>
		/// </summary>
		/// <param name="inputElement">
		///		<para><b>javascript</b>-выражение, вычисляющее элемент ввода формы.</para>
		/// </param>
		/// <returns>
		///		<para>Возвращает разметку кнопки.</para>
		/// </returns>
		public static string GetMarkupByInputElement(string inputElement, bool enableInputOfTime)
		{
			if (string.IsNullOrEmpty(inputElement))
			{
				throw new ArgumentException("Is not defined!", "inputElement");
			}

			// "this" makes the calendar anchor to the clicked link.
			string script = GetScriptForShowByInputElement(inputElement, "this", enableInputOfTime);
			
			// The script contains quotes, so it is attribute-encoded before going into onclick.
			// The trailing "return false;" stops the empty href from navigating.
			return string.Format(
				"<a href=\"\" onclick=\"{0} return false;\">" +
				"<img " +
					"onmouseout=\"this.className = this.className.replace(/\\s*calendar-icon-hover/ig, '');\" " +
					"onmouseover=\"this.className+=' calendar-icon-hover';\" " +
					"src=\"{1}\" class=\"calendar-icon\" />" +
				"</a>", HttpUtility.HtmlAttributeEncode( script),
				HttpUtility.HtmlAttributeEncode(BXThemeHelper.AddAbsoluteThemePath("images/calendar/icon.gif")));
		}
        /// <summary>
        /// <para>Получить разметку кнопки календаря, чувствительной к расположению курсора, привязанную к определённому элементу ввода формы и отображающую календарь при клике по кнопке.</para>
        /// </summary>
        /// <param name="inputElement">
        ///		<para><b>javascript</b>-выражение, вычисляющее элемент ввода формы.</para>
        /// </param>
        /// <returns>
        ///		<para>Возвращает разметку кнопки.</para>
        /// </returns>
        public static string GetMarkupByInputElement(string inputElement, string format)
        {
            if (string.IsNullOrEmpty(inputElement))
            {
                throw new ArgumentException("Is not defined!", "inputElement");
            }

            // Same markup as the time-flag overload, but the calendar is driven by an explicit
            // format.
            string script = GetScriptForShowByInputElement(inputElement, "this", format);

            return string.Format(
                "<a href=\"\" onclick=\"{0} return false;\">" +
                "<img " +
                    "onmouseout=\"this.className = this.className.replace(/\\s*calendar-icon-hover/ig, '');\" " +
                    "onmouseover=\"this.className+=' calendar-icon-hover';\" " +
                    "src=\"{1}\" class=\"calendar-icon\" />" +
                "</a>", HttpUtility.HtmlAttributeEncode(script),
                HttpUtility.HtmlAttributeEncode(BXThemeHelper.AddAbsoluteThemePath("images/calendar/icon.gif")));
        }
	}
}
