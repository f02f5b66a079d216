/*
 * Handles an image upload field for a web form: it renders the file input, keeps a newly uploaded
 * image in a temporary cache between postbacks, and turns it into a stored BXFile on save. Callers
 * call Load first, then Validate on postback, then Save or Render. Validate first recovers a
 * temporary file named in hidden form fields, then replaces it with any new upload after checking
 * type, size and dimensions. It can also shrink oversized images or pass them through a filter
 * first. The status field, shared by all methods, selects the markup Render writes and the work
 * Save does.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Main;
using Nordenex.Services.Image;
using Nordenex.Services.Text;

namespace Nordenex.UI
{
	/// <summary>
	/// Serves both a BXFile value and an int value; the int members map 0 to no file and otherwise
	/// go through the file Id.
	/// </summary>
	public sealed class BXImageFieldEditor : IBXFieldEditor<BXFile>, IBXFieldEditor<int>
	{
		/// <summary>
		/// NoFileUpload means no image; UploadTempFile means a posted image sits in
		/// upload/.filecache waiting for Save; UploadOriginFile means a stored BXFile is attached.
		/// </summary>
		private enum Status
		{
			NoFileUpload,
			UploadTempFile,
			UploadOriginFile
		}

		private string hintText = String.Empty;
		/// <summary>
		/// Starts as NoFileUpload, the enum's zero value, until Load or Validate raises it.
		/// </summary>
		private Status status;
		private int imageId;
		private BXFile image;

		/// <summary>
		/// Name echoed back in the hidden "_old" field; tempFilePath is the physical path
		/// DeleteOldFile removes.
		/// </summary>
		private string tempFileName;
		private string tempFilePath;

		/// <summary>
		/// Set by Validate when the "_attach" checkbox is not posted as "Y"; Save and Validate act
		/// on it only for non-required fields.
		/// </summary>
		private bool deleteFile;

		private int maxWidth;
		private int maxHeight;
		private bool enableShrinking;
		/// <summary>
		/// Extra attributes for the file input; RenderAttributes drops any id, type, name or size
		/// entry.
		/// </summary>
		private KeyValuePair<string, string>[] inputFileAttrs;
		private int maxPreviewWidth;
		private int maxPreviewHeight;
		private string moduleId;
		private string subFolder;

		#region Parameters

		private string contentType;
		private string originalFileName;
		private int fileSize;
		private bool required;
		private string fieldTitle;
		private int textBoxSize;

		/// <summary>
		/// Only in bytes
		/// </summary>
		private int maxFileUpload;
		/// <summary>
		/// When set, SaveUploadFile stores the filter's output stream instead of taking the
		/// shrinking path.
		/// </summary>
		private BXImageFieldEditorFilter filter;

		#endregion

		/// <summary>
		/// Every BXFile this editor creates is filed under this module id and subfolder.
		/// </summary>
		public BXImageFieldEditor(string moduleId, string subFolder)
		{
			this.moduleId = moduleId;
			this.subFolder = subFolder;
		}

		/// <summary>
		/// An id of 0 loads as no image; any other id is looked up.
		/// </summary>
		void IBXFieldEditor<int>.Load(int value, BXParamsBag<object> settings)
		{
			this.Load((value != 0) ? BXFile.GetById(value) : null, settings);
		}

		#region IBXFieldEditor<BXFile> Members

		/// <summary>
		/// Loads the specified editor.
		/// </summary>
		/// <param name="value"><see cref="BXFile"/> image</param>
		/// <param name="settings"><see cref="BXParamsBag&lt;object&gt;"/> settings</param>
		public void Load(BXFile value, BXParamsBag<object> settings)
		{
			this.required = settings.GetBool("required", true);
			this.fieldTitle = settings.GetString("fieldTitle", String.Empty);
			this.textBoxSize = settings.GetInt("textBoxSize", 30);
			// Example: the default 1024 kB becomes 1024 * 1024 = 1,048,576 bytes after the next
			// line.
			this.maxFileUpload = settings.GetInt("maxFileSizeUpload", 1024); //in kB
			this.maxFileUpload *= 1024; // now value in bytes

			this.maxWidth = settings.GetInt("maxWidth", 0);
			this.maxHeight = settings.GetInt("maxHeight", 0);
			this.enableShrinking = settings.GetBool("enableShrinking", false);
			this.hintText = settings.GetString("hintText", String.Empty);
			// Preview limits fall back to the upload limits, so with both at 0 the preview keeps
			// the image's own size.
			this.maxPreviewWidth = settings.GetInt("maxPreviewWidth", this.maxWidth);
			this.maxPreviewHeight = settings.GetInt("maxPreviewHeight", this.maxHeight);
			this.inputFileAttrs = settings.Get("inputFileAttr", (KeyValuePair<string, string>[])null);

			this.image = value;
			this.imageId = this.image != null ? this.image.Id : 0;

			// Load only ever raises status, so loading null leaves the current status
			// (NoFileUpload on a new instance).
			if (this.imageId > 0 && this.image != null)
				this.status = Status.UploadOriginFile;
		}

		/// <summary>
		/// Renders the specified editor.
		/// </summary>
		/// <param name="formFieldName">The form field name.</param>
		/// <param name="uniqueID">The unique id.</param>
		/// <returns>Returns markup.</returns>
		public string Render(string formFieldName, string uniqueID)
		{
			// Delegates to the writer overload so both overloads produce the same markup.
			using (var textWriter = new StringWriter())
			using (var htmlTextWriter = new HtmlTextWriter(textWriter))
			{
				this.Render(formFieldName, uniqueID, htmlTextWriter);
				return textWriter.ToString();
			}
		}

		/// <summary>
		/// Renders the specified editor.
		/// </summary>
		/// <param name="formFieldName">The form field name.</param>
		/// <param name="uniqueID">The unique id.</param>
		/// <param name="writer">The <see cref="System.Web.UI.HtmlTextWriter"/> writer.</param>
		public void Render(string formFieldName, string uniqueID, HtmlTextWriter writer)
		{
			if (this.status == Status.UploadOriginFile)
			{
				// A required field offers only a replacement input; a non-required one also gets a
				// pre-checked "_attach" checkbox whose unchecking removes the image on the next
				// Validate.
				if (this.required)
				{
					this.WriteImagePreviewHtml(this.image, writer);
					writer.Write(
						"{0} ({1}) {2}<br /><input type=\"file\" name=\"{3}\" id=\"{4}\" size=\"{5}\" {6}/>",
						HttpUtility.HtmlEncode(this.image.FileNameOriginal),
						HttpUtility.HtmlEncode(this.image.ContentType),
						HttpUtility.HtmlEncode(BXStringUtility.BytesToString(this.image.FileSize)),
						HttpUtility.HtmlEncode(formFieldName),
						HttpUtility.HtmlEncode(uniqueID),
						this.textBoxSize,
						this.inputFileAttrs == null ? String.Empty : this.RenderAttributes(this.inputFileAttrs, new[]{ "id", "type", "name", "size" })
					);
				}
				else
				{
					this.WriteImagePreviewHtml(this.image, writer);
					writer.Write(@"<input type=""checkbox"" id=""{4}_attach"" name=""{0}_attach"" value=""Y"" checked=""Y"" />
<label for=""{4}_attach"">{1} ({2}) {3}</label><br /><input type=""file"" name=""{0}"" id=""{4}"" size=""{5}"" {6}/>",
						HttpUtility.HtmlEncode(formFieldName),
						HttpUtility.HtmlEncode(this.image.FileNameOriginal),
						HttpUtility.HtmlEncode(this.image.ContentType),
						HttpUtility.HtmlEncode(BXStringUtility.BytesToString(this.image.FileSize)),
						HttpUtility.HtmlEncode(uniqueID),
						this.textBoxSize,
						this.inputFileAttrs == null ? String.Empty : this.RenderAttributes(this.inputFileAttrs, new[]{ "id", "type", "name", "size" })
					);
				}
			}
			else if (this.status == Status.UploadTempFile)
			{
				// Hidden "_name", "_old" and "_type" fields carry the cached upload to the next
				// postback, where RaiseFileFromHiddenFields reads them back.
				if (this.required)
					writer.Write(
						@"{0} ({1}) {2}</label><br />
							<input type=""file"" name=""{3}"" id=""{4}"" size=""{5}"" {9}/><input type=""hidden"" name=""{3}_name"" value=""{6}"" />
							<input type=""hidden"" name=""{3}_old"" value=""{7}"" /><input type=""hidden"" name=""{3}_type"" value=""{8}"" />",
						HttpUtility.HtmlEncode(this.originalFileName),
						HttpUtility.HtmlEncode(this.contentType),
						HttpUtility.HtmlEncode(BXStringUtility.BytesToString(this.fileSize)),
						HttpUtility.HtmlEncode(formFieldName),
						HttpUtility.HtmlEncode(uniqueID),
						this.textBoxSize,
						HttpUtility.HtmlEncode(this.originalFileName),
						HttpUtility.HtmlEncode(this.tempFileName),
						HttpUtility.HtmlEncode(this.contentType),
						this.inputFileAttrs == null ? String.Empty : this.RenderAttributes(this.inputFileAttrs, new[]{ "id", "type", "name", "size" })
					);
				else
					writer.Write(
						@"<input type=""checkbox"" id=""{4}_attach"" name=""{0}_attach"" value=""Y"" checked=""Y"" />" +
						@"<label for=""{4}_attach"">{1} ({2}) {3}</label><br />
							<input type=""file"" name=""{0}"" id=""{4}"" size=""{5}"" {9}/><input type=""hidden"" name=""{0}_name"" value=""{6}"" />
							<input type=""hidden"" name=""{0}_old"" value=""{7}"" /><input type=""hidden"" name=""{0}_type"" value=""{8}"" />",
						HttpUtility.HtmlEncode(formFieldName),
						HttpUtility.HtmlEncode(this.originalFileName),
						HttpUtility.HtmlEncode(this.contentType),
						HttpUtility.HtmlEncode(BXStringUtility.BytesToString(this.fileSize)),
						HttpUtility.HtmlEncode(uniqueID),
						this.textBoxSize,
						HttpUtility.HtmlEncode(this.originalFileName),
						HttpUtility.HtmlEncode(this.tempFileName),
						HttpUtility.HtmlEncode(this.contentType),
						this.inputFileAttrs == null ? String.Empty : this.RenderAttributes(this.inputFileAttrs, new[]{ "id", "type", "name", "size" })
						);
			}
			else
				writer.Write(
					"<input type=\"file\" name=\"{0}\" id=\"{1}\" size=\"{2}\" {3}/>",
					HttpUtility.HtmlEncode(formFieldName),
					HttpUtility.HtmlEncode(uniqueID),
					this.textBoxSize,
					this.inputFileAttrs == null ? String.Empty : this.RenderAttributes(this.inputFileAttrs, new[] { "id", "type", "name", "size" })
				);

			if (!String.IsNullOrEmpty(this.hintText))
			{
				writer.Write("<br/><span>");
				writer.Write(HttpUtility.HtmlEncode(this.hintText));
				writer.Write("</span>");
			}
		}

		private string RenderAttributes(KeyValuePair<string, string>[] attributes, string[] exceptions)
		{
			var builder = new StringBuilder();
			foreach (var pair in attributes)
			{
				if (Array.Exists(exceptions, delegate(string x){ return String.Equals(x, pair.Key, StringComparison.OrdinalIgnoreCase); }))
					continue;
				builder.Append(pair.Key);
				builder.Append(@"=""");
				builder.Append(HttpUtility.HtmlAttributeEncode(pair.Value ?? ""));
				builder.Append(@""" ");
			}
			return builder.ToString();
		}

		private void WriteImagePreviewHtml(BXFile image, HtmlTextWriter writer)
		{
			if (image == null)
				return;
			int width = image.Width;
			int height = image.Height;
			// Scales width first, then height, keeping the ratio with integer division: 800x600
			// with limits 400 and 200 becomes 400x300, then 266x200.
			if (this.maxPreviewWidth > 0 && width > this.maxPreviewWidth)
			{
				height = height * this.maxPreviewWidth / width;
				width = this.maxPreviewWidth;
			}
			if (this.maxPreviewHeight > 0 && height > this.maxPreviewHeight)
			{
				width = width * this.maxPreviewHeight / height;
				height = this.maxPreviewHeight;
			}
			writer.Write(
				"<img src=\"{0}\" alt=\"\" style=\"width:{1}px;height:{2}px\" /><br/>",
				HttpUtility.HtmlEncode(image.TextEncoder.Decode(image.FilePath)),
				width,
				height
			);
		}

		public BXImageFieldEditorFilter Filter
		{
			get
			{
				return this.filter;
			}
			set
			{
				filter = value;
			}
		}

		/// <summary>
		/// A null file saves as id 0.
		/// </summary>
		int IBXFieldEditor<int>.Save(string formFieldName)
		{
			var file = this.Save(formFieldName);
			if (file == null)
				return 0;
			return file.Id;
		}

		public BXFile Save(string formFieldName)
		{
			// Copies the cached upload into a permanent BXFile; if construction or saving throws,
			// status stays UploadTempFile and the cached file is kept.
			if (this.status == Status.UploadTempFile)
			{
				using (var fileStream = new FileStream(this.tempFilePath, FileMode.Open))
				{
					var originalFile = new BXFile(fileStream, this.originalFileName, subFolder, moduleId, String.Empty, this.contentType);
					originalFile.Save();
					this.imageId = originalFile.Id;
					this.image = originalFile;
					this.status = Status.UploadOriginFile;
				}

				// The cached copy is removed only after the permanent file has been saved.
				if (this.status == Status.UploadOriginFile)
					this.DeleteOldFile();
			}
			else if (this.status == Status.UploadOriginFile && !this.required && this.deleteFile)
			{
				this.imageId = 0;
				this.image = null;
				this.status = Status.NoFileUpload;
			}

			return this.image;
		}

		public bool Validate(string formFieldName, ICollection<string> errors)
		{
			// Hidden fields are read first so that a new upload below overrides the recovered
			// cached file.
			var isHidden = this.RaiseFileFromHiddenFields(formFieldName);

			if (isHidden)
				this.status = Status.UploadTempFile;

			bool isUploaded = false;
			var postFile = HttpContext.Current.Request.Files[formFieldName];
			// An empty file input posts a zero-length file and is treated as no upload.
			if (postFile != null && postFile.ContentLength != 0)
			{
				isUploaded = this.SaveUploadFile(postFile, errors);
				if (isUploaded)
				{
					this.status = Status.UploadTempFile;
				}
				else
					return false;
			}

			var deleteCheckbox = HttpContext.Current.Request.Form[formFieldName + "_attach"];
			// The required markup never emits the checkbox, so deleteFile is true there too; it is
			// only consulted for non-required fields.
			this.deleteFile = !(deleteCheckbox != null && deleteCheckbox == "Y");

			if (this.required)
			{
				if (this.status == Status.NoFileUpload)
				{
					errors.Add(String.Format(BXMain.GetModuleMessage("UI", "EmptyFieldError", true), HttpUtility.HtmlEncode(this.fieldTitle)));
					return false;
				}
			}
			else
			{
				// Removal applies only to a recovered cached file with no new upload; a fresh
				// upload takes precedence over an unchecked box.
				if (isHidden && !isUploaded && this.deleteFile)
				{
					this.DeleteOldFile();
					this.imageId = 0;
					this.image = null;
					this.status = Status.NoFileUpload;
				}
			}

			return true;
		}

		/// <summary>
		/// Validates the posted image, saves it (possibly shrunk or filtered) into
		/// upload/.filecache, and records its temp name, path, original name, type and size;
		/// returns false when nothing was saved.
		/// </summary>
		private bool SaveUploadFile(HttpPostedFile postFile, ICollection<string> errors)
		{
			string fileName = Path.GetFileName(postFile.FileName);

			// Create temp file name
			string fileTempName = String.Concat(BXStringUtility.GenerateUniqueString(16), Path.GetExtension(postFile.FileName));
			// Virtual physical path
			var fileTempVirtualPath = BXPath.Combine("upload/.filecache", fileTempName);

			#region tempFileName Represent name of file that identificator to temp file
			// For a path like ~/upload/.filecache/abc.png these steps yield .filecache/abc.png, to
			// which the suffix is then added.
			var idRelFileVirtualPath = fileTempVirtualPath;
			if (idRelFileVirtualPath.StartsWith("~/upload", StringComparison.InvariantCulture))
				idRelFileVirtualPath = idRelFileVirtualPath.Substring("~/upload".Length);
			if (idRelFileVirtualPath.StartsWith("~", StringComparison.Ordinal))
				idRelFileVirtualPath = idRelFileVirtualPath.Substring(1);
			if (idRelFileVirtualPath.StartsWith("/", StringComparison.Ordinal))
				idRelFileVirtualPath = idRelFileVirtualPath.Substring(1);
			string idRelTempFileVirtualPath = idRelFileVirtualPath + ".temp.cs";
			#endregion

			// Stays false if file.Save throws, since those exceptions are caught; the method then
			// returns false without adding a message.
			bool saved = false;
			try
			{
				// An exception from the permission check is swallowed and processing continues.
				if (!BXSecureIO.CheckUpload(fileTempVirtualPath))
				{
					errors.Add(String.Format(BXMain.GetModuleMessage("UI", "TempDirectoryPermissionError", true), HttpUtility.HtmlEncode("upload/.filecache")));
					return false;
				}
			}
			catch
			{
			}

			BXFile file = null;

			if (this.filter == null)
			{
				var validationResult = BXFile.ValidateAsImage(fileTempName, postFile.ContentType, postFile.InputStream, this.maxFileUpload, maxWidth, maxHeight);
				// Wrong extension, wrong content type or unreadable image fail at once, whatever
				// the size or shrinking settings.
				if ((validationResult & (BXFileValidationResult.InvalidExtension | BXFileValidationResult.InvalidContentType | BXFileValidationResult.InvalidImage)) != 0)
				{
					this.BuildErrors(validationResult, fileName, errors);
					return false;
				}
				else if (validationResult == BXFileValidationResult.None)
				{
					// A result of None means the upload passed every check and is cached
					// unchanged.
					file = new BXFile(postFile, idRelTempFileVirtualPath, moduleId, String.Empty);
					var fileTempPhysicalPath = BXPath.ToPhysicalPath(BXPath.ToVirtualRelativePath("upload/.filecache"));
					if (!Directory.Exists(fileTempPhysicalPath))
						Directory.CreateDirectory(fileTempPhysicalPath);

					try
					{
						file.Save();
						saved = true;
						fileTempVirtualPath = file.FileVirtualPath;
						fileTempName = file.FileName;
					}
					catch
					{
						// Ignore
					}
				}
				else if ((validationResult & (BXFileValidationResult.InvalidHeight | BXFileValidationResult.InvalidWidth)) != 0 && this.enableShrinking)
				{
					// Check 	1) folder "upload/.fileCache" exist;
					//			2) create file in "upload/.fileCache"
					using (MemoryStream ms = new MemoryStream())
					{
						using (var image = System.Drawing.Image.FromStream(postFile.InputStream))
						{
							using (var newImage = Nordenex.Services.Image.BXImageUtility.Resize(image, maxWidth, maxHeight))
							{
								System.Drawing.Imaging.ImageFormat imageFormat = image.RawFormat;
								var formatInfo = new Nordenex.Services.Image.BXImageFormatInfo(imageFormat);

								// GIFs, and JPEGs of at most 16,384 pixels (e.g. 128x128), are
								// re-encoded as PNG, and the matching extension is appended to all
								// three names.
								if (imageFormat.Guid == ImageFormat.Gif.Guid ||
									(imageFormat.Guid == ImageFormat.Jpeg.Guid &&
									 (newImage.Width*newImage.Height <= (128*128))))
									formatInfo = new BXImageFormatInfo(ImageFormat.Png);

								idRelTempFileVirtualPath = formatInfo.AppendFileExtension(idRelFileVirtualPath) + ".temp.cs";
								fileTempName = formatInfo.AppendFileExtension(fileTempName);
								fileName = formatInfo.AppendFileExtension(fileName);
							    newImage.Save(ms, formatInfo.Format);
							}
						}

						file = new BXFile(ms, fileTempName, idRelTempFileVirtualPath, moduleId, String.Empty);
						file.ContentType = postFile.ContentType;

						if (!this.ValidateImage(file, errors))
							return false;

						var fileTempPhysicalPath = BXPath.ToPhysicalPath(BXPath.ToVirtualRelativePath("upload/.filecache"));
						if (!Directory.Exists(fileTempPhysicalPath))
							Directory.CreateDirectory(fileTempPhysicalPath);

						try
						{
							file.Save();
							saved = true;
							fileTempVirtualPath = file.FileVirtualPath;
							fileTempName = file.FileName;
						}
						catch
						{
							// Ignore
						}
					}
				}
				else
				{
					// Remaining failures, such as size alone or dimensions with shrinking off, are
					// reported without saving.
					this.BuildErrors(validationResult, fileName, errors);
					return false;
				}
			}
			else
			{
				// Only the hard failures are checked before filtering; size and dimensions are
				// checked on the filtered stream by ValidateImage.
				var validationResult = BXFile.ValidateAsImage(fileTempName, postFile.ContentType, postFile.InputStream, this.maxFileUpload, maxWidth, maxHeight);
				if ((validationResult & (BXFileValidationResult.InvalidExtension | BXFileValidationResult.InvalidContentType | BXFileValidationResult.InvalidImage)) != 0)
				{
					this.BuildErrors(validationResult, fileName, errors);
					return false;
				}
				using (var stream = this.filter.Invoke(postFile.InputStream))
				{
					file = new BXFile(stream, fileTempName, idRelTempFileVirtualPath, moduleId, String.Empty);
					file.ContentType = postFile.ContentType;

					if (!this.ValidateImage(file, errors))
						return false;

					if (!BXSecureIO.DirectoryExists("upload/.filecache"))
						BXSecureIO.DirectoryCreate("upload/.filecache");

					try
					{
						file.Save();
						saved = true;
						fileTempVirtualPath = file.FileVirtualPath;
						fileTempName = file.FileName;
					}
					catch
					{
						// Ignore
					}
				}
			}
			
			if (saved)
			{
				// Runs before the new paths are stored, so it deletes the previously cached file
				// still held in tempFilePath.
				this.DeleteOldFile();

				this.tempFileName = fileTempName;
				this.tempFilePath = BXPath.ToPhysicalPath(fileTempVirtualPath);
				this.originalFileName = fileName;
				this.contentType = file.ContentType;
				this.fileSize = file.FileSize;
			}

			return saved;
		}

		private bool RaiseFileFromHiddenFields(string formFieldName)
		{
			var tmpFileName = HttpContext.Current.Request.Form[formFieldName + "_old"];
			// Names with invalid file-name characters, including directory separators, are
			// rejected so the value stays a single file inside the cache folder.
			if (String.IsNullOrEmpty(tmpFileName) || tmpFileName.IndexOfAny(Path.GetInvalidFileNameChars()) > -1)
				return false;

			bool result = false;
			tempFilePath = BXPath.ToPhysicalPath(BXPath.Combine("upload/.filecache", tmpFileName) + ".temp.cs");
			if (BXSecureIO.FileExists(tempFilePath))
			{
				originalFileName = HttpContext.Current.Request.Form[formFieldName + "_name"];

				contentType = HttpContext.Current.Request.Form[formFieldName + "_type"];
				// A missing type, or one not starting with "image", is replaced by "image".
				if (contentType == null || !contentType.StartsWith("image"))
					contentType = "image";

				tempFileName = tmpFileName;

				FileInfo info = new FileInfo(tempFilePath);
				// Size is read from the cached file itself rather than from form data.
				fileSize = (int)info.Length;

				result = true;
			}
			else
			{
				// A stale hidden reference clears the temp fields so DeleteOldFile has nothing to
				// remove.
				this.tempFileName = null;
				this.tempFilePath = null;
			}

			return result;
		}

		/// <summary>
		/// Deletes only the cached temporary file, never a stored BXFile, and ignores delete
		/// failures.
		/// </summary>
		private void DeleteOldFile()
		{
			if (tempFilePath != null)
			{
				try
				{
					BXSecureIO.FileDelete(this.tempFilePath);
				}
				catch
				{
					//Ignore
				}
			}
		}

		private void BuildErrors(BXFileValidationResult result, string fileName, ICollection<string> errors)
		{
			// Clears the collection first, so afterwards it holds just the one combined message
			// built here.
			if (errors.Count > 0)
				errors.Clear();
			if (result == BXFileValidationResult.None)
				return;
			var textError = new StringBuilder();
			if ((result & BXFileValidationResult.InvalidContentType) == BXFileValidationResult.InvalidContentType)
				textError.Append(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectType", true));
			if ((result & BXFileValidationResult.InvalidExtension) == BXFileValidationResult.InvalidExtension)
			{
				if (textError.Length > 0)
					textError.Append(", ");
				textError.Append(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectExtension", true));
			}
			if ((result & BXFileValidationResult.InvalidImage) == BXFileValidationResult.InvalidImage)
			{
				if (textError.Length > 0)
					textError.Append(", ");
				textError.Append(BXMain.GetModuleMessage("UI", "UploadImage.Incorrect", true));
			}
			if ((result & BXFileValidationResult.InvalidSize) == BXFileValidationResult.InvalidSize)
			{
				if (textError.Length > 0)
					textError.Append(", ");
				textError.AppendFormat(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectSize", true), HttpUtility.HtmlEncode(BXStringUtility.BytesToString(this.maxFileUpload)));
			}
			// With both limits set one combined dimension message is used; otherwise width and
			// height are reported separately.
			if (maxWidth > 0 && maxHeight > 0)
			{
				if ((result & (BXFileValidationResult.InvalidWidth | BXFileValidationResult.InvalidHeight)) != 0)
				{
					if (textError.Length != 0)
						textError.Append(", ");
					textError.AppendFormat(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectDimensions", true), maxWidth, maxHeight);
				}
			}
			else
			{
				if ((result & BXFileValidationResult.InvalidWidth) != 0)
				{
					if (textError.Length != 0)
						textError.Append(", ");
					textError.AppendFormat(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectWidth", true), maxWidth);
				}
				if ((result & BXFileValidationResult.InvalidHeight) != 0)
				{
					if (textError.Length != 0)
						textError.Append(", ");
					textError.AppendFormat(BXMain.GetModuleMessage("UI", "UploadImage.IncorrectHeight", true), maxHeight);
				}
			}
			
			// All reasons, joined by commas, go into one message naming the file.
			errors.Add(String.Format(BXMain.GetModuleMessage("UI", "FileCantBeUploaded", true), HttpUtility.HtmlEncode(fileName), textError.ToString()));
		}

		private bool ValidateImage(BXFile image, ICollection<string> errors)
		{
			if (errors.Count > 0)
				errors.Clear();
			var validationResult = image.ValidateAsImage(this.maxFileUpload, maxWidth, maxHeight);
			// Validation failures add messages and return false, as does a failed upload path
			// check, so callers do not save.
			if (validationResult != BXFileValidationResult.None)
			{
				this.BuildErrors(validationResult, image.FileNameOriginal, errors);
				return false;
			}
			// Checks that the resulting virtual path may be written as an upload before the caller
			// saves.
			bool isAccessible = BXSecureIO.CheckUpload(image.FileVirtualPath);
			if (!isAccessible)
			{
				errors.Add(BXMain.GetModuleMessage("UI", "FileUploadPermissionError", true));
				return false;
			}
			return true;
		}

		#endregion
	}
}
