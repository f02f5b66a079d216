/*
 * Runs SQLSetup.exe under mono from a bin folder inside a fresh temp root, with no arguments. It
 * checks that the complaint about args[0] appears both on standard output and in install_sql.log,
 * which lies in the root one level above bin. The finally block deletes the root.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Nordenex.Tests
{
	public class SetupProgramsTests
	{
		[Fact]
		public void SqlSetupWithoutSiteRootLogsItsErrorAboveItsFolder()
		{
			string root = Path.Combine(Path.GetTempPath(), "nx-sqlsetup-" + Guid.NewGuid().ToString("N"));
			string bin = Path.Combine(root, "bin");
			Directory.CreateDirectory(bin);
			try
			{
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQLSetup.exe"), Path.Combine(bin, "SQLSetup.exe"));
				var start = new ProcessStartInfo("mono", "\"" + Path.Combine(bin, "SQLSetup.exe") + "\"")
				{
					UseShellExecute = false,
					RedirectStandardOutput = true
				};
				string output;
				using (Process process = Process.Start(start))
				{
					// Output is read to the end before waiting, so a full output pipe cannot block
					// the child process.
					output = process.StandardOutput.ReadToEnd();
					process.WaitForExit();
				}

				Assert.Contains("args[0] should be set to web application root", output);
				Assert.Contains("args[0] should be set to web application root", File.ReadAllText(Path.Combine(root, "install_sql.log")));
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}
	}
}
