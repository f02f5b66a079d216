/*
 * Tests the core's handlers and request modules in an installed site that has the shipped
 * Global.asax, the shipped 404 page and an administrator. Each test runs its body through host.Run
 * and compares the strings it returns. A request takes one of two routes: hand-made worker
 * requests go through HttpRuntime.ProcessRequest (Send, Outcome), or a single handler runs on a
 * context of its own (Handle). Outcome reduces a pipeline response to "licence" when its Location
 * header equals the page LicenseManager.VerifyError picks for that path, to "login" when it
 * redirects to the login page, and otherwise to the status code. Handle briefly changes
 * HttpContext.Current and then restores the caller's context before the handler runs.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using System.Web;
using System.Web.Compilation;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.SessionState;
using Nordenex.Activation;
using Nordenex.Components;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.UI;
using Nordenex.UI.Handlers;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The site's own files (web.config, Global.asax, the 404 page, the nordenex folder) in a site as
	/// main's installer would leave it behind the licence check (InstalledSite), with the administrator.
	/// </summary>
	public class SiteHandlerSite : InstalledSite
	{
		public SiteHandlerSite()
		{
			// The files are copied before the host runs anything, so the pipeline's Global.asax
			// and requests for 404.aspx use the shipped versions.
			foreach (string file in new[] { "Global.asax", "404.aspx" })
				File.Copy(Path.Combine(RepositoryRoot(), "site", file), Path.Combine(Root, file));
			Host.Run(() =>
			{
				// The first user, whom the core takes for the administrator (user id 1).
				MembershipCreateStatus status;
				// The true argument makes the user approved; later tests depend on this when they
				// send SignedIn("admin") through the pipeline.
				BXUserManager.Create("admin", null, "secret1", "admin@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
				// The value returned here only satisfies Run's delegate and is not used.
				return true;
			});
		}
	}

	/// <summary>
	/// The core's handlers and HTTP modules, requests going through the site's pipeline
	/// (HttpRuntime.ProcessRequest in the site's domain).
	/// </summary>
	public class SiteHandlerTests : IClassFixture<SiteHandlerSite>
	{
		private readonly DatabaseSiteHost host;

		public SiteHandlerTests(SiteHandlerSite site)
		{
			host = site.Host;
		}

		/// <summary>A request as the web server passes it: the whole path, a verb, a body, a cookie.</summary>
		public sealed class SiteRequest : SimpleWorkerRequest
		{
			/// <summary>
			/// path holds the site-relative path with a leading slash added by the constructor;
			/// callers pass it without one.
			/// </summary>
			private readonly string path, verb, cookie;
			private readonly byte[] body;
			private readonly MemoryStream output = new MemoryStream();
			private readonly StringBuilder headers = new StringBuilder();
			/// <summary>
			/// EndOfRequest sets this event, and Send waits on it before it reads the status, the
			/// headers or the body.
			/// </summary>
			private readonly ManualResetEvent ended = new ManualResetEvent(false);
			/// <summary>
			/// Holds the last status code the runtime sent; it stays 0 if none was sent.
			/// </summary>
			private int status;

			/// <summary>
			/// query is given without its question mark; a null body becomes an empty one.
			/// </summary>
			public SiteRequest(string verb, string path, string query, string body, string cookie)
				: base(path, query, TextWriter.Null)
			{
				this.path = "/" + path;
				this.verb = verb;
				this.body = Encoding.UTF8.GetBytes(body ?? "");
				this.cookie = cookie;
			}

			public override string GetUriPath() { return path; }
			/// <summary>
			/// For example, path "404.aspx" with query "a=1" gives "/404.aspx?a=1", and an empty
			/// query gives "/404.aspx".
			/// </summary>
			public override string GetRawUrl() { return path + (GetQueryString() == "" ? "" : "?" + GetQueryString()); }
			public override string GetFilePath() { return path; }
			public override string GetPathInfo() { return ""; }
			/// <summary>
			/// Substring(1) removes the leading slash; otherwise Path.Combine would treat the path
			/// as rooted and drop the application path.
			/// </summary>
			public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, path.Substring(1)); }
			public override string GetHttpVerbName() { return verb; }
			public override byte[] GetPreloadedEntityBody() { return body; }
			public override bool IsEntireEntityBodyIsPreloaded() { return true; }

			public override string GetKnownRequestHeader(int index)
			{
				// Only POST requests declare a form content type, so only their body is parsed
				// into Request.Form.
				if (index == HeaderContentType && verb == "POST")
					return "application/x-www-form-urlencoded";
				if (index == HeaderContentLength)
					return body.Length.ToString();
				// With a null cookie the request carries no Cookie header and the pipeline sees it
				// as anonymous.
				if (index == HeaderCookie)
					return cookie;
				return base.GetKnownRequestHeader(index);
			}

			public override void SendStatus(int statusCode, string statusDescription) { status = statusCode; }
			/// <summary>
			/// Each header is stored as a "Name: value\n" line; Outcome relies on that trailing
			/// newline when it matches a Location header.
			/// </summary>
			public override void SendKnownResponseHeader(int index, string value) { headers.Append(GetKnownResponseHeaderName(index)).Append(": ").Append(value).Append('\n'); }
			public override void SendUnknownResponseHeader(string name, string value) { headers.Append(name).Append(": ").Append(value).Append('\n'); }
			public override void SendResponseFromMemory(byte[] data, int length) { output.Write(data, 0, length); }
			public override void EndOfRequest() { ended.Set(); }

			/// <summary>
			/// Code page 28591 is Latin-1, which maps each byte to one character, so binary output
			/// keeps its bytes; for example, the JPEG start bytes 0xFF 0xD8 read as "ÿØ".
			/// </summary>
			public string Body { get { return Encoding.GetEncoding(28591).GetString(output.ToArray()); } }

			/// <summary>Runs the request through the site's pipeline: "status\nheaders\nbody" (the body in Latin-1).</summary>
			public string Send()
			{
				HttpContext current = HttpContext.Current;
				// The caller's context is cleared so that the pipeline builds its own, and it is
				// put back afterwards so the test code keeps its own context.
				HttpContext.Current = null;
				HttpRuntime.ProcessRequest(this);
				// Waits at most 30 seconds; if the request has not ended by then, whatever was
				// written so far is returned.
				ended.WaitOne(30000);
				HttpContext.Current = current;
				return status + "\n" + headers + "\n" + Body;
			}
		}

		/// <summary>Where the licence check sends a request for the path when there is no licence (LicenseManager.VerifyError).</summary>
		private static string LicencePage(string path)
		{
			// VerifyError runs on a throwaway context and only the redirect target it sets is
			// read, so the expected licence page is worked out per path rather than written into
			// the test.
			HttpContext context = new HttpContext(new SiteRequest("GET", path, "", null, null));
			LicenseManager.VerifyError(new InvalidLicenseException(), context);
			return context.Response.RedirectLocation;
		}

		/// <summary>A request of its own, with a session when one is named.</summary>
		private static HttpContext Context(SiteRequest request, string session)
		{
			HttpContext context = new HttpContext(request);
			// A session is attached only when one is named; a null session leaves the context
			// without one.
			if (session != null)
				SessionStateUtility.AddHttpSessionStateToContext(context, DatabaseSiteHost.Session(session));
			return context;
		}

		/// <summary>
		/// Runs a handler on a request of its own as the pipeline would ("{token}" in the body stands for
		/// the session's CSRF token), as the current user: "status content-type cookies body".
		/// </summary>
		private static string Handle(IHttpHandler handler, string verb, string path, string query, string body, string session)
		{
			HttpContext previous = HttpContext.Current;
			// The token must come from the same session the request uses, so a temporary context
			// holding that session is made current while GenerateToken runs.
			if (body != null && body.Contains("{token}"))
			{
				HttpContext.Current = Context(new SiteRequest("GET", path, "", null, null), session);
				body = body.Replace("{token}", BXCsrfToken.GenerateToken());
			}
			SiteRequest request = new SiteRequest(verb, path, query, body, null);
			HttpContext context = Context(request, session);
			// The handler sees the caller's principal, for example the hermit user that a test
			// makes current, because the request itself sends no cookie.
			context.User = previous.User;
			// The caller's context becomes current again; the handler gets its own context passed
			// to it explicitly.
			HttpContext.Current = previous;
			DatabaseSiteHost.ProcessRequest(handler, context);
			string cookies = "";
			// Each cookie adds "name=value;domain " to the result; with none the result is, for
			// example, "404 text/html " followed by the body.
			foreach (string name in context.Response.Cookies)
				cookies += name + "=" + context.Response.Cookies[name].Value + ";" + context.Response.Cookies[name].Domain + " ";
			// Flush pushes the buffered response into the request's stream, which is where
			// request.Body reads it.
			context.Response.Flush();
			return context.Response.StatusCode + " " + context.Response.ContentType + " " + cookies + request.Body;
		}

		/// <summary>The forms authentication cookie of the user.</summary>
		private static string SignedIn(string userName)
		{
			// The result is a Cookie header pair; false makes the authentication cookie
			// non-persistent.
			return FormsAuthentication.FormsCookieName + "=" + FormsAuthentication.GetAuthCookie(userName, false).Value;
		}

		/// <summary>What a request through the site's pipeline ends in: the login page, the licence page, or its status.</summary>
		private static string Outcome(string verb, string path, string query, string body, string cookie)
		{
			string response = new SiteRequest(verb, path, query, body, cookie).Send();
			// This check comes before the login check, because a licence redirect also carries a
			// Location header.
			if (response.Contains("Location: " + LicencePage(path) + "\n"))
				return "licence";
			if (response.Contains("Location: /login.aspx?ReturnUrl="))
				return "login";
			// In every other case the status code is returned, which Send puts before the first
			// newline.
			return response.Substring(0, response.IndexOf('\n'));
		}

		[Fact]
		public void CaptchaImageHandlerWritesAStoredCaptchaAsJpeg()
		{
			string[] seen = host.Run(() =>
			{
				string url = BXCaptchaEngine.Create(BXCaptchaEngineStorage.HttpRuntime).Store();
				// Store returns the handler URL with guid as its last query parameter, and the 5
				// characters of "guid=" are skipped to get the id.
				string guid = url.Substring(url.IndexOf("guid=") + 5);
				string image = Handle(new CaptchaImageHandler(), "GET", "CaptchaImage.aspx", "guid=" + guid, null, null);
				// A new Guid names no stored captcha, so the handler answers 404.
				string missing = Handle(new CaptchaImageHandler(), "GET", "CaptchaImage.aspx", "guid=" + Guid.NewGuid(), null, null);
				// The 17 characters are "200 image/jpeg " (15) plus the first two image bytes;
				// more than 1000 characters counts as a full image.
				return new[] { url.Substring(0, url.IndexOf('?')), BXCaptchaImage.CurrentLibraryType.ToString(), image.Substring(0, 17) + (image.Length > 1000 ? " big" : " small"), missing };
			});
			Assert.Equal(new[] { "/CaptchaImage.aspx", "GDIPlus", "200 image/jpeg ÿØ big", "404 text/html " }, seen);
		}

		[Fact]
		public void HermitageEventHandlerPassesAnEventWithAValidTokenAndRefusesOneWithout()
		{
			string[] seen = host.Run(() =>
			{
				MembershipCreateStatus status;
				// The hermit user gets the CacheControl operation through the CacheKeepers role
				// and is then made the current principal, which Handle passes on to the handler.
				BXUser user = BXUserManager.Create("hermit", null, "secret1", "hermit@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
				BXRoleOperationManager.Create("CacheControl", "main");
				BXRoleManager.Create("CacheKeepers");
				BXRoleManager.AddRolesToOperations(new[] { "CacheKeepers" }, new[] { "CacheControl" });
				Roles.Provider.AddUsersToRoles(new[] { "hermit" }, new[] { "CacheKeepers" });
				HttpContext.Current.User = new BXPrincipal(new BXIdentity(user.UserId, user.UserName, Membership.Provider.Name));
				const string path = "nordenex/handlers/Main/HermitageEventHandler.ashx";
				// The three direct calls differ only in the token field (valid, missing, wrong);
				// the fourth sends the event through the pipeline as the administrator.
				return new[]
				{
					Handle(new BXHermitageEventHandler(), "POST", path, "", "event=Nordenex.RefreshMenuCache&" + BXCsrfToken.TokenKey + "={token}", "hermit-session"),
					Handle(new BXHermitageEventHandler(), "POST", path, "", "event=Nordenex.RefreshMenuCache", "hermit-session"),
					Handle(new BXHermitageEventHandler(), "POST", path, "", "event=Nordenex.RefreshMenuCache&" + BXCsrfToken.TokenKey + "=0badc0de", "hermit-session"),
					Outcome("POST", path, "", "event=Nordenex.RefreshMenuCache", SignedIn("admin"))
				};
			});
			Assert.Equal(new[] { "200 text/x-json window.setTimeout(function(){ window.location.reload(true); }, 0);", "400 text/html ", "400 text/html ", "licence" }, seen);
		}

		[Fact]
		public void ComponentLoaderHandlerListsTheComponentsWithTheirGroups()
		{
			string seen = host.Run(() =>
			{
				// Creates a component description in demo/news.list with a title and a group,
				// written next to an empty component.ascx, which the loader's listing then reads
				// from disk.
				BXComponentInfo info = BXComponentInfo.Open("demo/news.list", BXComponentInfoMode.Open, null);
				info.Title = "News list";
				info.Group = new BXComponentGroupInfo { Key = "demo.tools", Title = "Demo tools" };
				string folder = HostingEnvironment.MapPath("~/nordenex/components/demo/news.list/");
				Directory.CreateDirectory(folder);
				File.WriteAllText(Path.Combine(folder, "component.ascx"), "");
				using (XmlWriter writer = XmlWriter.Create(Path.Combine(folder, "component.config")))
					info.WriteXml(writer);
				// The pipeline request, made first, ends at the licence page; the direct handler
				// call with clearCache=Y then produces the listing itself.
				return Outcome("GET", "nordenex/handlers/main/ComponentLoader.ashx", "", null, SignedIn("admin")) + " "
					+ Handle(new BXComponentLoaderHandler(), "GET", "nordenex/handlers/main/ComponentLoader.ashx", "clearCache=Y", null, null);
			});
			Assert.StartsWith("licence 200 text/html <script>window.arASPXCompElements=[{", seen);
			// The group is listed as an entry of its own with isGroup, and the next assertion
			// expects the component's path to be the group's key.
			Assert.Contains("{title:'Demo tools', name:'demo.tools', ns:'demo.tools', fullname:'demo.tools', path:'', isGroup:true", seen);
			Assert.Contains("{title:'News list', name:'demo:news.list', ns:'demo', fullname:'demo:news.list', desc:'', complex:'N', path:'demo.tools'", seen);
		}

		[Fact]
		public void ComponentSettingsWithOnlyTheFlagsAreReadBack()
		{
			string seen = host.Run(() =>
			{
				// Only the complex flag and the sort index are set before the description is
				// written and opened again.
				BXComponentInfo info = BXComponentInfo.Open("demo/news.detail", BXComponentInfoMode.Open, null);
				info.IsComplex = true;
				info.SortIndex = 5;
				string folder = HostingEnvironment.MapPath("~/nordenex/components/demo/news.detail/");
				Directory.CreateDirectory(folder);
				using (XmlWriter writer = XmlWriter.Create(Path.Combine(folder, "component.config")))
					info.WriteXml(writer);
				BXComponentInfo read = BXComponentInfo.Open("demo/news.detail", BXComponentInfoMode.Open, null);
				return read.IsComplex + " " + read.SortIndex;
			});
			Assert.Equal("True 5", seen);
		}

		[Fact]
		public void Error404HandlerRunsTheShipped404Page()
		{
			string seen = host.Run(() =>
			{
				// The handler is a non-public nested type, so it is reached through reflection and
				// built with the shipped page's virtual path.
				Type handler = typeof(BXError404Manager).GetNestedType("ClassicModeProcessor", BindingFlags.NonPublic).GetNestedType("Error404Handler", BindingFlags.NonPublic);
				return Handle((IHttpHandler)Activator.CreateInstance(handler, "~/404.aspx"), "GET", "missing.aspx", "", null, null);
			});
			// Carriage returns are removed, so the copied page's line endings do not affect the
			// comparison.
			Assert.Equal("404 text/html <html><head><title>404 Not Found</title></head><body><h1>Not Found</h1></body></html>\n", seen.Replace("\r", ""));
		}

		[Fact]
		public void SpreadHandlerSetsTheCookiesThatFlushSignedForTheOtherDomainsButNoHttpOnlyOne()
		{
			string[] seen = host.Run(() =>
			{
				// Adds a second domain to site s1; the expected result shows that Flush's output
				// points at this domain.
				new BXSiteDomain { SiteId = "s1", Domain = "other.example.org" }.Save();
				HttpContext previous = HttpContext.Current;
				// Flush works on the current context, so a request with a session is made current
				// while it runs and the caller's context is restored afterwards.
				HttpContext.Current = Context(new SiteRequest("GET", "default.aspx", "", null, null), "spread-session");
				BXSpreadCookies.AddCookie(new HttpCookie("theme", "dark") { Path = "/" });
				BXSpreadCookies.AddCookie(new HttpCookie("auth", "secret") { Path = "/", HttpOnly = true });
				string html = BXSpreadCookies.Flush();
				HttpContext.Current = previous;
				// The handler URL is the first src attribute in the HTML that Flush returns, cut
				// off at its closing quote.
				Uri src = new Uri(html.Substring(html.IndexOf("src=\"") + 5).Split('"')[0]);
				string path = src.AbsolutePath.Substring(1), query = src.Query.Substring(1);
				// The site compiles the handler's file as a request maps it.
				string served = Outcome("GET", path, query, null, SignedIn("admin"));
				// The handler is compiled from its .ashx virtual path, as the site does when a
				// request maps to that file.
				IHttpHandler spread = (IHttpHandler)BuildManager.CreateInstanceFromVirtualPath("~" + src.AbsolutePath, typeof(IHttpHandler));
				return new[]
				{
					src.Host + src.AbsolutePath,
					Handle(spread, "GET", path, query, null, null),
					Handle(spread, "GET", path, query.Replace("&s=", "&s=AAAA"), null, null),
					served
				};
			});
			// Only the theme cookie is set; changing the s parameter's value sets nothing, and
			// going through the pipeline ends at the licence page.
			Assert.Equal(new[] { "other.example.org/nordenex/handlers/Main/Spread.ashx", "200 text/html theme=dark;.127.0.0.1 ", "200 text/html ", "licence" }, seen);
		}

		[Fact]
		public void AuthorizationModuleRefusesAPageWithoutRightsAndLetsLoginAndCaptchaThrough()
		{
			string[] seen = host.Run(() => new[]
			{
				Outcome("GET", "404.aspx", "", null, null),
				// Let through, the login page (not shipped in site/) is then not found.
				Outcome("GET", "nordenex/admin/Login.aspx", "", null, null),
				Outcome("GET", "CaptchaImage.aspx", "", null, null)
			});
			// Anonymously, 404.aspx redirects to login, the admin login page gets through but is
			// not found, and the captcha image ends at the licence page.
			Assert.Equal(new[] { "login", "404", "licence" }, seen);
		}

		[Fact]
		public void AuthenticationModuleMakesAnApprovedSignedInUserTheRequestsPrincipal()
		{
			string[] seen = host.Run(() =>
			{
				// reader is approved and idle is not; both are in Readers, which gets
				// ReadExecutable on ~/open.
				MembershipCreateStatus status;
				BXUserManager.Create("reader", null, "secret1", "reader@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
				BXUserManager.Create("idle", null, "secret1", "idle@example.org", null, null, false, null, null, null, null, DateTime.MinValue, null, out status);
				BXRoleManager.Create("Readers");
				Roles.Provider.AddUsersToRoles(new[] { "reader", "idle" }, new[] { "Readers" });
				Directory.CreateDirectory(HostingEnvironment.MapPath("~/open"));
				File.WriteAllText(HostingEnvironment.MapPath("~/open/page.aspx"), "<%@ Page Language=\"C#\" %>open");
				BXFileAuthorizationManager.SetLocalRight("~/open", "Readers", "ReadExecutable", true);
				return new[]
				{
					// Past the rights, the core's request handling (NordenexHttpModule) sends it to the licence page.
					Outcome("GET", "open/page.aspx", "", null, SignedIn("reader")),
					Outcome("GET", "open/page.aspx", "", null, SignedIn("idle")),
					Outcome("GET", "open/page.aspx", "", null, null)
				};
			});
			// Only the approved, signed-in reader passes the rights check and reaches the licence
			// page; the unapproved user and the anonymous request go to login.
			Assert.Equal(new[] { "licence", "login", "login" }, seen);
		}
	}
}
