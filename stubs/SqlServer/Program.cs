// Stand-in for SQL Server (not the real product): the command line. `mono SqlServerStandIn.exe <port> <dataFolder>`
// serves TDS on 127.0.0.1:<port> (0 = a free port), one SQLite file per catalog in dataFolder, until killed.
using System;
using System.Threading;

namespace SqlServerStandIn
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port;
			if (args.Length != 2 || !int.TryParse(args[0], out port))
			{
				Console.Error.WriteLine("usage: mono SqlServerStandIn.exe <port> <dataFolder>");
				return 2;
			}
			var server = new TdsServer(args[1], port);
			server.Start();
			Console.WriteLine("listening on 127.0.0.1:" + server.Port);
			Console.Out.Flush();
			// Runs until the process is killed (SIGTERM from the script that started it).
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
