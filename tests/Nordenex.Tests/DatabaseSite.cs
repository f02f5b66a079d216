using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using System.Xml;
using Nordenex.Modules;

namespace Nordenex.Tests
{
	/// <summary>
	/// The SQL Server stand-in (stubs/SqlServer), started once for the test run on a free port, its
	/// databases in a temp folder that the run removes when it ends.
	/// </summary>
	public static class StandInServer
	{
		private static readonly Lazy<SqlServerStandIn.TdsServer> server = new Lazy<SqlServerStandIn.TdsServer>(Start);

		private static SqlServerStandIn.TdsServer Start()
		{
			string data = Path.Combine(Path.GetTempPath(), "nordenex-sql-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(data);
			var started = new SqlServerStandIn.TdsServer(data, 0);
			started.Start();
			AppDomain.CurrentDomain.DomainUnload += delegate
			{
				started.Dispose();
				try { Directory.Delete(data, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
			};
			return started;
		}

		/// <summary>The site's connection string, pointed at a catalog of the stand-in.</summary>
		public static string ConnectionString(string catalog)
		{
			return string.Format("Data Source=127.0.0.1,{0};Initial Catalog={1};Integrated Security=False;User ID=nordenex;Password=nordenex;Connect Timeout=10", server.Value.Port, catalog);
		}
	}

	/// <summary>
	/// A site of its own, on a database of its own: the site's web.config with its connection string
	/// pointed at a new catalog of the stand-in, the site's nordenex folder (module folders, install
	/// scripts, languages), and the given modules' install scripts run through each module
	/// installer's own ExecuteModuleSql step. Installing a module is behind the licence check, which
	/// stays in force: the scripts are the step that comes after it.
	/// </summary>
	public class DatabaseSite : IDisposable
	{
		private readonly string root;

		public DatabaseSite(params Type[] modules)
		{
			root = Path.Combine(Path.GetTempPath(), "nordenex-db-site-" + Guid.NewGuid().ToString("N"));
			string bin = Path.Combine(root, "Bin");
			Directory.CreateDirectory(bin);
			string output = Path.GetDirectoryName(new Uri(typeof(DatabaseSite).Assembly.CodeBase).LocalPath);
			foreach (string dll in Directory.GetFiles(output, "*.dll"))
				File.Copy(dll, Path.Combine(bin, Path.GetFileName(dll)));
			string source = Path.Combine(RepositoryRoot(), "site/nordenex");
			foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
			{
				string target = Path.Combine(root, "nordenex", file.Substring(source.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			Catalog = "t" + Guid.NewGuid().ToString("N");
			XmlDocument config = new XmlDocument();
			config.Load(Path.Combine(RepositoryRoot(), "site/web.config"));
			((XmlElement)config.SelectSingleNode("/configuration/connectionStrings/add[@name='BXConnectionString']"))
				.SetAttribute("connectionString", StandInServer.ConnectionString(Catalog));
			Configure(config);
			config.Save(Path.Combine(root, "web.config"));
			Host = SiteHostBase.Open<DatabaseSiteHost>(root);
			foreach (Type module in modules)
				Host.ExecuteModuleSql(module, "install*.sql");
		}

		/// <summary>A hook to adjust the site's copied web.config before the site starts.</summary>
		protected virtual void Configure(XmlDocument config)
		{
		}

		public string Root { get { return root; } }

		public string Catalog { get; private set; }

		public DatabaseSiteHost Host { get; private set; }

		public static string RepositoryRoot([CallerFilePath] string thisFile = null)
		{
			return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(thisFile)));
		}

		public void Dispose()
		{
			SiteHostBase.Close(Host, root);
		}
	}

	/// <summary>
	/// Lives in the site's application domain: runs a test's job there (a lambda that captures
	/// nothing, so it crosses the domain) within a request to the site's root, which Mono's
	/// HostingEnvironment.MapPath needs, and hands back what the job returns.
	/// </summary>
	public class DatabaseSiteHost : SiteHostBase
	{
		public T Run<T>(Func<T> job)
		{
			Request();
			return job();
		}

		public T Run<TArg, T>(Func<TArg, T> job, TArg arg)
		{
			Request();
			return job(arg);
		}

		private static void Request()
		{
			if (HttpContext.Current == null)
				HttpContext.Current = new HttpContext(new SimpleWorkerRequest("default.aspx", "", TextWriter.Null));
		}

		/// <summary>A session of the given id, as the session state module gives a request one.</summary>
		public static HttpSessionStateContainer Session(string id)
		{
			return new HttpSessionStateContainer(id, new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true,
				HttpCookieMode.UseCookies, SessionStateMode.InProc, false);
		}

		/// <summary>
		/// Runs a handler on a request as the host's pipeline does (there Response.End ends the
		/// request), the request being the current one meanwhile.
		/// </summary>
		public static void ProcessRequest(IHttpHandler handler, HttpContext context)
		{
			HttpContext previous = HttpContext.Current;
			HttpContext.Current = context;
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
		}

		/// <summary>The module installer's own step that runs the scripts of its install\db folder.</summary>
		public void ExecuteModuleSql(Type moduleType, string searchPattern)
		{
			Request();
			BXModuleInstaller installer = ((BXModule)Activator.CreateInstance(moduleType)).GetInstaller();
			try
			{
				typeof(BXModuleInstaller).GetMethod("ExecuteModuleSql", BindingFlags.Instance | BindingFlags.NonPublic)
					.Invoke(installer, new object[] { @"install\db", searchPattern });
			}
			catch (TargetInvocationException ex)
			{
				throw new InvalidOperationException(ex.InnerException.Message + " (" + moduleType.Name + ")", ex.InnerException);
			}
		}
	}

	/// <summary>Debian's aiosmtpd on a free port of 127.0.0.1, printing what it receives.</summary>
	public sealed class SmtpServer : IDisposable
	{
		private readonly Process process;
		private readonly StringBuilder output = new StringBuilder();

		public SmtpServer()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			// Debian's python3, which has the package (another python3 may come first on the path).
			string python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";
			process = Process.Start(new ProcessStartInfo(python, "-u -m aiosmtpd -n -l 127.0.0.1:" + Port + " -c aiosmtpd.handlers.Debugging")
				{ UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			for (int i = 0; i < 100; i++)
			{
				try { using (new TcpClient("127.0.0.1", Port)) return; }
				catch (SocketException) { Thread.Sleep(100); }
			}
		}

		public int Port { get; private set; }

		/// <summary>What the server printed once it has received the given number of messages (or after 10 seconds).</summary>
		public string WaitForMessages(int count)
		{
			for (int i = 0; i < 100; i++)
			{
				lock (output)
					if (output.ToString().Split(new[] { "END MESSAGE" }, StringSplitOptions.None).Length > count)
						break;
				Thread.Sleep(100);
			}
			lock (output)
				return output.ToString();
		}

		public void Dispose()
		{
			if (!process.HasExited)
				process.Kill();
			process.WaitForExit(5000);
			process.Dispose();
		}
	}
}
