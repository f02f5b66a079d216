// Stand-in for the Russian Post delivery calculator (not the real service): the command line.
using System;
using System.Threading;

namespace RussianPostCalculatorStandIn
{
	public static class Program
	{
		/// <summary>RussianPostCalculatorStandIn.exe [port]: serves until it is stopped.</summary>
		public static int Main(string[] args)
		{
			int port = 0;
			if (args.Length > 1 || (args.Length == 1 && !int.TryParse(args[0], out port)))
			{
				Console.Error.WriteLine("usage: RussianPostCalculatorStandIn.exe [port]");
				return 2;
			}

			RussianPostCalculator calculator = new RussianPostCalculator(port);
			calculator.Start();
			Console.WriteLine("Russian Post calculator stand-in at {0} (the Russian Post settings' ServiceUrl)", calculator.Url);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
