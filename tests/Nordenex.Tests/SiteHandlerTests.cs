using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Security;
using Nordenex.Modules;
using Nordenex.Security;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The site's own files (web.config, Global.asax, the 404 page, the nordenex folder) on main's
	/// database, with main registered and a language, as main's installer would leave them behind
	/// the licence check.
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

			/// <summary>Runs the request through the site's pipeline: "status\nheaders\nbody" (the body in Latin-1).</summary>
			public string Send()
			{
				HttpContext current = HttpContext.Current;
				HttpContext.Current = null;
				HttpRuntime.ProcessRequest(this);
				ended.WaitOne(30000);
				HttpContext.Current = current;
				return status + "\n" + headers + "\n" + Encoding.GetEncoding(28591).GetString(output.ToArray());
			}
		}

		private static string Send(string[] r)
		{
			return new SiteRequest(r[0], r[1], r[2], r[3], r[4]).Send();
		}

		[Fact]
		public void Probe()
		{
			string cookie = host.Run(() =>
			{
				MembershipCreateStatus status;
				BXUserManager.Create("admin", null, "secret1", "admin@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
				return FormsAuthentication.FormsCookieName + "=" + FormsAuthentication.GetAuthCookie("admin", false).Value;
			});
			string a = host.Run(r => Send(r), new[] { "GET", "missing.aspx", "", null, cookie });
			string b = host.Run(r => Send(r), new[] { "GET", "nordenex/handlers/Main/Spread.ashx", "d=AA==&s=AA==", null, cookie });
			string c = host.Run(r => Send(r), new[] { "GET", "nordenex/admin/Login.aspx", "", null, null });
			string d = host.Run(r => Send(r), new[] { "GET", "404.aspx", "", null, cookie });
			File.WriteAllText("/tmp/handlers_probe.txt", a + "\n=====\n" + b + "\n=====\n" + c + "\n=====\n" + d);
		}
	}
}
