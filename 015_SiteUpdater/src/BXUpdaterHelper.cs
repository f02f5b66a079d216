using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Configuration;
using System.Web.Hosting;

namespace SiteUpdater
{
	/// <summary>
	/// Вспомогательные функции обновлятора: файлы, база данных, лицензия.
	/// </summary>
	public static class BXUpdaterHelper
	{
		#region Copying

		/// <summary>
		/// Which part of a folder tree CopyDirectory handles.
		/// </summary>
		public enum BXCopyType
		{
			/// <summary>The folder with all its subfolders.</summary>
			Recursive
		}

		/// <summary>
		/// What CopyDirectory does with each file; an existing target file is always replaced.
		/// </summary>
		public enum BXCopyMode
		{
			/// <summary>The source file stays in place.</summary>
			CopyWithOverwrite,
			/// <summary>The source file is removed once it is in the target.</summary>
			MoveWithOverwrite
		}

		public static void CopyDirectory(string source, string destination, BXCopyType type, BXCopyMode mode, string[] excludePatterns)
		{
			CopyDirectory(source, destination, type, mode, excludePatterns, null, false);
		}

		/// <summary>
		/// Copies or moves the files of source into destination, creating folders as needed.
		/// Files whose name matches one of excludePatterns (regular expressions, case ignored) are
		/// left out. When backupDirectory is set, every target file about to be replaced is first
		/// copied there under its path relative to the site root, so copying the backup folder
		/// back onto the site root restores it. With ignoreErrors a file that fails is skipped and
		/// the rest still go; otherwise the first failure is thrown.
		/// </summary>
		public static void CopyDirectory(string source, string destination, BXCopyType type, BXCopyMode mode, string[] excludePatterns, string backupDirectory, bool ignoreErrors)
		{
			DirectoryInfo sourceInfo = new DirectoryInfo(source);
			if (!sourceInfo.Exists)
				return;

			Directory.CreateDirectory(destination);

			foreach (FileInfo file in sourceInfo.GetFiles())
			{
				if (IsExcluded(file.Name, excludePatterns))
					continue;

				string target = Path.Combine(destination, file.Name);
				try
				{
					if (File.Exists(target))
					{
						if (backupDirectory != null)
						{
							string backup = Path.Combine(backupDirectory, GetSiteRelativePath(target));
							Directory.CreateDirectory(Path.GetDirectoryName(backup));
							File.Copy(target, backup, true);
						}
						File.SetAttributes(target, FileAttributes.Normal);
					}

					if (mode == BXCopyMode.MoveWithOverwrite)
					{
						if (File.Exists(target))
							File.Delete(target);
						file.MoveTo(target);
					}
					else
					{
						file.CopyTo(target, true);
					}
				}
				catch
				{
					if (!ignoreErrors)
						throw;
				}
			}

			if (type == BXCopyType.Recursive)
			{
				foreach (DirectoryInfo directory in sourceInfo.GetDirectories())
					CopyDirectory(directory.FullName, Path.Combine(destination, directory.Name), type, mode, excludePatterns, backupDirectory, ignoreErrors);
			}
		}

		private static bool IsExcluded(string fileName, string[] excludePatterns)
		{
			if (excludePatterns == null)
				return false;

			foreach (string pattern in excludePatterns)
			{
				if (Regex.IsMatch(fileName, pattern, RegexOptions.IgnoreCase))
					return true;
			}
			return false;
		}

		private static string GetSiteRelativePath(string fullPath)
		{
			string root = BXUpdaterModuleManager.RootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
			string path = Path.GetFullPath(fullPath);
			if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				throw new InvalidOperationException(string.Format("'{0}' is outside of the site", fullPath));

			return path.Substring(root.Length + 1);
		}

		#endregion

		#region Files and paths

