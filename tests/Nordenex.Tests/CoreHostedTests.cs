using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using Nordenex.Modules;
using Nordenex.Services;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// A site made from site/ as main's installer leaves it: main's install scripts and the given
	/// modules' run on a database of its own, the modules registered, the English language and a
	/// default site saved, and the application started by BXApplicationHelper as site/Global.asax
	/// starts it.
	/// </summary>
	public class InstalledSite : DatabaseSite
	{
		public InstalledSite(params Type[] modules)
			: base(WithMain(modules))
		{
			Host.Run(Start, WithMain(modules));
		}

		private static Type[] WithMain(Type[] modules)
		{
			List<Type> all = new List<Type> { typeof(Nordenex.Main.BXMain) };
			all.AddRange(modules);
			return all.ToArray();
		}

		private static bool Start(Type[] modules)
		{
			foreach (Type module in modules)
				BXModuleManager.RegisterModuleInstallation(((BXModule)Activator.CreateInstance(module)).GetInstaller().ModuleId);
			new BXLanguage { Id = "en", Culture = "en-US", Name = "English", Default = true, Sort = 100, Active = true }.Save();
			new BXSite { Id = "s1", Name = "Site", SiteName = "Site", Default = true, Active = true, LanguageId = "en", Directory = "/", ServerName = "localhost" }.Save();
			BXApplicationHelper.ApplicationStart(new HttpApplication());
			return true;
		}
	}

	/// <summary>
	/// The site's web.config and files in a site of its own, with a page that uses a request
	/// expression and a handler that shows whether the installer's checker module marked the request.
	/// The core's request handling (NordenexHttpModule) sends every request of a site without a
	/// licence to the licence page, and BXAuthorizationModule refuses pages without the rights the
	/// installer writes: both are left out, so the requests reach the page.
	/// </summary>
	public sealed class CoreHostedSite : DatabaseSite
	{
		public CoreHostedSite()
		{
			File.WriteAllText(Path.Combine(Root, "expr.aspx"), "<%@ Page Language=\"C#\" %><asp:Literal runat=\"server\" Text=\"<%$ Request:q %>\" />");
		}

		protected override void Configure(XmlDocument config)
		{
			foreach (XmlElement module in config.SelectNodes("/configuration/system.web/httpModules/add[@name='NordenexHttpModule' or @name='BXAuthorization']"))
				module.ParentNode.RemoveChild(module);
			XmlElement probe = config.CreateElement("add");
			probe.SetAttribute("verb", "*");
			probe.SetAttribute("path", "mark.axd");
			probe.SetAttribute("type", typeof(CoreRequestMarkProbe).FullName + ", " + typeof(CoreRequestMarkProbe).Assembly.GetName().Name);
			config.SelectSingleNode("/configuration/system.web/httpHandlers").AppendChild(probe);
		}

		public string Get(string path, string query)
		{
			return Host.Run(CoreSiteRequest.Get, new[] { path, query });
		}
	}

	/// <summary>
	/// A request handed to the site in its application domain, as a web server hands it: the whole
	/// path (SimpleWorkerRequest takes only the first segment as the file).
	/// </summary>
	public sealed class CoreSiteRequest : SimpleWorkerRequest
	{
		private readonly string path;
		private readonly ManualResetEvent ended = new ManualResetEvent(false);

		private CoreSiteRequest(string path, string query, TextWriter output)
			: base(path, query, output)
		{
			this.path = "/" + path;
		}

		public static string Get(string[] pathAndQuery)
		{
			StringWriter output = new StringWriter();
			CoreSiteRequest request = new CoreSiteRequest(pathAndQuery[0], pathAndQuery[1], output);
			HttpRuntime.ProcessRequest(request);
			request.ended.WaitOne(30000);
			return output.ToString();
		}

		public override string GetUriPath() { return path; }
		public override string GetFilePath() { return path; }
		public override string GetPathInfo() { return ""; }
		public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, path.Substring(1)); }
		public override void EndOfRequest() { base.EndOfRequest(); ended.Set(); }
	}

	/// <summary>
	/// Answers whether the installer's checker module marked the request.
	/// </summary>
	public class CoreRequestMarkProbe : IHttpHandler
	{
		public bool IsReusable { get { return false; } }

		public void ProcessRequest(HttpContext context)
		{
			context.Response.Write("marked=" + context.Items.Contains(Nordenex.Install.BXInstallerIMCheckerHttpModule.IntegratedModeKey));
		}
	}

	public class CoreHostedTests : IClassFixture<CoreHostedSite>
	{
		private readonly CoreHostedSite site;

		public CoreHostedTests(CoreHostedSite site)
		{
			this.site = site;
		}

		[Theory]
		[InlineData("sef/url/test/", true)]
		[InlineData("SEF/Url/Test/x", true)]
		[InlineData("sef/url/testing", false)]
		public void InstallerAnswersTheFriendlyUrlCheck(string path, bool answered)
		{
			string response = site.Get(path, "");
			Assert.Equal(answered, response == "SUCCESS");
		}

		[Fact]
		public void InstallerCheckerMarksEveryRequest()
		{
			Assert.Equal("marked=True", site.Get("mark.axd", ""));
		}

		[Theory]
		[InlineData("q=hello", "hello")]
		[InlineData("other=1", "")]
		public void RequestExpressionsCompileIntoPages(string query, string expected)
		{
			Assert.Equal(expected, site.Get("expr.aspx", query));
		}
	}
}
