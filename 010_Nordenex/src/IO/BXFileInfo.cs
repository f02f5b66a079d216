using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Web;

namespace Nordenex.IO
{
	/// <summary>
	/// Tells what a file is from the extension of its name or path.
	/// </summary>
	public static class BXFileInfo
	{
		/// <summary>
		/// Extensions (lower case, without the dot) of the images the site accepts.
		/// </summary>
		private static readonly ReadOnlyCollection<string> imageExtensions = new ReadOnlyCollection<string>(
			new string[] { "jpg", "jpeg", "jpe", "gif", "png", "bmp" });

		/// <summary>
		/// Types by extension (lower case, without the dot). Files that ASP.NET runs or keeps
		/// from the browser are Executable; any extension not listed is Unknown.
		/// </summary>
		private static readonly Dictionary<string, BXFileType> types = CreateTypes();

		private static Dictionary<string, BXFileType> CreateTypes()
		{
			Dictionary<string, BXFileType> result = new Dictionary<string, BXFileType>(StringComparer.OrdinalIgnoreCase);
			Add(result, BXFileType.Executable | BXFileType.Page | BXFileType.AspxPage, "aspx");
			Add(result, BXFileType.Executable | BXFileType.Template, "master", "ascx");
			Add(result, BXFileType.Executable | BXFileType.Config, "config", "browser", "sitemap");
			Add(result, BXFileType.Executable | BXFileType.ServerText, "cs", "vb", "asax", "ashx", "asmx", "svc", "axd", "skin", "resx", "resources", "licx");
			Add(result, BXFileType.Executable, "dll", "exe", "pdb", "compiled");
			Add(result, BXFileType.Page, "htm", "html");
			Add(result, BXFileType.Menu, "menu");
			Add(result, BXFileType.Text, "txt", "css", "js", "xml", "xsl", "xslt", "csv", "json");
			Add(result, BXFileType.Archive, "zip", "rar", "gz", "tar", "tgz", "7z", "bz2");
			Add(result, BXFileType.Image, "ico", "tif", "tiff", "svg");
			foreach (string extension in imageExtensions)
				result[extension] = BXFileType.Image;
			return result;
		}

		private static void Add(Dictionary<string, BXFileType> target, BXFileType type, params string[] extensions)
		{
			foreach (string extension in extensions)
				target[extension] = type;
		}

		/// <summary>
		/// The type of the file at the path; Unknown for a path without a known extension.
		/// </summary>
		public static BXFileType GetFileType(string path)
		{
			string extension = BXPath.GetExtension(path);
			BXFileType type;
			if (string.IsNullOrEmpty(extension) || !types.TryGetValue(extension, out type))
				return BXFileType.Unknown;
			return type;
		}

		/// <summary>
		/// Extensions of images, lower case and without the dot ("jpg", "png", ...).
		/// </summary>
		public static ICollection<string> GetImageExtensions()
		{
			return imageExtensions;
		}

		/// <summary>
		/// The MIME type of an image file name ("image/jpeg" for "a.jpg"); false for other names.
		/// </summary>
		public static bool TryGetImageMimeType(string fileName, out string mimeType)
		{
			string extension = BXPath.GetExtension(fileName);
			if (string.IsNullOrEmpty(extension) || !imageExtensions.Contains(extension.ToLowerInvariant()))
			{
				mimeType = null;
				return false;
			}
			mimeType = MimeMapping.GetMimeMapping(fileName);
			return true;
		}
	}
}
