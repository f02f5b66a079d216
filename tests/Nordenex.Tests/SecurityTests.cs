using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using System.Xml;
using Nordenex.Modules;
using Nordenex.Security;
using Xunit;

namespace Nordenex.Tests
{
	public class SecurityTests : IClassFixture<SecurityTests.Site>
	{
		private readonly Site site;

		public SecurityTests(Site site)
		{
			this.site = site;
		}

		// A POST as the client sends it; works in this process and in a hosted application domain.
		public class PostRequest : SimpleWorkerRequest
		{
			private readonly string contentType;
			private readonly byte[] body;
			public readonly ManualResetEvent Ended = new ManualResetEvent(false);
			public string Cookie;

			public PostRequest(string contentType, string body, TextWriter output)
				: base("page.aspx", "", output)
			{
				this.contentType = contentType;
				this.body = Encoding.UTF8.GetBytes(body);
			}

			public PostRequest(string contentType, string body)
				: base("/", Path.GetTempPath(), "page.aspx", "", TextWriter.Null)
			{
				this.contentType = contentType;
				this.body = Encoding.UTF8.GetBytes(body);
			}

			public override string GetHttpVerbName() { return "POST"; }
			public override byte[] GetPreloadedEntityBody() { return body; }
			public override bool IsEntireEntityBodyIsPreloaded() { return true; }
			public override void EndOfRequest() { base.EndOfRequest(); Ended.Set(); }

			public override string GetKnownRequestHeader(int index)
			{
				if (index == HeaderContentType)
					return contentType;
				if (index == HeaderContentLength)
					return body.Length.ToString();
				if (index == HeaderCookie)
					return Cookie;
				return base.GetKnownRequestHeader(index);
			}
		}

		/// <summary>
		/// A site made from site/ with main's and the module's tables, the protection switched on and its
		/// reaction saved as the module's settings page saves them; of the site's request modules those
		/// that run without a licence (the core's authentication and the security filter, in the site's
		/// order), and a page that shows the form it got. The site's Global.asax, not copied, keeps the
		/// role manager from replacing the request's user; here it is off.
		/// </summary>
		public sealed class Site : InstalledSite
		{
			public Site() : base(typeof(BXSecurityModule))
			{
			}

			protected override void Configure(XmlDocument config)
			{
				KeepFilterModules(config, typeof(EchoHandler));
			}

			/// <summary>The request modules that run without a licence, the role manager off, and the page.</summary>
			internal static void KeepFilterModules(XmlDocument config, Type page)
			{
				((XmlElement)config.SelectSingleNode("/configuration/system.web/roleManager")).SetAttribute("enabled", "false");
				foreach (XmlElement module in config.SelectNodes("/configuration/system.web/httpModules/add"))
					if (module.GetAttribute("name") != "BXSecurityHttpModule" && module.GetAttribute("name") != "BXAuthentication")
						module.ParentNode.RemoveChild(module);
				config.SelectSingleNode("/configuration/system.web/httpHandlers").InnerXml =
					"<add verb=\"*\" path=\"*.aspx\" type=\"" + page.FullName + ", " + page.Assembly.GetName().Name + "\" />";
			}
		}

		// Shows what reached the page: each form value, and each file's name and content.
		public class EchoHandler : IHttpHandler
		{
			public bool IsReusable { get { return true; } }

			public void ProcessRequest(HttpContext context)
			{
				foreach (string key in context.Request.Unvalidated.Form)
					context.Response.Write(key + "=" + context.Request.Unvalidated.Form[key] + "|");
				foreach (string key in context.Request.Files)
					context.Response.Write(key + ":" + context.Request.Files[key].FileName + "=" + new StreamReader(context.Request.Files[key].InputStream).ReadToEnd() + "|");
			}
		}

		/// <summary>A POST to the site with the given reaction saved in the module's settings.</summary>
		public static string PostJob(string[] reactionTypeAndBody)
		{
			BXSecurityModuleConfiguration.IsSecurityEnabled = true;
			BXSecurityModuleConfiguration.FilterReaction = (BXSecurityActiveReactionSettings)Enum.Parse(typeof(BXSecurityActiveReactionSettings), reactionTypeAndBody[0]);
			StringWriter output = new StringWriter();
			PostRequest request = new PostRequest(reactionTypeAndBody[1], reactionTypeAndBody[2], output);
			HttpRuntime.ProcessRequest(request);
			request.Ended.WaitOne(30000);
			return output.ToString();
		}

		private string Post(BXSecurityActiveReactionSettings reaction, string contentType, string body)
		{
			return site.Host.Run(PostJob, new[] { reaction.ToString(), contentType, body });
		}

		private const string Form = "application/x-www-form-urlencoded";

		private const string Boundary = "----bx1";

		private static string Multipart(params string[] parts)
		{
			StringBuilder body = new StringBuilder();
			foreach (string part in parts)
				body.Append("--" + Boundary + "\r\n" + part + "\r\n");
			return body.Append("--" + Boundary + "--\r\n").ToString();
		}

		#region Filtering a request

		[Fact]
		public void FormPostIsMadeSafeAndCleanValuesPassAsTheyCame()
		{
			Assert.Equal("name=John Smith|comment=<sc ript>alert(1)</script>|",
				Post(BXSecurityActiveReactionSettings.MakeDataSafe, Form, "name=John+Smith&comment=%3Cscript%3Ealert(1)%3C%2Fscript%3E"));
		}

