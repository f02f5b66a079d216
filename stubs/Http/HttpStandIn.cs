// Shared by the HTTP stand-ins of stubs/ (update server, EMS and Russian Post calculators; none is the real
// service): a listener on 127.0.0.1 that hands each request to the stand-in and closes its response.
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandIns
{
	public abstract class HttpStandIn : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private Thread thread;

		/// <param name="port">0 takes a free port.</param>
		protected HttpStandIn(int port)
		{
			if (port == 0)
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			Port = port;
		}

		public int Port { get; private set; }

		/// <summary>http://127.0.0.1:port</summary>
		protected string Root
		{
			get { return "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture); }
		}

		/// <summary>The URL prefix served, ending in "/".</summary>
		protected abstract string Prefix { get; }

		/// <summary>Answers one request; the response is closed afterwards (500 when this throws).</summary>
		protected abstract void Answer(HttpListenerContext context);

		public void Start()
		{
			listener.Prefixes.Add(Prefix);
			listener.Start();
			thread = new Thread(Serve) { IsBackground = true, Name = GetType().Name + " stand-in" };
			thread.Start();
		}

		public void Dispose()
		{
			listener.Close();
			if (thread != null)
				thread.Join(5000);
		}

		private void Serve()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
				{
					return;
				}

				try
				{
					Answer(context);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e);
					context.Response.StatusCode = 500;
				}
				finally
				{
					context.Response.Close();
				}
			}
		}
	}
}
