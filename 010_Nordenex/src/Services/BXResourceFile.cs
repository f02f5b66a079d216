using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Nordenex.Services
{
	/// <summary>
	/// Messages of one .lang file. Each line of the file holds "name=value"; blank lines and lines
	/// starting with '#' or ';' are skipped, the name is trimmed and compared without case, the value
	/// is taken up to the end of the line. A later line wins over an earlier one with the same name.
	/// A missing file gives an empty set of messages.
	/// </summary>
	public class BXResourceFile : IEnumerable<KeyValuePair<string, string>>, IDisposable
	{
		private Dictionary<string, string> messages = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// Reads the file at the physical path.
		/// </summary>
		public BXResourceFile(string physicalPath)
		{
			if (string.IsNullOrEmpty(physicalPath) || !File.Exists(physicalPath))
				return;

			foreach (string line in File.ReadAllLines(physicalPath, Encoding.UTF8))
			{
				string s = line.TrimStart();
				if (s.Length == 0 || s[0] == '#' || s[0] == ';')
					continue;

				int index = s.IndexOf('=');
				if (index <= 0)
					continue;

				string name = s.Substring(0, index).Trim();
				if (name.Length > 0)
					messages[name] = s.Substring(index + 1).TrimEnd('\r');
			}
		}

		/// <summary>
		/// Number of messages.
		/// </summary>
		public int Count
		{
			get { return messages.Count; }
		}

		public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
		{
			return messages.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Releases the messages.
		/// </summary>
		public void Dispose()
		{
			messages.Clear();
		}
	}
}
