using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using Nordenex.Services;
using Nordenex.Services.Text;
using System.Web.Caching;
using System.Web;
using System.Web.Hosting;
using System.Web.UI.WebControls;


namespace Nordenex.IO
{
	/// <summary>
	/// This class provides utilities for working with the site files. 
	/// Note that this class is different from System.IO.Path, in supporting ASP.NET-specific virtual paths.
	/// </summary>
	public class BXPath
	{
		#region Contsants

		public const string RootDirectoryPath = "~";

		/// <summary>
		/// Written with backslashes; passing it through NormalizePath yields the ~/nordenex form.
		/// </summary>
		public const string SystemDirectoryPath = @"~\nordenex";

		public const string TemplatesDirectoryPath = SystemDirectoryPath + @"\templates";

		public const string ModulesDirectoryPath = SystemDirectoryPath + @"\modules";

		public const string AdminDirectoryPath = SystemDirectoryPath + @"\admin";

		public const string ComponentsDirectoryPath = SystemDirectoryPath + @"\components";

		#endregion

		#region Static data

		/// <summary>
		/// Drive letter regex.
		/// </summary>
		private static Regex driveLetterRegex;

		/// <summary>
		/// Directory seperator regex.
		/// </summary>
		private static Regex directorySeparatorRegex;

		/// <summary>
		/// Directory separator character.
		/// </summary>
		private static char directorySeparatorChar;

		private static string directorySeparatorString;

		/// <summary>
		/// Alternative directory separator character.
		/// </summary>
		private static char altDirectorySeparatorChar;

		private static string altDirectorySeparatorString;

		private static string applicationPhysicalPath;

		#endregion

		#region Static class cosntructor

		/// <summary>
		/// Conctructor for static class.
		/// </summary>
		static BXPath()
		{
			// Names may hold ASCII letters, digits, whitespace and ! ( ) [ ] { } - . _ ~. The path
			// pattern adds both slashes. Both patterns must match the whole string, so empty input
			// fails.
			srNameValidationRegexString = @"^[a-zA-Z0-9\s\!\(\)\[\]\{\}\-\._\~]+$";
			srPathValidationRegexString = @"^[a-zA-Z0-9\s\!\(\)\[\]\{\}\-\._\~\\/]+$";

			// The physical separator is the platform's (backslash on Windows, slash elsewhere); the
			// alternative one is the slash of virtual paths. They must be set before the regexes and
			// the application path below are built, because those use them.
			directorySeparatorChar = Path.DirectorySeparatorChar;
			directorySeparatorString = string.Format("{0}", directorySeparatorChar);

			altDirectorySeparatorChar = '/';
			altDirectorySeparatorString = string.Format("{0}", altDirectorySeparatorChar);

			// Matches runs of either separator so PreparePath can collapse each run to one
			// directorySeparatorChar. Backslash counts on every platform, since the code writes
			// paths with it (SystemDirectoryPath); escaped inside the character class, the pattern
			// is [/\\]+.
			directorySeparatorRegex = new Regex
				(
					string.Format
						(
							@"[{0}{1}]+",
							Path.AltDirectorySeparatorChar == '\\' ? @"\\" : string.Format("{0}", Path.AltDirectorySeparatorChar),
							@"\\"
						),
					RegexOptions.Compiled | RegexOptions.IgnoreCase
				);

			// Matches a drive prefix such as C:\ only when a separator follows the colon, so C:
			// alone or C:file is not classed as physical.
			driveLetterRegex = new Regex
				(
					string.Format(@"^[a-z]:{0}", '\\' == directorySeparatorChar ? @"\\" : directorySeparatorString),
					RegexOptions.Compiled | RegexOptions.IgnoreCase
				);

			// Stays null outside an ASP.NET host, so the conversions that compare against it need
			// a hosted process. It is stored without a trailing separator: for C:\site, the path
			// C:\site\a.aspx leaves \a.aspx after the prefix.
			if (HostingEnvironment.IsHosted)
			{
				applicationPhysicalPath = PreparePath(TrimEnd(HostingEnvironment.ApplicationPhysicalPath));
			}
		}

		#endregion

		#region constructors

		/// <summary>
		/// Default constructor
		/// </summary>
		/// <param name="path">Path to system entity</param>
		/// <remarks>
		/// Initialize object with path. This path could be published in any path type we support.
		/// </remarks>
		public BXPath(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			InitializePath(null, new string[] { path });
		}

		/// <summary>
		/// Default constructor with multiple arguments support.
		/// </summary>
		/// <param name="path">Path to system entity</param>
		/// <remarks>
		/// Initialize object with path. This path could be published in any path type we support.
		/// </remarks>
		public BXPath(params string[] path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			InitializePath(null, path);
		}

		/// <summary>
		/// The relative part is appended to the base's already normalized source. For example, base
		/// ~/a plus b.aspx joins as ~/a\b.aspx and normalizes to ~/a/b.aspx.
		/// </summary>
		public BXPath(BXPath basePath, string relativePath)
		{
			if (basePath == null)
			{
				throw new ArgumentNullException("basePath");
			}
			if (relativePath == null)
			{
				throw new ArgumentNullException("relativePath");
			}

			InitializePath(basePath, new string[] { relativePath });
		}

