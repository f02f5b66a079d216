using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Web;
using Nordenex.Configuration;
using Nordenex.DataLayer;

namespace Nordenex.IO
{
	/// <summary>
	/// A file kept in the upload folder (BXConfigurationUtility.Options.UploadFolderPath) together
	/// with its row in b_File. A new file holds its content until Save writes it to
	/// "{upload}/{Folder}/{FileName}" and inserts the row; Delete removes the row and then the file.
	/// </summary>
	/// <remarks>
	/// Folder is the folder given to the constructor, or the owner module id when none is given.
	/// A name that is already taken in that folder gets "_1", "_2", ... before its extension.
	/// </remarks>
	public class BXFile : BXEntity<BXFile, BXFileCollection, BXFile.Scheme>
	{
		[NonSerialized]
		private byte[] content;
		/// <summary>
		/// Virtual path of the stored file, kept by DoDelete until the row is gone.
		/// </summary>
		[NonSerialized]
		private string deletedFileVirtualPath;

		#region Fields

		public int Id
		{
			get { return GetValue<int>("Id"); }
		}

		/// <summary>
		/// Folder of the file, relative to the upload folder.
		/// </summary>
		private string Folder
		{
			get { return GetValue<string>("Folder"); }
		}

		/// <summary>
		/// Name of the stored file.
		/// </summary>
		public string FileName
		{
			get { return GetValue<string>("FileName"); }
		}

		/// <summary>
		/// Name of the file as it was given or uploaded.
		/// </summary>
		public string FileNameOriginal
		{
			get { return GetValue<string>("FileNameOriginal"); }
		}

		public string ContentType
		{
			get { return GetValue<string>("ContentType"); }
			set { SetValue("ContentType", value); }
		}

		/// <summary>
		/// Size in bytes.
		/// </summary>
		public int FileSize
		{
			get { return GetValue<int>("FileSize"); }
		}

		/// <summary>
		/// Width in pixels; 0 when the file is not an image.
		/// </summary>
		public int Width
		{
			get { return GetValue<int>("Width"); }
		}

		/// <summary>
		/// Height in pixels; 0 when the file is not an image.
		/// </summary>
		public int Height
		{
			get { return GetValue<int>("Height"); }
		}

		/// <summary>
		/// Application-relative path of the file ("~/upload/...").
		/// </summary>
		public string FileVirtualPath
		{
			get { return BuildVirtualPath(Folder, FileName); }
		}

		/// <summary>
		/// Absolute virtual path of the file, as used in URLs ("/upload/..."), encoded by the text
		/// encoder.
		/// </summary>
		public string FilePath
		{
			get { return TextEncoder.Encode(BXPath.ToVirtualAbsolutePath(FileVirtualPath)); }
		}

		#endregion

		#region Constructors

		public BXFile()
		{
		}

		/// <summary>
		/// A file from an upload, with the content type sent by the browser.
		/// </summary>
		public BXFile(HttpPostedFile postedFile, string folder, string ownerModuleId, string description)
		{
			if (postedFile == null)
				throw new ArgumentNullException("postedFile");
			Init(postedFile.InputStream, Path.GetFileName(postedFile.FileName), folder, ownerModuleId, description, postedFile.ContentType);
		}

		/// <summary>
		/// A file read from the stream (from its start when it can seek); the content type comes
		/// from the extension of fileName.
		/// </summary>
		public BXFile(Stream stream, string fileName, string folder, string ownerModuleId, string description)
			: this(stream, fileName, folder, ownerModuleId, description, null)
		{
		}

		public BXFile(Stream stream, string fileName, string folder, string ownerModuleId, string description, string contentType)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");
			if (string.IsNullOrEmpty(fileName))
				throw new ArgumentException("Is not defined!", "fileName");
			Init(stream, Path.GetFileName(fileName), folder, ownerModuleId, description, contentType);
		}