		/// <summary>
		/// HostingEnvironment.MapPath for the site's "~/" paths. Mono maps only while a request is
		/// current, and the updater's jobs run on threads of their own: there the path is mapped from
		/// the application's root.
		/// </summary>
		internal static string MapPath(string virtualPath)
		{
			string path = HostingEnvironment.MapPath(virtualPath);
			if (path == null && virtualPath.StartsWith("~") && System.Web.HttpRuntime.AppDomainAppPath != null)
				path = Path.Combine(System.Web.HttpRuntime.AppDomainAppPath, NormalizePath(virtualPath.Substring(1), true));
			return path;
		}

		/// <summary>
		/// The folder's subfolder named name in whatever casing it has (module ids are lower-cased, a
		/// module's folder or a package's entries may have capitals), else the path as written.
		/// </summary>
		internal static string MatchCase(string folder, string name)
		{
			string path = Path.Combine(folder, name);
			if (Directory.Exists(path) || !Directory.Exists(folder))
				return path;
			return Array.Find(Directory.GetDirectories(folder), d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase)) ?? path;
		}

		/// <summary>
		/// Turns a path from an update package into a path of this system: both slash kinds become
		/// the directory separator, and with relative set, leading separators are dropped so that
		/// Path.Combine keeps it below the target folder.
		/// </summary>
		public static string NormalizePath(string path, bool relative)
		{
			if (path == null)
				return null;

			string result = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
			if (relative)
				result = result.TrimStart(Path.DirectorySeparatorChar);
			return result;
		}

