// Stand-in for the EMS delivery calculator (not the real service): the command line.
using System;
using System.Threading;

namespace EmsCalculatorStandIn
{
	public static class Program
	{
		/// <summary>EmsCalculatorStandIn.exe [port]: serves until it is stopped.</summary>
		public static int Main(string[] args)
		{
			int port = 0;
			if (args.Length > 1 || (args.Length == 1 && !int.TryParse(args[0], out port)))
			{
				Console.Error.WriteLine("usage: EmsCalculatorStandIn.exe [port]");
				return 2;
			}

			EmsCalculator calculator = new EmsCalculator(port);
			calculator.Start();
			Console.WriteLine("EMS calculator stand-in at {0} (the EMS settings' ServiceUrl)", calculator.Url);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
