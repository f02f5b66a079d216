/*
 * Builds the default text of new ASP.NET files: content pages with and without a master, a
 * code-behind class, a master page and a user control. The programming language comes from the
 * BXConfigurationUtility options when set. Most directives omit an attribute when its value is
 * empty. BuildAspx ties the parts together: it resolves the page template, compiles it to read its
 * placeholder ids, puts optional content into the main placeholder and hands the result to
 * BuildTemplatedAspx.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Compilation;
using Nordenex.Configuration;
using Nordenex.IO;
using Nordenex.UI;
using Nordenex.Activation;

namespace Nordenex.Services.Text
{
    public static class BXDefaultFiles
    {
        #region ASPX

        /// <summary>
        /// Создает обвязку для ASPX файла (нешаблонная).
        /// </summary>
        /// <param name="className"></param>
        /// <param name="codeFile"></param>
        /// <param name="title"></param>
        /// <returns></returns>
        public static string BuildNonTemplatedAspx(string className, string codeFile, string title)
        {
            // Writes a full XHTML page with an empty form; class name, code file, language and
            // title are inserted as given, without attribute encoding.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(@"<!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Transitional//EN"" ");

            sb.AppendFormat(@"""http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd"">{0}", Environment.NewLine);

            string language = BXConfigurationUtility.Options.ProgrammingLanguage;

            // Placeholders map as {3} language, {2} code file and {1} class name. Each optional
            // prefix carries its own trailing space, so the directive reads like <%@ Page
            // Language="C#" AutoEventWireup="true" CodeFile="x.aspx.cs" Inherits="X" %>.
            sb.AppendFormat(@"<%@ Page {3}AutoEventWireup=""true"" {2}Inherits=""{1}"" %>{0}", Environment.NewLine,
                className, String.IsNullOrEmpty(codeFile) ? String.Empty : "CodeFile=\"" + codeFile + "\" ", String.IsNullOrEmpty(language) ? String.Empty : "Language=\"" + language + "\" ");

            sb.AppendLine();

            sb.AppendFormat(@"<html xmlns=""http://www.w3.org/1999/xhtml"" >{0}", Environment.NewLine);
            sb.AppendFormat("<head runat=\"server\">{0}", Environment.NewLine);
            sb.AppendFormat(@"    <title>{1}</title>{0}", Environment.NewLine, title);
            sb.AppendFormat("</head>{0}", Environment.NewLine);
            sb.AppendFormat("<body>{0}", Environment.NewLine);
            sb.AppendFormat("    <form id=\"form1\" runat=\"server\">{0}", Environment.NewLine);
            sb.AppendFormat("    <div>{0}", Environment.NewLine);
            sb.AppendFormat("    {0}", Environment.NewLine);
            sb.AppendFormat("    </div>{0}", Environment.NewLine);
            sb.AppendFormat("    </form>{0}", Environment.NewLine);
            sb.AppendFormat("</body>{0}", Environment.NewLine);
            sb.AppendFormat("</html>{0}", Environment.NewLine);

            return sb.ToString();
        }

        /// <summary>
        /// The shorter overloads pass null for content and then for script, which the full overload
        /// treats as absent.
        /// </summary>
        public static string BuildTemplatedAspx(string className, string codeFile, string title, string master, string[] placeholders)
        {
            return BuildTemplatedAspx(className, codeFile, title, master, placeholders, null);
        }

        /// <param name="content">словарь: ID контрола => содержимое</param>
        public static string BuildTemplatedAspx(string className, string codeFile, string title, string master, string[] placeholders, IDictionary<string, string> content)
        {
            return BuildTemplatedAspx(className, codeFile, title, master, placeholders, content, null);
        }

        public static string BuildTemplatedAspx(string className, string codeFile, string title, string master, string[] placeholders, IDictionary<string, string> content, string script)
        {
            // Emits the Page directive, an optional server script block, then one asp:Content per
            // placeholder, numbered Content1, Content2 and so on in array order. Directive values
            // are HTML-attribute encoded, while placeholder ids, script and content text are
            // written as given. placeholders must not be null.
            StringBuilder sb = new StringBuilder();

            sb.Append("<%@ Page");

            // Attribute order is MasterPageFile, Language, CodeFile, Inherits, Title; each of the
            // first three is skipped when its value is null or empty.
            if (!String.IsNullOrEmpty(master))
            {
                sb.Append(" MasterPageFile=\"").Append(HttpUtility.HtmlAttributeEncode(master)).Append("\"");
            }

            if (!String.IsNullOrEmpty(BXConfigurationUtility.Options.ProgrammingLanguage))
            {
                sb.Append(" Language=\"").Append(HttpUtility.HtmlAttributeEncode(BXConfigurationUtility.Options.ProgrammingLanguage)).Append("\"");
            }

            if (!String.IsNullOrEmpty(codeFile))
            {
                sb.Append(" CodeFile=\"").Append(HttpUtility.HtmlAttributeEncode(codeFile)).Append("\"");
            }

            // Inherits and Title are always emitted, as empty attributes when the value is
            // missing.
            sb.Append(" Inherits=\"").Append(!String.IsNullOrEmpty(className) ? HttpUtility.HtmlAttributeEncode(className) : String.Empty).Append("\"");

            sb.Append(" Title=\"").Append(!String.IsNullOrEmpty(title) ? HttpUtility.HtmlAttributeEncode(title) : String.Empty).Append("\"");

            sb.AppendLine(" %>");

            // A script block is written only for a non-empty script, and it comes before the
            // Content blocks.
            if (!String.IsNullOrEmpty(script))
            {
                sb.AppendLine("<script runat=\"server\">");
                sb.AppendLine(script);
                sb.AppendLine("</script>");
            }

            for (int i = 0; i < placeholders.Length; i++)
            {
                string ph = placeholders[i];
                sb.Append("<asp:Content runat=\"server\"");
                sb.Append(" ID=\"Content").Append((i + 1).ToString()).Append("\"");
                sb.Append(" ContentPlaceHolderID=\"").Append(ph).Append("\"");

                sb.AppendLine(">");

                string text;
                // Content is looked up by the placeholder id itself; a missing or empty entry
                // leaves the Content element empty.
                if (content != null && content.TryGetValue(ph, out text) && !String.IsNullOrEmpty(text))
                {
                    sb.AppendLine(text);
                }

                sb.AppendLine("</asp:Content>");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds a Page directive with AutoEventWireup and one empty Content block per
        /// placeholder, each followed by a blank line. Title and class name fall back to empty
        /// before encoding.
        /// </summary>
        public static string BuildSimpleTemplatedAspx(string className, string codeFile, string title, string master, string[] placeholders)
        {
            StringBuilder sb = new StringBuilder();

            string language = BXConfigurationUtility.Options.ProgrammingLanguage;

            sb.AppendFormat(@"<%@ Page {0}AutoEventWireup=""true"" ",
                String.IsNullOrEmpty(language) ? String.Empty : "Language=\"" + language + "\" ");

            // Placeholders map as {0} newline, {1} title, {2} class name and {3} the optional
            // CodeFile prefix; this text continues the directive begun by the previous
            // AppendFormat.
            sb.AppendFormat(@"{3}Inherits=""{2}"" Title=""{1}"" %>{0}", Environment.NewLine, 
                HttpUtility.HtmlAttributeEncode(title ?? String.Empty), 
                HttpUtility.HtmlAttributeEncode(className ?? String.Empty),
                String.IsNullOrEmpty(codeFile) ? String.Empty : "CodeFile=\"" + HttpUtility.HtmlAttributeEncode(codeFile) + "\" "
                );

            // Counts from 1 so the ids read Content1 to ContentN, while placeholders[i - 1] walks
            // the array from index 0.
            for (int i = 1; i <= placeholders.Length; i++)
            {
                sb.AppendFormat(@"<asp:Content ID=""Content{1}"" ContentPlaceHolderID=""{2}"" runat=""server"">{0}",
                    Environment.NewLine, i, placeholders[i - 1]);
                sb.AppendFormat(@"</asp:Content>{0}{0}", Environment.NewLine);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns C# code-behind source for a partial class deriving from BXPublicPage with an
        /// empty Page_Load; className is inserted as given.
        /// </summary>
        public static string BuildAspxCs(string className)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("using System;{0}", Environment.NewLine);
            sb.AppendFormat("using System.Data;{0}", Environment.NewLine);
            sb.AppendFormat("using System.Configuration;{0}", Environment.NewLine);
            sb.AppendFormat("using System.Collections;{0}", Environment.NewLine);
            sb.AppendFormat("using System.Web;{0}", Environment.NewLine);
            sb.AppendFormat("using System.Web.Security;{0}", Environment.NewLine);
            sb.AppendFormat("using System.Web.UI;{0}", Environment.NewLine);
            sb.AppendFormat("using System.Web.UI.WebControls;{0}", Environment.NewLine);
            sb.AppendFormat("using System.Web.UI.WebControls.WebParts;{0}", Environment.NewLine);
            sb.AppendFormat("using System.Web.UI.HtmlControls;{0}", Environment.NewLine);
            sb.AppendFormat("{0}", Environment.NewLine);
            sb.AppendFormat("using Nordenex.UI;{0}", Environment.NewLine);
            sb.AppendFormat("{0}", Environment.NewLine);
            sb.AppendFormat("public partial class {1} : BXPublicPage{0}", Environment.NewLine, className);
            // Doubled braces are escapes in a format string, so {{ and }} emit single braces.
            sb.AppendFormat("{{{0}", Environment.NewLine);
            sb.AppendFormat("{0}protected void Page_Load(object sender, EventArgs e){1}", "\t", Environment.NewLine);
            sb.AppendFormat("{0}{{{1}", "\t", Environment.NewLine);
            sb.AppendFormat("{0}", Environment.NewLine);
            sb.AppendFormat("{0}}}{1}", "\t", Environment.NewLine);
            sb.AppendFormat("}}{0}", Environment.NewLine);

            return sb.ToString();
        }

        /// <summary>
        /// Turns path into an identifier. Every character outside ASCII letters, digits and
        /// underscore becomes an underscore, an underscore and pageName are appended unchanged, and
        /// a leading digit gets an underscore prefix. Path "/about/us" with page "Default" gives
        /// "_about_us_Default"; path "1a" with page "p" gives "1a_p", then "_1a_p". className[0]
        /// always exists, because the separator underscore guarantees a non-empty string.
        /// </summary>
        public static string BuildDefaultClassName(string path, string pageName)
        {
            string className;

            className = Regex.Replace(path, "[^a-zA-Z0-9_]", "_");
            className = className + "_" + pageName;

            if ("0123456789".IndexOf(className[0]) >= 0)
            {
                className = "_" + className;
            }

            return className;
        }

        public static string BuildAspx(string title, string path, string pageTemplate)
        {
            return BuildAspx(title, path, pageTemplate, null);
        }

        public static string BuildAspx(string title, string path, string pageTemplate, string content)
        {
            return BuildAspx(title, path, pageTemplate, content, null);
        }

        /// <summary>
        /// Without an explicit pageTemplate, the template is resolved from the path and the current
        /// request host, so this call needs an active HttpContext.
        /// </summary>
        public static string BuildAspx(string title, string path, string pageTemplate, string content, string script)
        {
            List<string> phs = new List<string>();

            // пытаемся получить ссылку на шаблон
            var template = (!String.IsNullOrEmpty(pageTemplate)) ? pageTemplate : (BXSite.GetTemplate(BXPath.ToVirtualRelativePath(path), HttpContext.Current.Request.Url.Host, HttpContext.Current));

            if (!String.IsNullOrEmpty(template))
            {
                // Compiles the master page only to read its placeholder ids. Any failure is
                // swallowed and leaves the list empty, which yields a page with no Content blocks.
                try
                {
                    var master = (BXMasterPage)BuildManager.CreateInstanceFromVirtualPath(BXSite.GetTemplatePath(template), typeof(BXMasterPage));
                    phs.AddRange(master.GetContentPlaceholders());
                }
                catch
                {
                    
                }
            }

            IDictionary<string, string> partsContent = null;
            // Content goes to the placeholder whose id matches the configured main id, ignoring
            // case, or else to the first placeholder. With no placeholders, the content is
            // dropped.
            if (!String.IsNullOrEmpty(content))
            {
                string mainContentId = BXConfigurationUtility.Options.MainContentPlaceholderID;
                string targetPh = null;

                foreach (string ph in phs)
                {
                    if (String.Equals(mainContentId, ph, StringComparison.InvariantCultureIgnoreCase))
                    {
                        targetPh = ph;
                        break;
                    }
                }

                if (targetPh == null && phs.Count > 0)
                {
                    targetPh = phs[0];
                }

                if (targetPh != null)
                {
                    partsContent = new Dictionary<string, string> { { targetPh, content } };
                }
            }

            // The page inherits the configured base class and gets no CodeFile, and since master
            // is passed as null it also gets no MasterPageFile attribute.
            return BuildTemplatedAspx(BXConfigurationUtility.Options.PageBaseClass,
                   null, title, null, phs.ToArray(), partsContent, script);
        }

        #region Master

        /// <summary>
        /// Returns a minimal master page inheriting BXMasterPage with a TemplateRequisite control.
        /// When a main placeholder id is configured, it also adds one ContentPlaceHolder with that
        /// id inside the container div.
        /// </summary>
        public static string BuildMaster()
        {
            StringBuilder sb = new StringBuilder();

            string language = BXConfigurationUtility.Options.ProgrammingLanguage;

            sb.AppendLine(string.Format(@"<%@ Master {0}Inherits=""Nordenex.UI.BXMasterPage""%>", 
                String.IsNullOrEmpty(language) ? String.Empty : "Language=\"" + HttpUtility.HtmlAttributeEncode(language) + "\" "));
            sb.AppendLine(@"<html>");
            sb.AppendLine(@"<head runat=""server""></head>");
            sb.AppendLine(@"<body>");
            sb.AppendLine(@"  <form id=""form1"" runat=""server"">");
            sb.AppendLine(@"    <bx:TemplateRequisite runat=""server"" ID=""Requisite""/>");
            sb.AppendLine(@"    <div id=""container"">");

            string mainPlaceholderId = BXConfigurationUtility.Options.MainContentPlaceholderID;
            if (!String.IsNullOrEmpty(mainPlaceholderId))
            {
                sb.AppendLine(string.Format(@"       <asp:ContentPlaceHolder ID=""{0}"" runat=""server"">", mainPlaceholderId));
                sb.AppendLine(@"       </asp:ContentPlaceHolder>");
            }
            sb.AppendLine(@"    </div>");
            sb.AppendLine(@"  </form>");
            sb.AppendLine(@"</body>");
            sb.AppendLine(@"</html>");

            return sb.ToString();
        }

        #endregion

        #region ASCX

        /// <summary>
        /// Builds a Control directive and an empty server script block. Language, ClassName and
        /// Inherits come from attrs when present; Language falls back to the configured language
        /// and Inherits to Nordenex.UI.BXControl. Language is always written, even when empty.
        /// </summary>
        public static string BuildAscx(IDictionary<string, string> attrs)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<%@ Control");

            string lang = BXConfigurationUtility.Options.ProgrammingLanguage;
            // ContainsKey decides, so a supplied Language key wins even when its value is empty.
            if (attrs != null && attrs.ContainsKey("Language"))
            {
                lang = attrs["Language"];
            }
            sb.Append(" Language=\"");
            sb.Append(HttpUtility.HtmlAttributeEncode(lang));
            sb.Append("\"");

            if (attrs != null && attrs.ContainsKey("ClassName"))
            {
                sb.Append(" ClassName=\"");
                sb.Append(HttpUtility.HtmlAttributeEncode(attrs["ClassName"]));
                sb.Append("\"");
            }

            string inherits = "Nordenex.UI.BXControl";
            if (attrs != null && attrs.ContainsKey("Inherits"))
            {
                inherits = attrs["Inherits"];
            }
            sb.Append(" Inherits=\"");
            sb.Append(HttpUtility.HtmlAttributeEncode(inherits));
            sb.Append("\"");

            sb.Append(" %>");
            sb.AppendLine();
            sb.Append("<script runat=\"server\"></script>");

            return sb.ToString();
        }

        #endregion

        #endregion
    }
}