		/// <summary>
		/// Initializes current BXPath instance.
		/// </summary>
		/// <param name="basePath"></param>
		/// <param name="path"></param>
		private void InitializePath(BXPath basePath, params string[] path)
		{
			StringBuilder sb = new StringBuilder();

			if (basePath != null && !string.IsNullOrEmpty(basePath.SourcePath))
			{
				sb.Append(basePath.SourcePath);
			}

			// Null or empty entries are skipped without adding a separator. Doubled separators,
			// from entries that already start or end with one, are collapsed by NormalizePath.
			foreach (string entry in path)
			{
				if (!string.IsNullOrEmpty(entry))
				{
					if (sb.Length > 0)
					{
						sb.Append(directorySeparatorString);
					}
					sb.Append(entry);
				}
			}

			sourcePath = NormalizePath(sb.ToString());
		}

		#endregion

		#region Dynamic properties

		/// <summary>
		/// Gets path type of the path source used to construct current instance.
		/// </summary>
		public BXPathType PathType
		{
			get
			{
				// Zero means "not yet computed", but Physical is also the zero member. A Physical
				// result is therefore recomputed on every read, with the same answer each time.
				if (pathType == 0)
				{
					this.pathType = GetPathTypeInternal(sourcePath);
				}
				return pathType;
			}
		}

		/// <summary>
		/// Gets the normalized path built from all path entities given to construct 
		/// current instance, joined by directory separator in order they appear in given source.
		/// </summary>
		public string SourcePath
		{
			get
			{
				return sourcePath;
			}
		}

		/// <summary>
		/// Gets path in physical format.
		/// </summary>
		public string PhysicalPath
		{
			get
			{
				if (physicalPath == null)
				{
					// NormalizePath has already expanded a physical source with Path.GetFullPath,
					// so it is used as is.
					if (PathType == BXPathType.Physical)
					{
						physicalPath = sourcePath;
					}
					else
					{
						physicalPath = MapPath(sourcePath);
					}
				}
				return physicalPath;
			}
		}

		/// <summary>
		/// Gets path ins ASP.NET format, like this "~/foder1/folder2/file.aspx"
		/// </summary>
		public string VirtualRelativePath
		{
			get
			{
				if (virtualRelativePath == null)
				{
					// Non-physical sources are taken as NormalizePath produced them. A physical
					// source is converted only when it lies under the application folder.
					if (PathType != BXPathType.Physical)
					{
						virtualRelativePath = sourcePath;
					}
					else if (StartsWithPath(sourcePath, applicationPhysicalPath))
					{
						virtualRelativePath = string.Format("~{0}", sourcePath.Substring(applicationPhysicalPath.Length));
					}
					else
					{
						throw new NotSupportedException(BXLoc.GetModuleMessage("main", "Path.Exception.SpecifiedPhysicalPathDoesNotBelongToApplication"));
					}

					virtualRelativePath = virtualRelativePath.Replace(directorySeparatorChar, altDirectorySeparatorChar);
				}
				return virtualRelativePath;
			}
		}

		/// <summary>
		/// Gets path ins ASP.NET format, like this "/WebSite1/foder2/folder3/another.aspx".
		/// </summary>
		public string VirtualAbsolutePath
		{
			get
			{
				if (virtualAbsolutePath == null)
				{
					// Turns ~/a/b.aspx into a domain-relative path such as /WebSite1/a/b.aspx.
					virtualAbsolutePath = VirtualPathUtility.ToAbsolute(VirtualRelativePath).Replace(directorySeparatorChar, altDirectorySeparatorChar);
				}

				return virtualAbsolutePath;
			}
		}

		/// <summary>
		/// Gets the file extension from current path.
		/// </summary>
		public string FileExtension
		{
			get
			{
				if (fileExtension == null)
				{
					// Unlike the static GetExtension, this keeps the leading dot, e.g. .aspx.
					fileExtension = Path.GetExtension(sourcePath);
				}
				return fileExtension;
			}
		}

		/// <summary>
		/// Determines if current path is ASP.NET page.
		/// </summary>
		public bool IsAspPage
		{
			get
			{
				return sourcePath.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase);
			}
		}

		#endregion

		#region Private Fields

		/// <summary>
		/// Source path.
		/// </summary>
		private string sourcePath;

		/// <summary>
		/// Physical path.
		/// </summary>
		private string physicalPath;

		/// <summary>
		/// Virtual path relative to the website directory.
		/// </summary>
		private string virtualRelativePath;

		/// <summary>
		/// Virtual path with absolute address.
		/// </summary>
		private string virtualAbsolutePath;

		/// <summary>
		/// Full file extension.
		/// </summary>
		private string fileExtension;

		/// <summary>
		/// Represents path type.
		/// </summary>
		private BXPathType pathType;

		#endregion

		#region Static Methods