		private void Init(Stream stream, string fileName, string folder, string ownerModuleId, string description, string contentType)
		{
			content = ReadAll(stream);
			if (string.IsNullOrEmpty(contentType))
				contentType = MimeMapping.GetMimeMapping(fileName);

			int width = 0;
			int height = 0;
			TryGetImageSize(content, out width, out height);

			SetValue("OwnerModuleId", ownerModuleId);
			SetValue("Folder", !string.IsNullOrEmpty(folder) ? folder : (ownerModuleId ?? string.Empty));
			SetValue("FileName", fileName);
			SetValue("FileNameOriginal", fileName);
			SetValue("ContentType", contentType);
			SetValue("FileSize", content.Length);
			SetValue("Width", width);
			SetValue("Height", height);
			SetValue("Description", description);
		}

		#endregion

		#region Validation

		/// <summary>
		/// Checks the file as an image: extension and content type of an image, size up to
		/// maxSize bytes, readable image data, and width and height up to maxWidth and maxHeight.
		/// A limit of 0 or less is no limit.
		/// </summary>
		public BXFileValidationResult ValidateAsImage(int maxSize, int maxWidth, int maxHeight)
		{
			BXFileValidationResult result = ValidateName(FileNameOriginal, ContentType);
			if (maxSize > 0 && FileSize > maxSize)
				result |= BXFileValidationResult.InvalidSize;

			int width = Width;
			int height = Height;
			if (content != null && !TryGetImageSize(content, out width, out height))
				result |= BXFileValidationResult.InvalidImage;
			return result | ValidateSize(width, height, maxWidth, maxHeight);
		}

		/// <summary>
		/// Checks a file that is not a BXFile yet, as the instance ValidateAsImage does. The stream
		/// is read from its start and left at the position it had.
		/// </summary>
		public static BXFileValidationResult ValidateAsImage(string fileName, string contentType, Stream stream, int maxSize, int maxWidth, int maxHeight)
		{
			BXFileValidationResult result = ValidateName(fileName, contentType);
			if (stream == null)
				return result | BXFileValidationResult.InvalidImage;

			long position = stream.CanSeek ? stream.Position : 0;
			try
			{
				byte[] data = ReadAll(stream);
				if (maxSize > 0 && data.Length > maxSize)
					result |= BXFileValidationResult.InvalidSize;

				int width;
				int height;
				if (!TryGetImageSize(data, out width, out height))
					return result | BXFileValidationResult.InvalidImage;
				return result | ValidateSize(width, height, maxWidth, maxHeight);
			}
			finally
			{
				if (stream.CanSeek)
					stream.Position = position;
			}
		}

		private static BXFileValidationResult ValidateName(string fileName, string contentType)
		{
			BXFileValidationResult result = BXFileValidationResult.Valid;
			string extension = BXPath.GetExtension(fileName);
			if (string.IsNullOrEmpty(extension) || !BXFileInfo.GetImageExtensions().Contains(extension.ToLowerInvariant()))
				result |= BXFileValidationResult.InvalidExtension;
			if (contentType == null || !contentType.StartsWith("image", StringComparison.OrdinalIgnoreCase))
				result |= BXFileValidationResult.InvalidContentType;
			return result;
		}

