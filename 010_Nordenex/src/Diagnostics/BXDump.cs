/*
 * Appends diagnostic text to _test.tmp in the web application root and creates the file on first
 * use. The SQL overload builds the statement plus one name=value (type) line per parameter, then
 * hands the text to the object overload, which writes a timestamp line and the data.
 */
using System;
using System.Text;
using System.Web.Hosting;
using System.IO;
using System.Data.SqlClient;

namespace Nordenex.Diagnostics
{
	#region predsignature
	public static class BXDump
	{
		#region predsignature
		public static void ToFile(string sql, SqlParameter[] par)
		{
			StringBuilder sb = new StringBuilder();

			sb.AppendLine(sql);
			if (par != null)
			{
				foreach (SqlParameter p in par)
				{
					sb.AppendLine(string.Format("{0}={1} ({2})", p.ParameterName, p.Value, p.SqlDbType));
				}
			}

			ToFile(sb.ToString());
		}

		#endregion
		#region predsignature
		public static void ToFile(object data)
		{
			// Any exception is swallowed, so logging does not interrupt the caller; outside a
			// hosted application MapPath gives null and nothing is written. A null argument writes
			// only a blank line, with no timestamp.
			try
			{
				string path = HostingEnvironment.MapPath("~/_test.tmp");

				FileStream file = null;
				FileInfo info = new FileInfo(path);
				if (!info.Exists)
				{
					file = File.Open(path, FileMode.CreateNew, FileAccess.Write);
				}
				else
				{
					file = File.Open(path, FileMode.Append, FileAccess.Write);
				}

				StreamWriter syte = new StreamWriter(file);

				if (data == null)
				{
					syte.WriteLine("");
				}
				else
				{
					syte.WriteLine(string.Format("{0}:", DateTime.Now));
					syte.WriteLine(string.Format("{0}", data));
				}

				syte.Close();
				file.Close();
			}
			catch
			{
			}
		}

		#endregion
	}
	#endregion
}