		/// <summary>
		/// Resets the file's attributes to Normal and returns the previous ones; a missing file
		/// gives Normal.
		/// </summary>
		public static FileAttributes FileClearAttributes(string path)
		{
			FileAttributes result = FileAttributes.Normal;
			try
			{
				result = File.GetAttributes(path);
				if (result != FileAttributes.Normal)
					File.SetAttributes(path, FileAttributes.Normal);
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Failures are ignored, so restoring attributes never undoes a write that has succeeded.
		/// </summary>
		public static void FileSetAttributes(string path, FileAttributes attr)
		{
			try
			{
				File.SetAttributes(path, attr);
			}
			catch
			{
			}
		}

		public static void CheckDirectoryPath(string path)
		{
			if (!Directory.Exists(path))
				Directory.CreateDirectory(path);
		}

		/// <summary>
		/// Writes data to path, replacing a file that is there, read-only or not.
		/// </summary>
		public static void CreateFile(string path, byte[] data)
		{
			if (File.Exists(path))
				File.SetAttributes(path, FileAttributes.Normal);
			File.WriteAllBytes(path, data);
		}

		/// <summary>
		/// Decodes count bytes from index; a byte order mark of the encoding at the start is skipped,
		/// so the text can go straight to an XML reader.
		/// </summary>
		public static string GetStringFromByteArray(byte[] data, int index, int count, Encoding encoding)
		{
			byte[] preamble = encoding.GetPreamble();
			if (preamble.Length > 0 && count >= preamble.Length)
			{
				bool hasPreamble = true;
				for (int i = 0; i < preamble.Length; i++)
				{
					if (data[index + i] != preamble[i])
					{
						hasPreamble = false;
						break;
					}
				}
				if (hasPreamble)
				{
					index += preamble.Length;
					count -= preamble.Length;
				}
			}
			return encoding.GetString(data, index, count);
		}

		#endregion

		#region Xml

		/// <summary>
		/// Replaces the five XML special characters by entities; null gives an empty string.
		/// </summary>
		public static string XmlEncode(string s)
		{
			if (string.IsNullOrEmpty(s))
				return "";

			StringBuilder sb = new StringBuilder(s.Length);
			foreach (char c in s)
			{
				switch (c)
				{
					case '&': sb.Append("&amp;"); break;
					case '<': sb.Append("&lt;"); break;
					case '>': sb.Append("&gt;"); break;
					case '"': sb.Append("&quot;"); break;
					case '\'': sb.Append("&apos;"); break;
					default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reverses XmlEncode; "&amp;" is replaced last so that "&amp;lt;" gives "&lt;".
		/// </summary>
		public static string XmlDecoder(string s)
		{
			if (string.IsNullOrEmpty(s))
				return s;

			return s
				.Replace("&lt;", "<")
				.Replace("&gt;", ">")
				.Replace("&quot;", "\"")
				.Replace("&apos;", "'")
				.Replace("&amp;", "&");
		}

		#endregion

		#region Database

		/// <summary>
		/// Строка подключения к базе данных сайта, с которой выполняются скрипты обновлений.
		/// </summary>
		public static string UpdateConnectionString
		{
			get
			{
				ConnectionStringSettings settings = WebConfigurationManager.ConnectionStrings["BXConnectionString"];
				if (settings == null)
					throw new ConfigurationErrorsException("Connection string 'BXConnectionString' is not defined");
				return settings.ConnectionString;
			}
		}

		/// <summary>
		/// Runs an update script. Lines holding only GO split it into batches, which run one after
		/// another; the first failing batch stops the script. Returns the error text, or null when
		/// every batch ran.
		/// </summary>
		public static string ExecuteSql(string sql)
		{
			try
			{
				using (SqlConnection connection = new SqlConnection(UpdateConnectionString))
				{
					connection.Open();
					foreach (string batch in Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
					{
						if (batch.Trim().Length == 0)
							continue;

						using (SqlCommand command = new SqlCommand(batch, connection))
						{
							command.CommandTimeout = 0;
							command.ExecuteNonQuery();
						}
					}
				}
			}
			catch (Exception e)
			{
				return e.Message;
			}
			return null;
		}

		/// <summary>
		/// Идентификаторы модулей, установленных в базе данных, в нижнем регистре.
		/// </summary>
		public static List<string> GetModulesFromDB()
		{
			List<string> modules = new List<string>();
			using (SqlConnection connection = new SqlConnection(UpdateConnectionString))
			using (SqlCommand command = new SqlCommand("SELECT ID FROM b_Modules", connection))
			{
				connection.Open();
				using (SqlDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
						modules.Add(reader[0].ToString().ToLowerInvariant());
				}
			}
			return modules;
		}

		/// <summary>
		/// Количество сайтов в базе данных.
		/// </summary>
		public static int GetSitesCount()
		{
			using (SqlConnection connection = new SqlConnection(UpdateConnectionString))
			using (SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM b_Site", connection))
			{
				connection.Open();
				return Convert.ToInt32(command.ExecuteScalar());
			}
		}

		#endregion

		#region Custom commands

		/// <summary>
		/// Runs the commands of a ".command" file of a module update. Each non-empty line is one
		/// command, its fields separated by "|": the command name, a site path ("~/...") and,
		/// where the command takes one, a model folder relative to directory (the module's folder).
		/// <list type="bullet">
		/// <item>DeleteDirectory|site path - removes the folder with everything in it;</item>
		/// <item>DeleteDirectory|site path|model - removes the entries named in the model tree, then the folder if it is left empty;</item>
		/// <item>ClearDirectory|site path|model - removes the entries named in the model tree and keeps the folder;</item>
		/// <item>DeleteFiles|site path|model - removes only the files named in the model tree.</item>
		/// </list>
		/// Locked items are retried. The first failing command stops the rest; its error text is
		/// returned, or null when every command ran.
		/// </summary>
		public static string ExecuteCustomCommands(BXSiteUpdater updater, string commands, string directory)
		{
			if (string.IsNullOrEmpty(commands))
				return null;

			foreach (string line in commands.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (line.Trim().Length == 0)
					continue;

				string[] fields = line.Split('|');
				for (int i = 0; i < fields.Length; i++)
					fields[i] = fields[i].Trim();

				try
				{
					if (fields.Length < 2 || fields[1].Length == 0)
						throw new FormatException("No path given");

					updater.Log.AddMessage(string.Format("BXUpdaterHelper.ExecuteCustomCommands, command={0}", line.Trim()));

					string source = MapPath(fields[1]);
					string model = fields.Length > 2 && fields[2].Length > 0 ? Path.Combine(directory, NormalizePath(fields[2], true)) : null;

					if (fields[0].Equals("DeleteDirectory", StringComparison.OrdinalIgnoreCase))
					{
						if (model == null)
							BXFileSystemHelper.DeleteDirectory(source, true);
						else
							BXFileSystemHelper.DeleteDirectory(source, model, true);
					}
					else if (fields[0].Equals("ClearDirectory", StringComparison.OrdinalIgnoreCase) && model != null)
					{
						BXFileSystemHelper.ClearDirectory(source, model, true);
					}
					else if (fields[0].Equals("DeleteFiles", StringComparison.OrdinalIgnoreCase) && model != null)
					{
						BXFileSystemHelper.DeleteFiles(source, model, true);
					}
					else
					{
						throw new FormatException("Unknown command");
					}
				}
				catch (Exception e)
				{
					return string.Format("Command '{0}' failed: {1}", line.Trim(), e.Message);
				}
			}
			return null;
		}

		#endregion

		#region License

		/// <summary>
		/// Hands a license file received from the update server to the license manager of the
		/// site (Nordenex.Activation), which checks it before it keeps it.
		/// </summary>
		public static void ReportLicenseFile(byte[] data)
		{
			Type licenseManager = Type.GetType("Nordenex.Activation.LicenseManager, Nordenex.Activation", true);
			licenseManager.GetMethod("ReceiveNewLicense", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { data });
		}

		#endregion

		#region .NET Framework 3.5

		private static readonly string[] framework35Assemblies = new string[]
		{
			"System.Core, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089",
			"System.Web.Extensions, Version=3.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35"
		};

		/// <summary>
		/// Checks that the .NET Framework 3.5 assemblies can be loaded.
		/// </summary>
		public static bool Validate35FrameworkAssemblies()
		{
			foreach (string name in framework35Assemblies)
			{
				try
				{
					Assembly.Load(name);
				}
				catch
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Checks that web.config compiles the site against the .NET Framework 3.5 assemblies.
		/// </summary>
		public static bool Validate35FrameworkConfiguration()
		{
			CompilationSection compilation = WebConfigurationManager.GetSection("system.web/compilation") as CompilationSection;
			if (compilation == null)
				return false;

			foreach (string name in framework35Assemblies)
			{
				if (compilation.Assemblies[name] == null)
					return false;
			}
			return true;
		}

		#endregion

		#region Crc32

		/// <summary>
		/// CRC-32 (IEEE 802.3, the one of zip and gzip) of the update package entries. CrcValue
		/// holds the checksum of the last ComputeHash call.
		/// </summary>
		public class Crc32 : HashAlgorithm
		{
			private static readonly uint[] table = BuildTable();

			private uint crc;
			private uint crcValue;

			public Crc32()
			{
				HashSizeValue = 32;
				Initialize();
			}

			public uint CrcValue
			{
				get { return crcValue; }
			}

			private static uint[] BuildTable()
			{
				uint[] result = new uint[256];
				for (uint i = 0; i < 256; i++)
				{
					uint c = i;
					for (int k = 0; k < 8; k++)
						c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
					result[i] = c;
				}
				return result;
			}

			public override void Initialize()
			{
				crc = 0xFFFFFFFFu;
			}

			protected override void HashCore(byte[] array, int ibStart, int cbSize)
			{
				for (int i = ibStart; i < ibStart + cbSize; i++)
					crc = table[(crc ^ array[i]) & 0xFF] ^ (crc >> 8);
			}

			protected override byte[] HashFinal()
			{
				crcValue = ~crc;
				return new byte[] { (byte)(crcValue >> 24), (byte)(crcValue >> 16), (byte)(crcValue >> 8), (byte)crcValue };
			}
		}

		#endregion
	}
}
