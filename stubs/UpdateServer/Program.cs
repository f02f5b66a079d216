// Stand-in for the update server (not the real one): the command line.
using System;
using System.Threading;

namespace UpdateServerStandIn
{
	public static class Program
	{
		/// <summary>UpdateServerStandIn.exe packageFolder [port]: serves until it is stopped.</summary>
		public static int Main(string[] args)
		{
			if (args.Length < 1 || args.Length > 2)
			{
				Console.Error.WriteLine("usage: UpdateServerStandIn.exe <package folder> [port]");
				return 2;
			}

			UpdateServer server = new UpdateServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
			server.Start();
			Console.WriteLine("update server stand-in at {0}, packages from {1}", server.Url, args[0]);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