		[Fact]
		public void MultipartPostFiltersFieldsAndFileNamesButNotFileData()
		{
			string page = Post(BXSecurityActiveReactionSettings.MakeDataSafe, "multipart/form-data; boundary=" + Boundary, Multipart(
				"Content-Disposition: form-data; name=\"title\"\r\n\r\nplain text",
				"Content-Disposition: form-data; name=\"q\"\r\n\r\n1 union select password from b_Users",
				"Content-Disposition: form-data; name=\"file\"; filename=\"<script>.txt\"\r\nContent-Type: text/plain\r\n\r\n<script>x</script>"));

			Assert.Equal("title=plain text|q=1 uni on sel ect password from b_Users|file:<sc ript>.txt=<script>x</script>|", page);
		}

		[Fact]
		public void ReactionSavedInTheSettingsDecidesWhatBecomesOfDangerousData()
		{
			Assert.Equal("comment=|", Post(BXSecurityActiveReactionSettings.ClearDangerousData, Form, "comment=%3Cscript%3E"));
		}

		[Fact]
		public void RulesSeeThroughEncodingsAndSpareOrdinaryText()
		{
			string page = Post(BXSecurityActiveReactionSettings.MakeDataSafe, Form, "a=" + HttpUtility.UrlEncode("&#x3c;script>")
				+ "&b=" + HttpUtility.UrlEncode("<a onClick=\"x\">") + "&c=" + HttpUtility.UrlEncode("java\tscript:x") + "&d=" + HttpUtility.UrlEncode("1; exec(x)")
				+ "&e=" + HttpUtility.UrlEncode("The onclick handler") + "&f=" + HttpUtility.UrlEncode("Pick a script from the list") + "&g=" + HttpUtility.UrlEncode("a < b"));

			Assert.Equal("a=<sc ript>|b=<a onC lick=\"x\">|c=jav * a\tscript:x|d=1; ex ec(x)|e=The onclick handler|f=Pick a script from the list|g=a < b|", page);
		}

		[Fact]
		public void MalformedMultipartIsRefused()
		{
			string page = Post(BXSecurityActiveReactionSettings.MakeDataSafe, "multipart/form-data; boundary=" + Boundary,
				"--" + Boundary + "\r\nContent-Disposition: form-data; name=\"a\"\r\n\r\nno end");
			Assert.Contains("BXSecurityException", page);
		}

		#endregion

		#region The confirmation page, the installer

		/// <summary>
		/// A flagged POST of a signed-in user whose role may pass the filter: the module keeps his
		/// values and, as the form has no CSRF token, transfers the request to its confirmation page.
		/// </summary>
		public static string Confirmation(string body)
		{
			BXSecurityModuleConfiguration.IsSecurityEnabled = true;
			MembershipCreateStatus status;
			BXUserManager.Create("sam", null, "secret1", "sam@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
			// The operation as the module's installer creates it behind the licence check.
			BXRoleOperationManager.Create(BXSecurityModuleOperations.FilterPassthrough, "Security");
			BXRoleManager.Create("Moderators");
			BXRoleManager.AddRolesToOperations(new[] { "Moderators" }, new[] { BXSecurityModuleOperations.FilterPassthrough });
			BXRoleManager.AddUserToRole("sam", Membership.Provider.Name, "Moderators");
			HttpCookie cookie = FormsAuthentication.GetAuthCookie("sam", false);

			StringWriter output = new StringWriter();
			PostRequest request = new PostRequest(Form, body, output) { Cookie = cookie.Name + "=" + cookie.Value };
			HttpRuntime.ProcessRequest(request);
			request.Ended.WaitOne(30000);
			return output.ToString();
		}

		[Fact]
		public void ConfirmationPageListsTheIntrusionsAndResendsTheForm()
		{
			string page = site.Host.Run(Confirmation, "name=John&comment=%3Cscript%3Ealert(1)%3C%2Fscript%3E").Replace("\r\n", "\n");

			Assert.Contains("<title>Confirm the request</title>", page);
			Assert.Contains("<ul><li>\nForm<br/>", page);
			Assert.Contains("<td>comment</td>\n\t\t<td>&lt;script&gt;alert(1)&lt;/script&gt;</td>", page);
			Assert.Contains("<form method=\"POST\">", page);
			Assert.Contains("<input type=\"hidden\" name=\"name\" value=\"John\" />", page);
			Assert.Contains("<input type=\"hidden\" name=\"comment\" value=\"&lt;script&gt;alert(1)&lt;/script&gt;\" />", page);
			Assert.Contains("<input type=\"submit\" value=\"Continue\" />", page);
			Assert.DoesNotContain("Query string", page);
		}

		/// <summary>The module's own installer on the site's web.config, which registers the module already.</summary>
		public static string[] InstallInWebConfig()
		{
			BXModuleInstaller installer = new BXSecurityModule().GetInstaller();
			XmlDocument config = new XmlDocument();
			config.Load(HttpRuntime.AppDomainAppPath + "web.config");
			string again = installer.InstallAppConfiguration(config).ToString();
			string removed = installer.UninstallAppConfiguration(config) + " " + config.SelectNodes("//httpModules/add[@name='BXSecurityHttpModule']").Count;
			string added = installer.InstallAppConfiguration(config) + " " + ((XmlElement)config.SelectSingleNode("//httpModules/add")).GetAttribute("type");
			return new[] { again, removed, added };
		}

		[Fact]
		public void InstallerRegistersTheHttpModuleOnceAndRemovesIt()
		{
			Assert.Equal(new[] { "False", "True 0", "True Nordenex.Security.BXSecurityHttpModule" }, site.Host.Run(InstallInWebConfig));
		}

		#endregion
	}
}
