using System;
using System.Globalization;
using System.Text;

namespace SiteUpdater
{
	/// <summary>
	/// Версия модуля, языка или системы обновлений в виде чисел через точку ("1.2.3").
	/// Versions compare part by part as numbers, and a missing part counts as 0, so "1.2" and
	/// "1.2.0" are the same version and "1.10.0" is newer than "1.9.5".
	/// </summary>
	public class BXUpdaterVersion : IComparable<BXUpdaterVersion>
	{
		private int[] parts;

		/// <summary>
		/// Empty version, lower than any parsed version except an all-zero one.
		/// </summary>
		public BXUpdaterVersion()
		{
			this.parts = new int[0];
		}

		/// <summary>
		/// Parses a version such as "1.2.3". Surrounding blanks are ignored; an empty string or a
		/// part that is not a non-negative number throws FormatException.
		/// </summary>
		public BXUpdaterVersion(string version)
		{
			if (version == null)
				throw new ArgumentNullException("version");

			string[] items = version.Trim().Split('.');
			this.parts = new int[items.Length];
			for (int i = 0; i < items.Length; i++)
			{
				if (!int.TryParse(items[i], NumberStyles.None, CultureInfo.InvariantCulture, out this.parts[i]))
					throw new FormatException(string.Format("Invalid version '{0}'", version));
			}
		}

		public int CompareTo(BXUpdaterVersion other)
		{
			if (other == null)
				return 1;

			int length = Math.Max(this.parts.Length, other.parts.Length);
			for (int i = 0; i < length; i++)
			{
				int a = i < this.parts.Length ? this.parts[i] : 0;
				int b = i < other.parts.Length ? other.parts[i] : 0;
				if (a != b)
					return a < b ? -1 : 1;
			}
			return 0;
		}

		/// <summary>
		/// Null sorts below every version.
		/// </summary>
		private static int Compare(BXUpdaterVersion a, BXUpdaterVersion b)
		{
			if (object.ReferenceEquals(a, b))
				return 0;
			if (object.ReferenceEquals(a, null))
				return -1;
			return a.CompareTo(b);
		}

		public static bool operator <(BXUpdaterVersion a, BXUpdaterVersion b)
		{
			return Compare(a, b) < 0;
		}

		public static bool operator >(BXUpdaterVersion a, BXUpdaterVersion b)
		{
			return Compare(a, b) > 0;
		}

		public static bool operator <=(BXUpdaterVersion a, BXUpdaterVersion b)
		{
			return Compare(a, b) <= 0;
		}

		public static bool operator >=(BXUpdaterVersion a, BXUpdaterVersion b)
		{
			return Compare(a, b) >= 0;
		}

		public override string ToString()
		{
			return ToString(this.parts.Length);
		}

		/// <summary>
		/// Writes exactly fieldCount parts: extra parts are cut off and missing ones are written as
		/// 0, so "1.2" gives "1.2.0" for three fields.
		/// </summary>
		public string ToString(int fieldCount)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < fieldCount; i++)
			{
				if (i > 0)
					sb.Append('.');
				sb.Append((i < this.parts.Length ? this.parts[i] : 0).ToString(CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}
	}
}
