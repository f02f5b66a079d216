/*
 * Measures elapsed seconds with the Windows high-resolution counter; the static timer logs each
 * interval through BXDump and restarts, so successive Point calls report lap times.
 */
using System;
using System.Runtime.InteropServices;

namespace Nordenex.Diagnostics
{
	public struct BXPerfCounter
	{
		long _start;

		[DllImport("Kernel32.dll")]
		static extern bool QueryPerformanceCounter(ref long performanceCount);
		[DllImport("Kernel32.dll")]
		static extern bool QueryPerformanceFrequency(ref long frequency);

		public void Start()
		{
			this._start = 0;
			BXPerfCounter.QueryPerformanceCounter(ref this._start);
		}

		public float Finish()
		{
			long lFinish = 0;
			BXPerfCounter.QueryPerformanceCounter(ref lFinish);

			long lFreq = 0;
			BXPerfCounter.QueryPerformanceFrequency(ref lFreq);

			// Tick difference over ticks per second gives seconds, e.g. 3,000,000 ticks at
			// 10,000,000 per second yields 0.3.
			return (float)(lFinish - this._start) / (float)lFreq;
		}

		static BXPerfCounter _timer;
		public static void StartCounter()
		{
			BXDump.ToFile("Starting performance counter...");
			_timer = new BXPerfCounter();
			_timer.Start();
		}

		public static void Point()
		{
			Point("Execution time - {0} sec");
		}

		public static void Point(string txt)
		{
			// Without StartCounter first, the default start of zero measures from the counter's
			// origin.
			float elapsed = _timer.Finish();
			BXDump.ToFile(string.Format(txt, (String.Format("{0:### ### ##0.00000} sec", elapsed))));
			_timer.Start();
		}
	}
}
