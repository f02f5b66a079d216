using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// Runs requests through an ASP.NET application domain whose web.config joins the core's
	/// installer modules and expression builders the way the site's web.config does.
	/// </summary>
	public sealed class CoreHostedSite : IDisposable
	{
		private const string WebConfig = @"<?xml version=""1.0""?>
<configuration>
  <system.web>
    <compilation debug=""false"">
      <expressionBuilders>
        <add expressionPrefix=""Request"" type=""Nordenex.Components.RequestExpressionBuilder, Nordenex"" />
      </expressionBuilders>
    </compilation>
    <httpModules>
      <add name=""BXInstaller"" type=""Nordenex.Install.BXInstallerHttpModule, Nordenex"" />
      <add name=""BXInstallerIMChecker"" type=""Nordenex.Install.BXInstallerIMCheckerHttpModule, Nordenex"" />
    </httpModules>
    <httpHandlers>
      <add verb=""*"" path=""mark.axd"" type=""Nordenex.Tests.CoreRequestMarkProbe, Nordenex.Tests"" />
    </httpHandlers>
  </system.web>
</configuration>";

		private readonly string root;
		private readonly CoreSiteHost host;

		public CoreHostedSite()
		{
			root = Path.Combine(Path.GetTempPath(), "nordenex-core-site-" + Guid.NewGuid().ToString("N"));
			string bin = Path.Combine(root, "bin");
			Directory.CreateDirectory(bin);
			string output = Path.GetDirectoryName(new Uri(typeof(CoreHostedSite).Assembly.CodeBase).LocalPath);
			foreach (string dll in Directory.GetFiles(output, "*.dll"))
				File.Copy(dll, Path.Combine(bin, Path.GetFileName(dll)));
			File.WriteAllText(Path.Combine(root, "web.config"), WebConfig);
			File.WriteAllText(Path.Combine(root, "expr.aspx"), "<%@ Page Language=\"C#\" %><asp:Literal runat=\"server\" Text=\"<%$ Request:q %>\" />");
			host = SiteHostBase.Open<CoreSiteHost>(root);
		}

		public string Get(string path, string query)
		{
			return host.Get(path, query);
		}

		public void Dispose()
		{
			SiteHostBase.Close(host, root);
		}
	}

	/// <summary>
	/// Lives in the site's application domain and hands it requests.
	/// </summary>
	public class CoreSiteHost : SiteHostBase
	{
		public string Get(string path, string query)
		{
			var output = new StringWriter();
			HttpRuntime.ProcessRequest(new WholePathRequest(path, query, output));
			return output.ToString();
		}

		/// <summary>
		/// SimpleWorkerRequest takes only the first segment as the file; a web server passes the
		/// whole path.
		/// </summary>
		private sealed class WholePathRequest : SimpleWorkerRequest
		{
			private readonly string path;

			public WholePathRequest(string path, string query, TextWriter output)
				: base(path, query, output)
			{
				this.path = "/" + path;
			}

			public override string GetUriPath() { return path; }
			public override string GetFilePath() { return path; }
			public override string GetPathInfo() { return ""; }
			public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, path.Substring(1)); }
		}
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