		/// <summary>
		/// Gets path type.
		/// </summary>
		/// <param name="path">Path to analyze.</param>
		/// <returns>Path type, one of <see cref="Nordenex.IO.BXPathType"/>.</returns>
		private static BXPathType GetPathTypeInternal(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			// Expects input that has already passed through PreparePath, where every slash has
			// become a backslash. Normalized ~/... strings still come out VirtualRelative through
			// the final fallback. Undefined is never returned.
			string p = path.Trim();
			if (p.Length == 0)
			{
				return BXPathType.VirtualRelative;
			}

			if (p.StartsWith(string.Format("~{0}", directorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
			{
				return BXPathType.VirtualRelative;
			}

			if (p.Equals("~", StringComparison.InvariantCultureIgnoreCase))
			{
				return BXPathType.VirtualRelative;
			}

			// Where the physical separator is the slash, a disk path under the application folder
			// (/srv/site/a.aspx) is physical; any other slash-rooted path stays domain-relative.
			if (directorySeparatorChar == altDirectorySeparatorChar && applicationPhysicalPath != null && StartsWithPath(p, applicationPhysicalPath))
			{
				return BXPathType.Physical;
			}

			// Any leading backslash, including a UNC prefix like \\server, is classed as
			// domain-relative.
			if (p.StartsWith(string.Format("{0}", directorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
			{
				return BXPathType.VirtualAbsolute;
			}

			if (driveLetterRegex.IsMatch(p))
			{
				return BXPathType.Physical;
			}

			// what is this? The path from which we could not identify it type.
			// assume it is VirtualRelative.
			return BXPathType.VirtualRelative;
		}

		/// <summary>
		/// Gets the path type form specified path.
		/// </summary>
		/// <param name="path">Path to check its type.</param>
		/// <returns>One of <see cref="BXPathType"/> enumeration.</returns>
		public static BXPathType GetPathType(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			return GetPathTypeInternal
				(
					PreparePath(path)
				);
		}

		/// <summary>
		/// Trims directory separator from end of specified string path. It does not normalize the input.
		/// </summary>
		/// <param name="path">String to trim.</param>
		/// <returns>Trimmed string.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="path"/> is <c>null</c>. </exception>
		public static string TrimEnd(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			// length counts the kept characters while i walks back from the last one. Whitespace
			// and both separators are dropped, so "a/b /\" becomes "a/b" and an all-separator
			// string becomes empty.
			int length = path.Length;
			int i = length - 1;

			for (; length > 0; length--)
			{
				// if this char is not a space or directory separator then 
				if (!char.IsWhiteSpace(path, i) && path[i] != directorySeparatorChar && path[i] != altDirectorySeparatorChar && path[i] != '\\')
				{
					// we found what we need
					break;
				}

				i--;
			}

			// if no suffix was detected by above code
			if (length == path.Length)
			{
				// return the original string
				return path;
			}

			// return triimmed string
			return path.Substring(0, length);
		}

		/// <summary>
		/// Trims directory separator from start of specified string path. It does not normalize the input.
		/// </summary>
		/// <param name="path">String to trim.</param>
		/// <returns>Trimmed string.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="path"/> is <c>null</c>. </exception>
		public static string TrimStart(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			// start moves past leading whitespace and separators while length shrinks, so
			// Substring(start, length) keeps the rest; " /a/b" gives "a/b".
			int start = 0;
			int length = path.Length;

			for (; length > 0; length--)
			{
				// if this char is not a space or directory separator then 
				if (!char.IsWhiteSpace(path, start) && path[start] != directorySeparatorChar && path[start] != altDirectorySeparatorChar && path[start] != '\\')
				{
					// we found what we need
					break;
				}

				start++;
			}

			// if no prefix was detected by above code
			if (length == path.Length)
			{
				// return the original string
				return path;
			}

			// return triimmed string
			return path.Substring(start, length);
		}

		/// <summary>
		/// Trims directory separator from start and end of specified string path. It does not normalize the input.
		/// </summary>
		/// <param name="path">String to trim.</param>
		/// <returns>Trimmed string.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="path"/> is <c>null</c>. </exception>
		public static string Trim(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			int start = 0;
			int length = path.Length;

			for (; length > 0; length--)
			{
				// if this char is not a space or directory separator then 
				if (!char.IsWhiteSpace(path, start) && path[start] != directorySeparatorChar && path[start] != altDirectorySeparatorChar && path[start] != '\\')
				{
					// we found what we need
					break;
				}

				start++;
			}

			// The second pass begins at the last kept character and only shrinks length, so both
			// ends are trimmed; " /a/b/ " gives "a/b".
			int i = start + length - 1;

			for (; length > 0; length--)
			{
				// if this char is not a space or directory separator then 
				if (!char.IsWhiteSpace(path, i) && path[i] != directorySeparatorChar && path[i] != altDirectorySeparatorChar && path[i] != '\\')
				{
					// we found what we need
					break;
				}

				i--;
			}

			// if nothing was trimmed by above code
			if (length == path.Length)
			{
				// return the original string
				return path;
			}

			// return triimmed string
			return path.Substring(start, length);
		}

		/// <summary>
		/// Prepermorms primary processing of path:
		///  - cuts off everything starting from the first path separator character;
		///  - joins several directory separator charachters by single one;
		///  - removes path separator characters located at the end of the path;
		///  - verifies that the path contains no invalid characters.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		private static string PreparePath(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			// The steps run in this order: trim, cut at the first Path.PathSeparator (';' on
			// Windows), collapse slash runs to single backslashes, then drop trailing separators.
			// Matching starts at index 2 for input that begins with \\, so a UNC prefix survives.
			// " ~//a/b/ " becomes ~\a\b.
			string s = path.Trim();

			// cut off everything starting from the first path separator
			if (s.IndexOf(Path.PathSeparator) != -1)
			{
				s = s.Substring(0, s.IndexOf(Path.PathSeparator));
			}

			// remove directory seperators duplications
			s = directorySeparatorRegex.Replace(s,
				directorySeparatorString, -1, s.StartsWith(@"\\") ? 2 : 0);

			// remove directory seperator from end of the path
			while (s.EndsWith(directorySeparatorString))
			{
				// Whitespace exposed by removing a separator is trimmed as well, so "a\ \" ends as
				// "a".
				s = s.Substring(0, s.Length - directorySeparatorString.Length).Trim();
			}

			// verify for invalid path's chars
			if (s.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
			{
				throw new BXInvalidPathException("Path contains invalid characters");
			}

			// verify for invalid path's chars
			string tmp = driveLetterRegex.Replace(s, "");
			// The drive prefix is stripped first so that its colon is allowed. Any other ':', '*'
			// or '?' is rejected.
			if (tmp.IndexOfAny(new char[] { ':', '*', '?' }) >= 0)
			{
				throw new BXInvalidPathException("Path contains invalid characters");
			}

			return s;
		}

		/// <summary>
		/// Normalizes given path.
		/// </summary>
		/// <param name="path">Path to normalize.</param>
		/// <returns>Normalized path.</returns>
		public static string NormalizePath(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			string s = PreparePath(path);

			// get path type from string
			BXPathType pathType = GetPathTypeInternal(s);
			string t;
			string c;

			// Each branch yields either a full disk path or a tilde form with forward slashes. The
			// one case that differs is a domain-relative path outside the application, which stays
			// in its prepared backslash form.
			switch (pathType)
			{
				// if path is local file system path then
				case BXPathType.Physical:
					// just get full path
					s = Path.GetFullPath(s);

					break;

				case BXPathType.VirtualAbsolute:
					// A domain-relative path is mapped to disk and expressed relative to the
					// application folder, so /WebSite1/a/b.aspx becomes ~/a/b.aspx and the
					// application root becomes ~.
					t = MapPath(s);
					if (t.StartsWith(applicationPhysicalPath))
					{
						s = TrimStart(t.Substring(applicationPhysicalPath.Length));
						s = string.Format("~{0}{1}", s.Length > 0 ? directorySeparatorString : "", s);
						s = s.Replace(directorySeparatorChar, altDirectorySeparatorChar);
					}

					break;

				// if path is virtual but relative then
				case BXPathType.VirtualRelative:
					// if path contains only tilda or empty or nothing
					if (string.IsNullOrEmpty(s) || s.Equals("~", StringComparison.InvariantCultureIgnoreCase))
					{
						s = "~";
					}
					// if path does not start with tilda and directory seperator char then
					else if (!s.StartsWith(string.Format("~{0}", directorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
					{
						// A bare relative path such as a/b is taken as site-relative and becomes
						// ~\a\b.
						s = string.Format("~{0}{1}", directorySeparatorChar, s);
					}

					// Any trailing separator from mapping is trimmed, so the application root
					// comes out as ~ alone.
					c = TrimEnd(MapPath(s));

					// A result that maps outside the application folder cannot be written with a
					// tilde, so it is rejected.
					if (!c.StartsWith(applicationPhysicalPath, StringComparison.InvariantCultureIgnoreCase))
					{
						throw new NotSupportedException();
					}

					s = string.Format("~{0}", c.Substring(applicationPhysicalPath.Length));
					s = s.Replace(directorySeparatorChar, altDirectorySeparatorChar);

					break;

				default:
					throw new NotSupportedException();
			}

			// return a result
			return s;
		}

		public static string NormalizePathPart(string pathPart)
		{
			if (pathPart == null)
			{
				throw new ArgumentNullException("pathPart");
			}

			// This only prepares the fragment. No tilde is added and nothing is mapped, so no
			// hosting environment is needed.
			string s = PreparePath(pathPart);

			return s;
		}

		public static string MapPath(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			string physical = HostingEnvironment.MapPath(path);
			// Without a request (a worker thread) Mono maps nothing: the path from the
			// application's root is put under the application's folder.
			if (physical == null && path.StartsWith("~"))
				physical = Path.Combine(HostingEnvironment.ApplicationPhysicalPath, path.Substring(1).TrimStart('/', '\\'));
			return MatchCase(physical);
		}

		/// <summary>
		/// The code writes paths with the casing of a case-insensitive file system (the module Main
		/// lies in the folder main). Where the file system tells case apart, a path that doesn't exist
		/// as written takes the casing of the entries that do.
		/// </summary>
		internal static string MatchCase(string physical)
		{
			if (physical == null || directorySeparatorChar == '\\' || File.Exists(physical) || Directory.Exists(physical))
				return physical;
			string[] parts = physical.Split(directorySeparatorChar);
			string current = parts[0] + directorySeparatorString;
			for (int i = 1; i < parts.Length; i++)
			{
				if (parts[i].Length == 0)
					continue;
				string next = Path.Combine(current, parts[i]);
				if (!File.Exists(next) && !Directory.Exists(next) && Directory.Exists(current))
				{
					string name = parts[i];
					next = Array.Find(Directory.GetFileSystemEntries(current), e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase)) ?? next;
				}
				current = next;
			}
			return physical.EndsWith(directorySeparatorString) && !current.EndsWith(directorySeparatorString) ? current + directorySeparatorString : current;
		}

		#endregion

		#region System.Object Members

		/// <summary>
		/// Determine if paths represent the same file.
		/// </summary>
		/// <param name="obj">Object to compare.</param>
		/// <returns>
		///		<c>True</c> if paths are same (not sensetive case of characters).
		///		Otherwise return <c>false</c>
		/// </returns>
		/// <exception cref="BXInvalidPathException">Any of specified paths is in wrong format.</exception>
		public override bool Equals(object obj)
		{
			// convert to BXPath
			BXPath otherPath = obj as BXPath;

			// if not supported path is given then
			if (otherPath == null && this != null)
			{
				// these paths are not equals at all
				return false;
			}

			// Both source paths are mapped to disk before comparing, so a site-relative path and a
			// disk path to the same file count as equal.
			return BXPath.Equals(sourcePath, otherPath.sourcePath);
		}

		public override int GetHashCode()
		{
			string p = ToPhysicalPath(sourcePath);
			return p == null ? 0 : StringComparer.InvariantCultureIgnoreCase.GetHashCode(p);
		}

		public static bool operator ==(BXPath a, BXPath b)
		{
			// if the two references are the same, or are both null
			if (object.ReferenceEquals(a, b))
			{
				// they are equal
				return true;
			}

			// if either is null, but not both
			if ((object)a == null || (object)b == null)
			{
				// they are unequal
				return false;
			}

			return a.Equals(b);
		}

		public static bool operator !=(BXPath a, BXPath b)
		{
			return !(a == b);
		}

		/// <summary>
		/// Determine if paths represent the same file.
		/// </summary>
		/// <param name="path1">Path to verify.</param>
		/// <param name="path2">Path to verify against.</param>
		/// <returns>
		///		<c>True</c> if paths are same (not sensetive case of characters).
		///		Otherwise return <c>false</c>
		/// </returns>
		/// <exception cref="BXInvalidPathException">Any of specified paths is in wrong format.</exception>
		public static bool Equals(string path1, string path2)
		{
			// Null and empty count as equal to each other and unequal to anything else. Other
			// inputs are compared on disk ignoring case, so ~/a.aspx and C:\site\A.aspx match when
			// the site is in C:\site.
			if (string.IsNullOrEmpty(path1) && string.IsNullOrEmpty(path2))
			{
				return true;
			}

			if (string.IsNullOrEmpty(path1) || string.IsNullOrEmpty(path2))
			{
				return false;
			}

			// convert the both paths to physical paths
			string p1 = ToPhysicalPath(path1);
			string p2 = ToPhysicalPath(path2);

			// compare converted paths
			return string.Equals(p1, p2, StringComparison.InvariantCultureIgnoreCase);
		}

		#endregion

		#region Public Static Methods

		public static char DirectorySeparatorChar
		{
			get
			{
				return directorySeparatorChar;
			}
		}

		public static char AltDirectorySeparatorChar
		{
			get
			{
				return altDirectorySeparatorChar;
			}
		}

		// gets the virtual root path for the application
		public static string VirtualRootPath
		{
			// For an application at the domain root, ApplicationPath "/" trims to an empty string;
			// "/WebSite1" is returned unchanged.
			get { return TrimEnd(HttpContext.Current.Request.ApplicationPath); }
		}

		// gets the application path
		public static string AppPath
		{
			// AppDomainAppPath is a disk path, so this returns its full physical form without a
			// trailing separator.
			get { return BXPath.NormalizePath(HttpRuntime.AppDomainAppPath); }
		}


		/// <summary>
		/// Determines if path is ASP.NET page.
		/// </summary>
		/// <param name="path"></param>
		/// <returns>
		/// <see langword="True"/> if path is ASP.NET page, otherwise <see langword="false"/> is retrurned.
		/// </returns>
		public static bool IsPage(string path)
		{
			if (string.IsNullOrEmpty(path))
			{
				return false;
			}

			path = path.Trim();
			return path.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsDirectory(string path)
		{
			// Null input throws from NormalizePath. A site-relative path mapping outside the
			// application throws NotSupportedException before the disk check.
			path = ToPhysicalPath(path);

			return Directory.Exists(path);
		}

		/// <summary>
		/// Combines several paths.
		/// If any of combined path is null, empty or all characters are white spaces then 
		/// it is not included in the result.
		/// </summary>
		/// <param name="path">Paths to combine.</param>
		/// <returns>Combinded path.</returns>
		/// <exception cref="BXInvalidPathException">If result path is wrong format.</exception>
		public static string Combine(params string[] path)
		{
			StringBuilder sb = new StringBuilder();

			// for each string in given paths array
			foreach (string s in path)
			{
				if (s != null)
				{
					int start = 0;
					int length = s.Length;

					BXStringUtility.TrimIndex(s, ref start, ref length);

					// if non white space character cannot be found then
					if (length == 0)
					{
						// skip this string
						continue;
					}

					// A separator is added only when neither side supplies one. The result is
					// normalized afterwards, so ~/a, b and /c.aspx give ~/a/b/c.aspx.
					if (sb.Length > 0 &&
						sb[sb.Length - 1] != '/' && sb[sb.Length - 1] != '\\' &&
						s[start] != '/' && s[start] != '\\'
						)
					{
						sb.Append(BXPath.directorySeparatorString);
					}

					sb.Append(s, start, length);
				}
			}

			// return normalized string
			return NormalizePath(sb.ToString());
		}

		/// <summary>
		/// Combines two paths.
		/// If any of combined path is null, empty or all characters are white spaces then 
		/// it is not included in the result.
		/// </summary>
		/// <param name="path1">First path.</param>
		/// <param name="path2">Second path.</param>
		/// <returns>Combinded path.</returns>
		/// <exception cref="BXInvalidPathException">If result path is wrong format.</exception>
		public static string Combine(string path1, string path2)
		{
			// start index inclusive
			int start1 = 0;

			// length of the substring
			int length1 = 0;

			if (path1 != null)
			{
				length1 = path1.Length;

				// trim out white spaces
				BXStringUtility.TrimIndex(path1, ref start1, ref length1);
			}

			// if first path consist from only white spaces or empty
			if (length1 == 0)
			{
				// With one side blank the other side is normalized. When both are present, the
				// parts are joined without normalization.
				return NormalizePath(path2 == null ? "" : path2);
			}

			// start index inclusive
			int start2 = 0;

			// length of the substring
			int length2 = 0;

			if (path2 != null)
			{
				length2 = path2.Length;

				// trim out white spaces
				BXStringUtility.TrimIndex(path2, ref start2, ref length2);
			}

			// if second path consist from only white spaces or empty
			if (length2 == 0)
			{
				return NormalizePath(path1);
			}

			// if first path ends or second path starts with directory separator charachter
			if (path1[start1 + length1 - 1] == BXPath.directorySeparatorChar || path1[start1 + length1 - 1] == BXPath.altDirectorySeparatorChar
				|| path2[start2] == BXPath.directorySeparatorChar || path2[start2] == BXPath.altDirectorySeparatorChar)
			{
				// just concanate those paths
			}
			else
			{
				string s = length1 == path1.Length ? path1 : path1.Substring(start1, length1);

				// Joins with '/' when the first part is ~ or starts with ~/, and with '\'
				// otherwise. So ~/a with b gives ~/a/b, while C:\x with y gives C:\x\y.
				return s + (s == "~" || s.StartsWith("~/") ? BXPath.altDirectorySeparatorString : BXPath.directorySeparatorString)
					+ (length2 == path2.Length ? path2 : path2.Substring(start2, length2));
			}

			// return concatenated string
			return (length1 == path1.Length ? path1 : path1.Substring(start1, length1))
				+ (length2 == path2.Length ? path2 : path2.Substring(start2, length2));
		}

		/// <summary>
		/// Retrives file type extension from the given file path without leading dot.
		/// In other words it returns the last entry of path that follows '.' character.
		/// </summary>
		/// <param name="path">Path to analyze.</param>
		/// <returns>
		///		File type extension without leading '.' character.
		/// </returns>
		public static string GetExtension(string path)
		{
			// retrieve extension
			string ext = Path.GetExtension(path);

			// if extension was retrieved then
			if (!string.IsNullOrEmpty(ext))
			{
				// remove all leading '.' characters
				ext = ext.TrimStart('.');
			}

			// Null input gives null and a path without an extension gives empty; a.tar.gz yields
			// gz.
			return ext;
		}

		/// <summary>
		/// Converts path to physical path.
		/// </summary>
		/// <param name="path">Path to convert.</param>
		/// <returns>Converted path.</returns>
		public static string ToPhysicalPath(string path)
		{
			// prepare path 
			string p = NormalizePath(path);

			string res = null;

			// get path type
			BXPathType pathType = GetPathTypeInternal(p);

			// if path is in phisical path
			if (pathType == BXPathType.Physical)
			{
				res = p;
			}
			else
			{
				// convert to physical path
				res = MapPath(p);
			}

			// return the result
			return res;
		}

		/// <summary>
		/// Converts path to ASP.NET path.
		/// </summary>
		/// <param name="path">Path to convert.</param>
		/// <returns>Converted path.</returns>
		public static string ToVirtualRelativePath(string path)
		{
			// prepare path 
			string p = NormalizePath(path);

			string res = null;

			// get path type
			BXPathType pathType = GetPathTypeInternal(p);

			// if path is in ASP.NET format then
			if (pathType == BXPathType.VirtualRelative)
			{
				// it is already in ASP.NET
				res = p;
			}
			else if (pathType == BXPathType.VirtualAbsolute)
			{
				// Reached only when NormalizePath left the path domain-relative, that is, it did
				// not map inside the application folder. An ApplicationPath of "/" prepares to an
				// empty string, so t is a single backslash.
				string t = string.Format("{0}{1}", TrimEnd(NormalizePathPart(HttpContext.Current.Request.ApplicationPath)), directorySeparatorChar);

				if (p.StartsWith(t, StringComparison.InvariantCultureIgnoreCase))
				{
					p = string.Format("~{0}{1}", altDirectorySeparatorChar, p.Substring(t.Length));
				}
				else
				{
					throw new NotSupportedException(BXLoc.GetModuleMessage("main", "Path.Exception.SpecifiedVirtualPathDoesNotBelongToApplication"));
				}

				res = p;
			}
			else if (pathType == BXPathType.Physical)
			{
				// A physical result under C:\site, such as C:\site\a.aspx, becomes ~/a.aspx after
				// the separator swap below.
				if (StartsWithPath(p, applicationPhysicalPath))
				{
					res = string.Format("~{0}", p.Substring(applicationPhysicalPath.Length));
				}
				else
				{
					throw new NotSupportedException(BXLoc.GetModuleMessage("main", "Path.Exception.SpecifiedPhysicalPathDoesNotBelongToApplication"));
				}
			}
			else
			{
				throw new NotSupportedException();
			}


			// replace directory separator to alt directory separator
			res = res.Replace(directorySeparatorChar, altDirectorySeparatorChar);

			// return the result
			return res;
		}

		public static string ToVirtualAbsolutePath(string path)
		{
			string res = VirtualPathUtility.ToAbsolute(BXPath.ToVirtualRelativePath(path)).Replace(directorySeparatorChar, altDirectorySeparatorChar);

			// return the result
			return res;
		}

		public static string ToRelativePath(string path)
		{
			// convert path to ASP.NET
			string res = ToVirtualRelativePath(path);

			if (res.StartsWith(string.Format("~{0}", altDirectorySeparatorChar), StringComparison.InvariantCultureIgnoreCase))
			{
				// Drops the two-character ~/ prefix, so ~/a/b gives a/b and ~ alone gives an empty
				// string.
				res = res.Substring(2);
			}
			else if (res.Equals("~", StringComparison.InvariantCultureIgnoreCase))
			{
				res = "";
			}

			// return the result
			return res;
		}

		// creates a URI from a path
		public static string ToUri(string path, bool appendHost)
		{
			// convert path to ASP.NET
			string res = ToVirtualAbsolutePath(path);

			if (appendHost)
			{
				// Needs a current request. The result is the request's scheme, then its host (with
				// the port when that is non-default), then the domain-relative path.
				res = string.Format("{0}://{1}{2}", HttpContext.Current.Request.Url.Scheme, HttpContext.Current.Request.Url.Authority, res);
			}

			return res;
		}

		public static bool BreakExistingPath(string path, ref string dir, ref string entity)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			// Existence is checked on disk, file first. When neither a file nor a folder exists,
			// false is returned and dir and entity are left untouched.
			string s = NormalizePath(path);

			string p = ToPhysicalPath(s);

			bool isFile;

			// if path represents a file path 
			if (File.Exists(p))
			{
				isFile = true;
			}
			// if path represents a directory
			else if (Directory.Exists(p))
			{
				isFile = false;
			}
			// if the path does not represent any file or directory
			else
			{
				// nothing to do with it
				return false;
			}

			if (isFile)
			{
				// Splits the normalized form at its last separator, so ~/a/b.aspx gives dir ~/a
				// and entity b.aspx. A folder is returned whole with an empty entity.
				int i = s.LastIndexOfAny(new char[] { directorySeparatorChar, altDirectorySeparatorChar });
				if (i < 0)
				{
					dir = string.Empty;
					entity = path;
				}
				else
				{
					dir = s.Substring(0, i).Trim();
					entity = s.Substring(i + 1).Trim();
				}
			}
			else
			{
				dir = s;
				entity = string.Empty;
			}

			return true;
		}

		/// <summary>
		/// Breaks specified path to folder and entity relative folder combo.
		/// </summary>
		/// <param name="path">Path to break.</param>
		/// <param name="dir">Directory part of the path.</param>
		/// <param name="entity">Entity relative to parent folder.</param>
		/// <returns>
		///		<c>False</c> if path specifies root folder, 
		///		otherwise <c>true</c>
		/// </returns>
		public static bool BreakPath(string path, ref string dir, ref string entity)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			// There is no disk check here. The root ~ yields false and leaves dir and entity
			// unchanged, while ~/a gives dir ~ and entity a.
			string s = ToVirtualRelativePath(path);

			if (string.IsNullOrEmpty(s) || s == "~")
			{
				return false;
			}

			int i = s.LastIndexOfAny(new char[] { directorySeparatorChar, altDirectorySeparatorChar });
			if (i < 0)
			{
				dir = string.Empty;
				entity = s;
			}
			else
			{
				dir = s.Substring(0, i).Trim();
				entity = s.Substring(i + 1).Trim();
			}

			return true;
		}

		/// <summary>
		/// Get a parent folder of specified path.
		/// </summary>
		/// <param name="path">Path used to retrieve parent directory.</param>
		/// <returns>Paren folder of specified path.</returns>
		/// <exception cref="ArgumentNullException">
		///		If <paramref name="path"/> is <c>null</c>
		/// </exception>
		/// <exception cref="InvalidOperationException">
		///		If <paramref name="path"/> points to root folder.
		/// </exception>
		public static string GetDirectory(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}

			string s = null;

			// The parameter itself receives the directory part, so ~/a/b.aspx returns ~/a.
			if (!BXPath.BreakPath(path, ref path, ref s))
			{
				throw new InvalidOperationException(BXLoc.GetModuleMessage("main", "Path.Exception.CouldNotGetParentFolder"));
			}

			return path;
		}

		#endregion

		#region Public Static Properties

		public static string NameValidationRegexString
		{
			get
			{
				return srNameValidationRegexString;
			}
		}

		private static readonly string srNameValidationRegexString;

		public static string PathValidationRegexString
		{
			get
			{
				return srPathValidationRegexString;
			}
		}

		private static readonly string srPathValidationRegexString;

		#endregion

		#region Public Static Methods

		public static string CutDefaultPage(string virtualPath)
		{
			if (string.IsNullOrEmpty(virtualPath))
			{
				throw new ArgumentNullException("virtualPath");
			}

			if (!virtualPath.EndsWith("/Default.aspx", StringComparison.OrdinalIgnoreCase))
			{
				return virtualPath;
			}

			// Only Default.aspx preceded by '/' is cut, and the slash is kept, so /a/Default.aspx
			// gives /a/. Empty input throws the same way as null.
			return virtualPath.Remove(virtualPath.Length - "Default.aspx".Length);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="path1"></param>
		/// <param name="path2"></param>
		/// <returns></returns>
		public static bool EqualsWithSlashAndDefault(string path1, string path2)
		{
			string tmpStr1;
			string tmpStr2;

			// Both arguments must be non-null. tmpStr1 holds the longer string, and the prefix
			// test ignores case.
			int diff = path1.Length - path2.Length;
			if (diff > 0)
			{
				tmpStr1 = path1;
				tmpStr2 = path2;
			}
			else
			{
				tmpStr1 = path2;
				tmpStr2 = path1;
				diff = -diff;
			}

			if (!tmpStr1.StartsWith(tmpStr2, StringComparison.InvariantCultureIgnoreCase))
			{
				return false;
			}

			if (diff == 0)
			{
				return true;
			}

			// With Default.aspx 12 characters long, three differences are accepted. One is a
			// single trailing slash (/a vs /a/). Another is Default.aspx after a slash-ended or
			// empty shorter path (/a/ vs /a/Default.aspx, diff 12). The third is /Default.aspx
			// appended (/a vs /a/Default.aspx, diff 13).
			if (diff == 1)
			{
				return tmpStr1[tmpStr1.Length - 1] == '/' || tmpStr1[tmpStr1.Length - 1] == '\\';
			}

			if (diff == "Default.aspx".Length)
			{
				if (tmpStr2.Length == 0 || tmpStr2[tmpStr2.Length - 1] == '/' || tmpStr2[tmpStr2.Length - 1] == '\\')
				{
					return string.Compare(tmpStr1, tmpStr2.Length, "Default.aspx", 0, "Default.aspx".Length, StringComparison.OrdinalIgnoreCase) == 0;
				}
			}

			if (diff == "/Default.aspx".Length)
			{
				if (tmpStr1[tmpStr2.Length] == '/' || tmpStr1[tmpStr2.Length] == '\\')
				{
					return string.Compare(tmpStr1, tmpStr2.Length + 1, "Default.aspx", 0, "Default.aspx".Length, StringComparison.OrdinalIgnoreCase) == 0;
				}
			}

			return false;
		}

		/// <summary>
		/// Determines whether the path starts with the given path, comparing whole path segments.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="startsWith"></param>
		/// <returns></returns>
		public static bool StartsWithPath(string path, string startsWith)
		{
			// Trailing separators on the prefix are ignored, and an empty or all-separator prefix
			// matches any path. The match must end on a segment boundary, so /a/b matches /a/b/c
			// but not /a/bc.
			int length = startsWith.Length;

			while (length != 0)
			{
				if (startsWith[length - 1] != '/' && startsWith[length - 1] != '\\')
				{
					break;
				}

				length--;
			}

			if (length == 0)
			{
				return true;
			}

			if (path.Length < length)
			{
				return false;
			}

			return
				string.Compare(path, 0, startsWith, 0, length, StringComparison.InvariantCultureIgnoreCase) == 0
					&& // and
					(path.Length == length
						|| path[length] == '/' || path[length] == '\\'
					);
		}

		#endregion
	}
}