		private static BXFileValidationResult ValidateSize(int width, int height, int maxWidth, int maxHeight)
		{
			BXFileValidationResult result = BXFileValidationResult.Valid;
			if (maxWidth > 0 && width > maxWidth)
				result |= BXFileValidationResult.InvalidWidth;
			if (maxHeight > 0 && height > maxHeight)
				result |= BXFileValidationResult.InvalidHeight;
			return result;
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Last write time (UTC ticks) of the file at the physical path, for use as a version in
		/// URLs.
		/// </summary>
		public static long GetFileTimestamp(string physicalPath)
		{
			return File.GetLastWriteTimeUtc(physicalPath).Ticks;
		}

		private static string BuildVirtualPath(string folder, string fileName)
		{
			return BXPath.Combine(BXConfigurationUtility.Options.UploadFolderPath, folder, fileName);
		}

		private static byte[] ReadAll(Stream stream)
		{
			if (stream.CanSeek)
				stream.Position = 0;
			using (MemoryStream buffer = new MemoryStream())
			{
				stream.CopyTo(buffer);
				return buffer.ToArray();
			}
		}

		private static bool TryGetImageSize(byte[] data, out int width, out int height)
		{
			width = 0;
			height = 0;
			if (data == null || data.Length == 0)
				return false;
			try
			{
				using (MemoryStream stream = new MemoryStream(data))
				using (Image image = Image.FromStream(stream, false, false))
				{
					width = image.Width;
					height = image.Height;
					return true;
				}
			}
			catch (ArgumentException)
			{
				return false;
			}
		}

		#endregion

		#region Storage

		/// <summary>
		/// Writes the content under a free name in the folder, then inserts the row; the file is
		/// removed again when the insert fails.
		/// </summary>
		protected override void DoCreate(BXSqlTransactionHelper sql)
		{
			if (content == null)
				throw new InvalidOperationException("The file has no content to save.");

			string folder = Folder;
			string fileName = FileName;
			string name = Path.GetFileNameWithoutExtension(fileName);
			string extension = Path.GetExtension(fileName);
			string physicalPath = BXPath.ToPhysicalPath(BuildVirtualPath(folder, fileName));
			for (int i = 1; File.Exists(physicalPath); i++)
			{
				fileName = string.Format("{0}_{1}{2}", name, i, extension);
				physicalPath = BXPath.ToPhysicalPath(BuildVirtualPath(folder, fileName));
			}
			SetValue("FileName", fileName);

			Directory.CreateDirectory(Path.GetDirectoryName(physicalPath));
			File.WriteAllBytes(physicalPath, content);
			try
			{
				base.DoCreate(sql);
			}
			catch
			{
				File.Delete(physicalPath);
				throw;
			}
		}

		protected override void CreateAfterSuccess()
		{
			content = null;
		}

		/// <summary>
		/// Deletes the row; the path is read first when the entity was read without it.
		/// </summary>
		protected override void DoDelete(BXSqlTransactionHelper sql)
		{
			string folder = Folder;
			string fileName = FileName;
			if (fileName == null)
			{
				BXFile stored = GetById(Id);
				if (stored != null)
				{
					folder = stored.Folder;
					fileName = stored.FileName;
				}
			}
			base.DoDelete(sql);
			deletedFileVirtualPath = !string.IsNullOrEmpty(fileName) ? BuildVirtualPath(folder, fileName) : null;
		}

		/// <summary>
		/// Removes the stored file once the row is gone.
		/// </summary>
		protected override void DeleteAfterSuccess()
		{
			if (deletedFileVirtualPath == null)
				return;
			string physicalPath = BXPath.ToPhysicalPath(deletedFileVirtualPath);
			deletedFileVirtualPath = null;
			if (File.Exists(physicalPath))
				File.Delete(physicalPath);
		}

		#endregion

		#region Base fields overrides

		public override string ModuleId
		{
			get { return Nordenex.Main.BXMain.GetModuleId(); }
		}

		public override string EntityId
		{
			get { return "File"; }
		}

		#endregion

		#region Database scheme

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_File", "f");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("OwnerModuleId", new BXTableField("OwnerModuleId", SqlDbType.VarChar, 50, true));
				AddField("Folder", new BXTableField("Folder", SqlDbType.NVarChar, 255, false, string.Empty));
				AddField("FileName", new BXTableField("FileName", SqlDbType.NVarChar, 255, false));
				AddField("FileNameOriginal", new BXTableField("FileNameOriginal", SqlDbType.NVarChar, 255, true));
				AddField("ContentType", new BXTableField("ContentType", SqlDbType.VarChar, 255, true));
				AddField("FileSize", new BXTableField("FileSize", SqlDbType.Int, false, 0));
				AddField("Width", new BXTableField("Width", SqlDbType.Int, false, 0));
				AddField("Height", new BXTableField("Height", SqlDbType.Int, false, 0));
				AddField("Description", new BXTableField("Description", SqlDbType.NVarChar, 0, true));
			}

			public BXSchemeFieldBase Id { get { return GetField("Id"); } }

			public BXSchemeFieldBase OwnerModuleId { get { return GetField("OwnerModuleId"); } }
		}

		#endregion
	}
}
