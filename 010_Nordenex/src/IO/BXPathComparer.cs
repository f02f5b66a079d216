using System;
using System.Collections.Generic;

namespace Nordenex.IO
{
	/// <summary>
	/// Compares site paths ("~/a/b") segment by segment, ignoring case, the kind of slash and a
	/// trailing slash; a folder sorts before everything below it.
	/// </summary>
	public sealed class BXPathComparer : IComparer<string>, IEqualityComparer<string>
	{
		private static readonly BXPathComparer instance = new BXPathComparer();
		private static readonly char[] separators = new char[] { '/', '\\' };

		public static BXPathComparer Instance
		{
			get { return instance; }
		}

		private BXPathComparer()
		{
		}

		private static string[] Split(string path)
		{
			return (path ?? string.Empty).Split(separators, StringSplitOptions.RemoveEmptyEntries);
		}

		public int Compare(string x, string y)
		{
			if (ReferenceEquals(x, y))
				return 0;
			if (x == null)
				return -1;
			if (y == null)
				return 1;

			string[] a = Split(x);
			string[] b = Split(y);
			int count = Math.Min(a.Length, b.Length);
			for (int i = 0; i < count; i++)
			{
				int result = string.Compare(a[i], b[i], StringComparison.OrdinalIgnoreCase);
				if (result != 0)
					return result;
			}
			return a.Length.CompareTo(b.Length);
		}

		public bool Equals(string x, string y)
		{
			return Compare(x, y) == 0;
		}

		public int GetHashCode(string obj)
		{
			if (obj == null)
				return 0;
			return StringComparer.OrdinalIgnoreCase.GetHashCode(string.Join("/", Split(obj)));
		}

		/// <summary>
		/// Whether path is the folder dir or lies below it.
		/// </summary>
		public static bool IsSubDir(string dir, string path)
		{
			if (dir == null || path == null)
				return false;
			string[] d = Split(dir);
			string[] p = Split(path);
			if (p.Length < d.Length)
				return false;
			for (int i = 0; i < d.Length; i++)
				if (!string.Equals(d[i], p[i], StringComparison.OrdinalIgnoreCase))
					return false;
			return true;
		}
	}
}
