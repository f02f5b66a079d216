using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using Nordenex.Modules;
using Nordenex.Security;
using Xunit;

namespace Nordenex.Tests
{
	public class SecurityTests : IClassFixture<SecurityTests.Site>
	{
		private static readonly BXSecurityFilterRegexCollection Rules = new BXSecurityFilterRegexCollection(" ");

		private readonly Site site;

		public SecurityTests(Site site)
		{
			this.site = site;
		}

		// tests/Nordenex.Tests/ lies two folders below the repository root.
		private static string RepositoryRoot([CallerFilePath] string thisFile = null)
		{
			return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(thisFile)));
		}

		// A POST as the client sends it; works in this process and in a hosted application domain.
		public class PostRequest : SimpleWorkerRequest
		{
			private readonly string contentType;
			private readonly byte[] body;

			public PostRequest(string contentType, string body, TextWriter output)
				: base("nordenex/admin/page.aspx", "", output)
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

			public override string GetKnownRequestHeader(int index)
			{
				if (index == HeaderContentType)
					return contentType;
				if (index == HeaderContentLength)
					return body.Length.ToString();
				return base.GetKnownRequestHeader(index);
			}
		}

		// Puts the part's request filter on the body, as BXSecurityHttpModule.ProcessPost does (it needs a running HttpApplication).
		internal static HttpContext FilteredPost(BXSecurityFilterDataInternal data, HttpContext context)
		{
			HttpRequest request = context.Request;
			IBXRequestProcessor processor;
			if (request.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
			{
				BXMultipartProcessor p = new BXMultipartProcessor();
				p.Init(request.Filter, request.ContentEncoding, Encoding.ASCII.GetBytes("--" + BXMultipartProcessor.GetAttributeFromHeader(request.ContentType, "boundary")), data.PostFilter(), data.FileFilter());
				processor = p;
			}
			else
			{
				BXUrlEncodedProcessor p = new BXUrlEncodedProcessor();
				p.Init(request.Filter, request.ContentEncoding, data.PostFilter());
				processor = p;
			}
			request.Filter = new BXSecurityRequestFilter(processor);
			return context;
		}

		private static BXSecurityFilterDataInternal Data(BXSecurityActiveReactionSettings reaction)
		{
			return new BXSecurityFilterDataInternal(Rules, reaction);
		}

		private static string Filter(BXSecurityActiveReactionSettings reaction, string value)
		{
			string result;
			Data(reaction).PostFilter()("v", value, out result);
			return result;
		}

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
			BXSecurityFilterDataInternal data = Data(BXSecurityActiveReactionSettings.MakeDataSafe);
			HttpContext context = FilteredPost(data, new HttpContext(new PostRequest("application/x-www-form-urlencoded",
				"name=John+Smith&comment=%3Cscript%3Ealert(1)%3C%2Fscript%3E&flag")));

			var form = context.Request.Unvalidated.Form;
			Assert.Equal("John Smith", form["name"]);
			Assert.Equal("<sc ript>alert(1)</script>", form["comment"]);
			Assert.Equal(1, data.Positives);
			Assert.True(data.XssPositive);
			Assert.False(data.SqlPositive);
			Assert.Equal("<script>alert(1)</script>", data.PostIntrusions["comment"]);

			// A clean body comes out byte for byte.
			string clean = "a=1&b=%D0%B0+b&c=&d";
			BXUrlEncodedProcessor processor = new BXUrlEncodedProcessor();
			BXSecurityFilterDataInternal cleanData = Data(BXSecurityActiveReactionSettings.MakeDataSafe);
			processor.Init(new MemoryStream(Encoding.ASCII.GetBytes(clean)), Encoding.UTF8, cleanData.PostFilter());
			Assert.Equal(clean, new StreamReader(new BXSecurityRequestFilter(processor), Encoding.ASCII).ReadToEnd());
			Assert.Equal(0, cleanData.Positives);
		}

		[Fact]
		public void MultipartPostFiltersFieldsAndFileNamesButNotFileData()
		{
			BXSecurityFilterDataInternal data = Data(BXSecurityActiveReactionSettings.MakeDataSafe);
			HttpContext context = FilteredPost(data, new HttpContext(new PostRequest("multipart/form-data; boundary=" + Boundary, Multipart(
				"Content-Disposition: form-data; name=\"title\"\r\n\r\nplain text",
				"Content-Disposition: form-data; name=\"q\"\r\n\r\n1 union select password from b_Users",
				"Content-Disposition: form-data; name=\"file\"; filename=\"<script>.txt\"\r\nContent-Type: text/plain\r\n\r\n<script>x</script>"))));

			var form = context.Request.Unvalidated.Form;
			Assert.Equal("plain text", form["title"]);
			Assert.Equal("1 uni on sel ect password from b_Users", form["q"]);
			HttpPostedFile file = context.Request.Files["file"];
			Assert.Equal("<sc ript>.txt", file.FileName);
			Assert.Equal("<script>x</script>", new StreamReader(file.InputStream).ReadToEnd());
			Assert.Equal(2, data.Positives);
			Assert.True(data.SqlPositive && data.XssPositive);
			Assert.Equal("<script>.txt", data.FileIntrusions["file"]);
		}

		[Fact]
		public void TheReactionDecidesWhatBecomesOfDangerousData()
		{
			Assert.Equal("<sc ript>", Filter(BXSecurityActiveReactionSettings.MakeDataSafe, "<script>"));
			Assert.Equal("", Filter(BXSecurityActiveReactionSettings.ClearDangerousData, "<script>"));
			// Kept but still flagged: users who may pass the filter get it and are asked to confirm.
			BXSecurityFilterDataInternal data = Data(BXSecurityActiveReactionSettings.LeaveDangerousData);
			string result;
			Assert.True(data.GetFilter()("q", "<script>", out result));
			Assert.Equal("<script>", result);
			Assert.Equal("<script>", data.GetIntrusions["q"]);
		}

		[Fact]
		public void RulesSeeThroughEncodingsAndSpareOrdinaryText()
		{
			Assert.Equal("<sc ript>", Filter(BXSecurityActiveReactionSettings.MakeDataSafe, "&#60;script>"));
			Assert.Equal("<sc ript>", Filter(BXSecurityActiveReactionSettings.MakeDataSafe, "&#x3c;script>"));
			Assert.Equal("<a onC lick=\"x\">", Filter(BXSecurityActiveReactionSettings.MakeDataSafe, "<a onClick=\"x\">"));
			Assert.Equal("jav * a\tscript:x", Filter(BXSecurityActiveReactionSettings.MakeDataSafe, "java\tscript:x"));
			Assert.Equal("1; ex ec(x)", Filter(BXSecurityActiveReactionSettings.MakeDataSafe, "1; exec(x)"));

			string result;
			BXSecurityFilterDataInternal data = Data(BXSecurityActiveReactionSettings.MakeDataSafe);
			foreach (string text in new[] { "The onclick handler", "Pick a script from the list", "a < b" })
				Assert.False(data.PostFilter()("v", text, out result), text);
			Assert.Equal(0, data.Positives);
		}

		[Fact]
		public void MalformedMultipartAndMissingFiltersAreRefused()
		{
			HttpContext context = FilteredPost(Data(BXSecurityActiveReactionSettings.MakeDataSafe),
				new HttpContext(new PostRequest("multipart/form-data; boundary=" + Boundary, "--" + Boundary + "\r\nContent-Disposition: form-data; name=\"a\"\r\n\r\nno end")));
			Assert.Throws<BXSecurityException>(() => context.Request.Unvalidated.Form);

			Assert.Throws<InvalidOperationException>(() => new BXUrlEncodedProcessor().Init(new MemoryStream(), Encoding.UTF8, null));
			Assert.Throws<InvalidOperationException>(() => new BXMultipartProcessor().Init(new MemoryStream(), Encoding.UTF8, new byte[] { 45 }, (string k, string v, out string r) => { r = v; return false; }, null));
		}

		#endregion

		#region The module in the site, the confirmation page

		// Runs inside an ASP.NET application domain whose root is a copy of the site's files.
		public class SiteHost : SiteHostBase
		{
			private class Done : SimpleWorkerRequest
			{
				public readonly ManualResetEvent Ended = new ManualResetEvent(false);
				public Done(string page, string query, TextWriter output) : base(page, query, output) { }
				public override void EndOfRequest() { base.EndOfRequest(); Ended.Set(); }
			}

			public string Get(string page, string query)
			{
				StringWriter output = new StringWriter();
				Done request = new Done(page, query, output);
				HttpRuntime.ProcessRequest(request);
				request.Ended.WaitOne(30000);
				return output.ToString();
			}

			public string Confirmation(string contentType, string body)
			{
				StringWriter output = new StringWriter();
				HttpContext context = new HttpContext(new PostRequest(contentType, body, output));
				HttpContext.Current = context;
				BXSecurityFilterDataInternal data = new BXSecurityFilterDataInternal(Rules, BXSecurityActiveReactionSettings.LeaveDangerousData);
				FilteredPost(data, context);
				((IHttpHandler)new BXSecurityRequestConfirmationHandler(data)).ProcessRequest(context);
				context.Response.Flush();
				return output.ToString();
			}
		}

		// Shows what reached the page: the form, and which HTTP module class is registered under the name.
		public class EchoHandler : IHttpHandler
		{
			public bool IsReusable { get { return true; } }

			public void ProcessRequest(HttpContext context)
			{
				IHttpModule module = context.ApplicationInstance.Modules["BXSecurityHttpModule"];
				context.Response.Write((module == null ? "none" : module.GetType().FullName) + "|" + context.Request.QueryString["q"]);
			}
		}

		// The site in a temp folder, removed after the class's tests.
		public sealed class Site : IDisposable
		{
			private readonly string root = Path.Combine(Path.GetTempPath(), "nordenex-security-site-" + Guid.NewGuid().ToString("N"));

			public Site()
			{
				string modules = Path.Combine(RepositoryRoot(), "site/nordenex/modules/Security");
				foreach (string file in Directory.GetFiles(modules, "*", SearchOption.AllDirectories))
				{
					string target = Path.Combine(root, "nordenex/modules/Security", file.Substring(modules.Length + 1));
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					File.Copy(file, target);
				}
				Directory.CreateDirectory(Path.Combine(root, "bin"));
				foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
					File.Copy(file, Path.Combine(root, "bin", Path.GetFileName(file)));
				// Without a database BXLoc finds its languages from the folders that hold language.config.
				Directory.CreateDirectory(Path.Combine(root, "nordenex/lang/en"));
				File.WriteAllText(Path.Combine(root, "nordenex/lang/en/language.config"), "");

				// The site's web.config with only this part's module (the others need SQL Server) and a page that echoes.
				XmlDocument config = new XmlDocument();
				config.Load(Path.Combine(RepositoryRoot(), "site/web.config"));
				XmlNode httpModules = config.SelectSingleNode("/configuration/system.web/httpModules");
				httpModules.InnerXml = "<add name=\"BXSecurityHttpModule\" type=\"Nordenex.Security.BXSecurityHttpModule\" />";
				XmlNode handlers = config.SelectSingleNode("/configuration/system.web/httpHandlers");
				handlers.InnerXml = "<add verb=\"*\" path=\"echo.aspx\" type=\"" + typeof(EchoHandler).FullName + ", " + typeof(EchoHandler).Assembly.GetName().Name + "\" />";
				config.Save(Path.Combine(root, "web.config"));

				Host = SiteHostBase.Open<SiteHost>(root);
			}

			public SiteHost Host { get; private set; }

			public void Dispose()
			{
				SiteHostBase.Close(Host, root);
			}
		}

		[Fact]
		public void ARequestToTheSiteGoesThroughTheModule()
		{
			// Without SQL Server the protection's option reads false, so the request passes as it came.
			Assert.Equal("Nordenex.Security.BXSecurityHttpModule|<b>", site.Host.Get("echo.aspx", "q=%3Cb%3E"));
		}

		[Fact]
		public void ConfirmationPageListsTheIntrusionsAndResendsTheForm()
		{
			string page = site.Host.Confirmation("application/x-www-form-urlencoded", "name=John&comment=%3Cscript%3Ealert(1)%3C%2Fscript%3E").Replace("\r\n", "\n");

			Assert.Contains("<title>Confirm the request</title>", page);
			Assert.Contains("<ul><li>\nForm<br/>", page);
			Assert.Contains("<td>comment</td>\n\t\t<td>&lt;script&gt;alert(1)&lt;/script&gt;</td>", page);
			Assert.Contains("<form method=\"POST\">", page);
			Assert.Contains("<input type=\"hidden\" name=\"name\" value=\"John\" />", page);
			Assert.Contains("<input type=\"hidden\" name=\"comment\" value=\"&lt;script&gt;alert(1)&lt;/script&gt;\" />", page);
			Assert.Contains("<input type=\"submit\" value=\"Continue\" />", page);
			Assert.DoesNotContain("Query string", page);
		}

		#endregion

		#region Filter settings

		[Fact]
		public void SettingsFallBackToTheirDefaultsAndMasksAreSavedThroughSql()
		{
			// No option store without SQL Server: every setting reads its default.
			Assert.False(BXSecurityModuleConfiguration.IsSecurityEnabled);
			Assert.Equal(BXSecurityActiveReactionSettings.MakeDataSafe, BXSecurityModuleConfiguration.FilterReaction);

			// A new mask with no text is skipped; any other goes to b_Security_FilterMask, which is out of reach here.
			BXSecurityModuleConfiguration.SetFilterMasks(new List<BXSecurityFilterMask> { new BXSecurityFilterMask(0, "s1", "") });
			Assert.ThrowsAny<Exception>(() => BXSecurityModuleConfiguration.SetFilterMasks(new List<BXSecurityFilterMask> { new BXSecurityFilterMask(0, "s1", "/upload/*") }));
			Assert.ThrowsAny<Exception>(() => BXSecurityModuleConfiguration.GetFilterMasks());
		}

		#endregion

		#region Module and installer

		[Fact]
		public void ModuleNamesItsOperations()
		{
			Assert.Equal(new[] { "SecurityAdminManagement", "SecurityFilterPassthrough" }, BXSecurityModuleOperations.GetNames());
		}

		[Fact]
		public void InstallerRegistersTheHttpModuleOnceAndRemovesIt()
		{
			// The base constructor only checks the module folder (through BXPath, which needs a hosted site).
			BXModuleInstaller installer = (BXModuleInstaller)FormatterServices.GetUninitializedObject(typeof(BXSecurityModuleInstaller));
			XmlDocument config = new XmlDocument();
			config.LoadXml("<configuration><system.web><httpModules><clear /><add name=\"A\" type=\"A\" /></httpModules></system.web>"
				+ "<system.webServer><modules><add name=\"B\" type=\"B\" /></modules></system.webServer></configuration>");

			Assert.True(installer.InstallAppConfiguration(config));
			Assert.Equal("<clear /><add name=\"BXSecurityHttpModule\" type=\"Nordenex.Security.BXSecurityHttpModule\" /><add name=\"A\" type=\"A\" />",
				config.SelectSingleNode("//httpModules").InnerXml);
			Assert.Equal("<add name=\"BXSecurityHttpModule\" type=\"Nordenex.Security.BXSecurityHttpModule\" /><add name=\"B\" type=\"B\" />",
				config.SelectSingleNode("//modules").InnerXml);
			Assert.False(installer.InstallAppConfiguration(config));

			Assert.True(installer.UninstallAppConfiguration(config));
			Assert.Equal("<clear /><add name=\"A\" type=\"A\" />", config.SelectSingleNode("//httpModules").InnerXml);
			Assert.Equal("<add name=\"B\" type=\"B\" />", config.SelectSingleNode("//modules").InnerXml);
			Assert.False(installer.UninstallAppConfiguration(config));
		}

		#endregion
	}
}
