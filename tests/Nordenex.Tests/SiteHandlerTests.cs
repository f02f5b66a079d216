using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using System.Web.SessionState;
using Nordenex.Activation;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.UI;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The site's own files (web.config, Global.asax, the 404 page, the nordenex folder) on main's
	/// database, with main registered, a language, a site and the administrator, as main's installer
	/// would leave them behind the licence check.
	/// </summary>
	public class SiteHandlerSite : DatabaseSite
	{
		public SiteHandlerSite() : base(typeof(Nordenex.Main.BXMain))
		{
			foreach (string file in new[] { "Global.asax", "404.aspx" })
				File.Copy(Path.Combine(RepositoryRoot(), "site", file), Path.Combine(Root, file));
			Host.Run(() =>
			{
				BXModuleManager.RegisterModuleInstallation("main");
				new BXLanguage { Id = "en", Culture = "en-US", Name = "English", Default = true, Sort = 100, Active = true }.Save();
				new BXSite { Id = "s1", Name = "Main", LanguageId = "en", Default = true, Active = true, Sort = 100, Directory = "" }.Save();
				// The first user, whom the core takes for the administrator (user id 1).
				MembershipCreateStatus status;
				BXUserManager.Create("admin", null, "secret1", "admin@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
				return true;
			});
		}
	}

	/// <summary>
	/// The core's handlers and HTTP modules (issue 22), requests going through the site's pipeline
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
			private readonly string path, verb, cookie;
			private readonly byte[] body;
			private readonly MemoryStream output = new MemoryStream();
			private readonly StringBuilder headers = new StringBuilder();
			private readonly ManualResetEvent ended = new ManualResetEvent(false);
			private int status;

			public SiteRequest(string verb, string path, string query, string body, string cookie)
				: base(path, query, TextWriter.Null)
			{
				this.path = "/" + path;
				this.verb = verb;
				this.body = Encoding.UTF8.GetBytes(body ?? "");
				this.cookie = cookie;
			}

			public override string GetUriPath() { return path; }
			public override string GetFilePath() { return path; }
			public override string GetPathInfo() { return ""; }
			public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, path.Substring(1)); }
			public override string GetHttpVerbName() { return verb; }
			public override byte[] GetPreloadedEntityBody() { return body; }
			public override bool IsEntireEntityBodyIsPreloaded() { return true; }

			public override string GetKnownRequestHeader(int index)
			{
				if (index == HeaderContentType && verb == "POST")
					return "application/x-www-form-urlencoded";
				if (index == HeaderContentLength)
					return body.Length.ToString();
				if (index == HeaderCookie)
					return cookie;
				return base.GetKnownRequestHeader(index);
			}

			public override void SendStatus(int statusCode, string statusDescription) { status = statusCode; }
			public override void SendKnownResponseHeader(int index, string value) { headers.Append(GetKnownResponseHeaderName(index)).Append(": ").Append(value).Append('\n'); }
			public override void SendUnknownResponseHeader(string name, string value) { headers.Append(name).Append(": ").Append(value).Append('\n'); }
			public override void SendResponseFromMemory(byte[] data, int length) { output.Write(data, 0, length); }
			public override void EndOfRequest() { ended.Set(); }

			public string Body { get { return Encoding.GetEncoding(28591).GetString(output.ToArray()); } }

			/// <summary>Runs the request through the site's pipeline: "status\nheaders\nbody" (the body in Latin-1).</summary>
			public string Send()
			{
				HttpContext current = HttpContext.Current;
				HttpContext.Current = null;
				HttpRuntime.ProcessRequest(this);
				ended.WaitOne(30000);
				HttpContext.Current = current;
				return status + "\n" + headers + "\n" + Body;
			}
		}

		private static string Send(string[] r)
		{
			return new SiteRequest(r[0], r[1], r[2], r[3], r[4]).Send();
		}

		/// <summary>Where the licence check sends a request for the path when there is no licence (LicenseManager.VerifyError).</summary>
		private static string LicencePage(string path)
		{
			HttpContext context = new HttpContext(new SiteRequest("GET", path, "", null, null));
			LicenseManager.VerifyError(new InvalidLicenseException(), context);
			return context.Response.RedirectLocation;
		}

		/// <summary>Runs a handler on a request of its own (with a session when asked) as the pipeline would: "status content-type body".</summary>
		private static string Handle(IHttpHandler handler, string verb, string path, string query, string body, string session)
		{
			SiteRequest request = new SiteRequest(verb, path, query, body, null);
			HttpContext context = new HttpContext(request), previous = HttpContext.Current;
			if (session != null)
				SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer(session, new SessionStateItemCollection(),
					new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
			context.User = previous.User;
			HttpContext.Current = context;
			// Inside the host's pipeline Response.End ends the request.
			typeof(HttpContext).GetMethod("BeginTimeoutPossible", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(context, null);
			try
			{
				handler.ProcessRequest(context);
			}
			catch (ThreadAbortException)
			{
				Thread.ResetAbort();
			}
			finally
			{
				HttpContext.Current = previous;
			}
			string cookies = "";
			foreach (string name in context.Response.Cookies)
				cookies += name + "=" + context.Response.Cookies[name].Value + ";" + context.Response.Cookies[name].Domain + " ";
			context.Response.Flush();
			return context.Response.StatusCode + " " + context.Response.ContentType + " " + cookies + request.Body;
		}

		private static void Start()
		{
			if (!BXApplicationHelper.Started)
				BXApplicationHelper.ApplicationStart(new HttpApplication());
		}

		[Fact]
		public void CaptchaImageHandlerWritesAStoredCaptchaAsJpegBehindTheLicence()
		{
			string[] seen = host.Run(() =>
			{
				string url = BXCaptchaEngine.Create(BXCaptchaEngineStorage.HttpRuntime).Store();
				string guid = url.Substring(url.IndexOf("guid=") + 5);
				string image = Handle(new CaptchaImageHandler(), "GET", "CaptchaImage.aspx", "guid=" + guid, null, null);
				string missing = Handle(new CaptchaImageHandler(), "GET", "CaptchaImage.aspx", "guid=" + Guid.NewGuid(), null, null);
				string served = new SiteRequest("GET", "CaptchaImage.aspx", "guid=" + guid, null, null).Send();
				return new[] { url.Substring(0, url.IndexOf('?')), BXCaptchaImage.CurrentLibraryType.ToString(), image.Substring(0, 14) + (image.Length > 1000 ? " big" : " small"),
					missing, served.Split('\n')[0] + " " + (served.Contains("Location: " + LicencePage("CaptchaImage.aspx") + "\n")) };
			});
			Assert.Equal(new[] { "/CaptchaImage.aspx", "GDIPlus", "200 image/jpeg ÿØ big", "404 text/html ", "302 True" }, seen);
		}
	}
}
