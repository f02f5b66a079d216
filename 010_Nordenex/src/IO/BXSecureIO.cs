using System;
using System.Text;
using System.Web;
using System.IO;
using System.Collections.Generic;
using System.Data;

using Nordenex;
using Nordenex.Configuration;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Modules;
using Nordenex.DataTypes;

using Nordenex.Components;

namespace Nordenex.IO
{
	/// <summary>
	/// Represents the secure file operations.
	/// </summary>
	public static class BXSecureIO
	{
		private static BXPrincipal User { get { return (BXPrincipal)HttpContext.Current.User; } }
		/// <summary>
		/// Returns the attributes found before the reset so a caller can restore them after
		/// writing. Any failure, such as a missing file, is swallowed and Normal is returned.
		/// </summary>
		private static FileAttributes TryFileClearAttributes(string fullPath)
		{
			FileAttributes result = FileAttributes.Normal;
			FileAttributes normalAttributes = FileAttributes.Normal;
			try
			{
				result = File.GetAttributes(fullPath);
				// Only calls SetAttributes when something differs, so a file that is already
				// Normal is not touched.
				if (result != normalAttributes)
					File.SetAttributes(fullPath, normalAttributes);
			}
			catch { }
			return result;
		}
		/// <summary>
		/// Failures are ignored on purpose, because restoring attributes must never undo a write
		/// that has already succeeded.
		/// </summary>
		private static void TryFileSetAttributes(string fullPath, FileAttributes attr)
		{
			try { File.SetAttributes(fullPath, attr); }
			catch { }
		}
		/// <summary>
		/// Demands the operation for specified virtual path.
		/// </summary>
		/// <param name="path">Virtual path to the operating file.</param>
		/// <param name="operation">Operation name.</param>
		/// <exception cref="BXSecureIOException">Thrown with reason operation extinction.</exception>
		private static void CheckFileOperation(string path, string operation)
		{
			// One denied operation is enough to throw. The message key is built from the operation
			// name, so each operation string needs a matching SecurityMessage.FileActionType
			// entry.
			if (User.IsCanOperateFile(path, operation))
				return;
			// The access to the file at vPath denied, because operations type operation reject!
			throw new BXSecureIOException(String.Format(BXLoc.GetModuleMessage("Main", "SecurityMessage.FileActionType." + operation), path));
		}
		/// <summary>
		/// Demands any of operations of operation[] for specified virtual path.
		/// </summary>
		/// <param name="path">Virtual path to the operating file.</param>
		/// <param name="operations">Operation types name's array.</param>
		/// <exception cref="BXSecureIOException">Thrown with reason operation extinction.</exception>
		private static void CheckOneFileOperation(string path, params string[] operations)
		{
			// With no operations given, nothing is demanded and the call passes.
			if (operations.Length == 0)
				return;
			// Passes as soon as one operation is allowed. If none is allowed, the error names only
			// the first operation.
			foreach (string operation in operations)
			{
				if (User.IsCanOperateFile(path, operation))
					return;
			}
			throw new BXSecureIOException(String.Format(BXLoc.GetModuleMessage("Main", "SecurityMessage.FileActionType." + operations[0]), path));
		}
		/// <summary>
		/// Demands all of operations of operation[] for specified virtual path.
		/// </summary>
		/// <param name="path">Virtual path to the operating file.</param>
		/// <param name="operations">Operation types name's array.</param>
		/// <exception cref="BXSecureIOException">Thrown with reason operation extinction.</exception>
		private static void CheckAllFileOperations(string path, params string[] operations)
		{
			// With no operations given, nothing is demanded and the call passes.
			if (operations.Length == 0)
				return;
			foreach (string operation in operations)
			{
				// Stops at the first denied operation and names that one in the error.
				if (!User.IsCanOperateFile(path, operation))
					throw new BXSecureIOException(String.Format(BXLoc.GetModuleMessage("Main", "SecurityMessage.FileActionType." + operation), path));
			}
		}
		#region File security checks: Demand[Operation]
		/// <summary>
		/// Demand ability to read to current user or role
		/// </summary>
		/// <param name="path"></param>
		public static void DemandRead(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			// Normalises before classifying, so the same rights apply whether the caller passes a
			// physical, absolute or relative form.
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			// A file counts as executable only when every bit of the Executable flag is set. Any
			// other type falls back to the weaker non-executable right.
			if ((fileType & BXFileType.Executable) == BXFileType.Executable)
			{
				CheckFileOperation(path, "ReadExecutable");
			}
			else
			{
				CheckFileOperation(path, "ReadNonExecutable");
			}
		}
		/// <summary>
		/// Demand ability to read files which are contained server-executable scripts 
		/// to current user or role.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandReadExecutable(string path)
		{
			// Unlike DemandRead, this passes the path through without a null check or
			// normalisation.
			CheckFileOperation(path, "ReadExecutable");
		}
		/// <summary>
		/// Demand ability to read files which are not contained server-executable scripts 
		/// to current user or role.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandReadNonExecutable(string path)
		{
			CheckFileOperation(path, "ReadNonExecutable");
		}
		/// <summary>
		/// Demand ability to save/create file to current user or role.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandWrite(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			// Writing an executable needs its own right, so a user allowed to edit plain files
			// cannot plant a server script.
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			if ((fileType & BXFileType.Executable) == BXFileType.Executable)
			{
				CheckFileOperation(path, "WriteExecutable");
			}
			else
			{
				CheckFileOperation(path, "WriteNonExecutable");
			}
		}
		/// <summary>
		/// Demand ability to save/create file with specified content to current user or role.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="content"></param>
		public static void DemandWrite(string path, string content)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			// The content argument is never looked at. Only the path decides which write right is
			// demanded.
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			if ((fileType & BXFileType.Executable) == BXFileType.Executable)
			{
				CheckFileOperation(path, "WriteExecutable");
			}
			else
			{
				CheckFileOperation(path, "WriteNonExecutable");
			}
		}
		/// <summary>
		/// Demand ability to save/create files which are contained server-executable scripts 
		/// to current user or role.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandWriteExecutable(string path)
		{
			CheckFileOperation(path, "WriteExecutable");
		}
		/// <summary>
		/// Demand ability to save/create files which are not contained server-executable scripts 
		/// to current user or role.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandWriteNonExecutable(string path)
		{
			CheckFileOperation(path, "WriteNonExecutable");
		}
		/// <summary>
		/// Demand ability to save/create uploaded file to current user or role.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandUpload(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			// Uploads use separate rights from writes, so the same path can be writable yet closed
			// to uploads.
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			if ((fileType & BXFileType.Executable) == BXFileType.Executable)
			{
				CheckFileOperation(path, "UploadExecutable");
			}
			else
			{
				CheckFileOperation(path, "UploadNonExecutable");
			}
		}
		/// <summary>
		/// Demand ability to save/create uploaded files which are contained 
		/// server-executable scripts to current user or role.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandUploadExecutable(string path)
		{
			CheckFileOperation(path, "UploadExecutable");
		}
		/// <summary>
		/// Demand ability to save/create uploaded files which are not contained 
		/// server-executable scripts to current user or role.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandUploadNonExecutable(string path)
		{
			CheckFileOperation(path, "UploadNonExecutable");
		}
		/// <summary>
		/// Demand ability to write directory by user or role.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandWriteDirectory(string path)
		{
			CheckFileOperation(path, "WriteDirectory");
		}
		/// <summary>
		/// Demand ability to administrate security rules of the specified 
		/// folder by user or role.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandSecurity(string path)
		{
			CheckFileOperation(path, "Security");
		}
		/// <summary>
		/// Demand ability to view the specified folder by user or role.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandView(string path)
		{
			CheckFileOperation(path, "View");
		}
		/// <summary>
		/// Demand ability to list specified folder by user or role.
		/// </summary>
		/// <param name="path"></param>
		public static void DemandList(string path)
		{
			CheckFileOperation(path, "List");
		}
		#endregion
		#region File security checks: Check[Operation]
		/// <summary>
		/// Returns whether read to user or role is avaible for specified path.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckRead(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			// Mirrors DemandRead but returns false where DemandRead would throw.
			if ((fileType & BXFileType.Executable) != BXFileType.Executable)
			{
				return User.IsCanOperateFile(path, "ReadNonExecutable");
			}
			else
			{
				return User.IsCanOperateFile(path, "ReadExecutable");
			}
		}
		/// <summary>
		/// Returns whether ability to read files which are contained server-executable scripts
		/// to current user or role.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckReadExecutable(string path)
		{
			return User.IsCanOperateFile(path, "ReadExecutable");
		}
		/// <summary>
		/// Returns whether ability to read files which are not contained server-executable scripts
		/// to current user or role.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckReadNonExecutable(string path)
		{
			return User.IsCanOperateFile(path, "ReadNonExecutable");
		}
		/// <summary>
		/// Returns whether ability to save/create file to current user or role.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckWrite(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			if ((fileType & BXFileType.Executable) != BXFileType.Executable)
			{
				return User.IsCanOperateFile(path, "WriteNonExecutable");
			}
			else
			{
				return User.IsCanOperateFile(path, "WriteExecutable");
			}
		}
		/// <summary>
		/// Returns whether ability to save/create file with specified content to current user or role.
		/// </summary>
		/// <param name="path"></param>
		/// <param name="content"></param>
		/// <returns></returns>
		public static bool CheckWrite(string path, string content)
		{
			// As with DemandWrite, the content argument has no effect on the result.
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			if ((fileType & BXFileType.Executable) != BXFileType.Executable)
			{
				return User.IsCanOperateFile(path, "WriteNonExecutable");
			}
			else
			{
				return User.IsCanOperateFile(path, "WriteExecutable");
			}
		}
		/// <summary>
		/// Returns whether ability to save/create files which are contained 
		/// server-executable scripts to current user or role.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckWriteExecutable(string path)
		{
			return User.IsCanOperateFile(path, "WriteExecutable");
		}
		/// <summary>
		/// Returns whether ability to save/create files which are not contained 
		/// server-executable scripts to current user or role.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckWriteNonExecutable(string path)
		{
			return User.IsCanOperateFile(path, "WriteNonExecutable");
		}
		/// <summary>
		/// Returns whether ability to save/create uploaded file to current user or role.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckUpload(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			BXFileType fileType = BXFileInfo.GetFileType(path);
			if ((fileType & BXFileType.Executable) != BXFileType.Executable)
			{
				return User.IsCanOperateFile(path, "UploadNonExecutable");
			}
			else
			{
				return User.IsCanOperateFile(path, "UploadExecutable");
			}
		}
		/// <summary>
		/// Returns whether ability to save/create uploaded files which are 
		/// contained server-executable scripts to current user or role.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckUploadExecutable(string path)
		{
			return User.IsCanOperateFile(path, "UploadExecutable");
		}
		/// <summary>
		/// Returns whether ability to save/create uploaded files which are not contained server-executable scripts 
		/// to current user or role.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckUploadNonExecutable(string path)
		{
			return User.IsCanOperateFile(path, "UploadNonExecutable");
		}
		/// <summary>
		/// Returns whether ability to write directory by user or role.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckWriteDirectory(string path)
		{
			return User.IsCanOperateFile(path, "WriteDirectory");
		}
		/// <summary>
		/// Returns whether ability to administrate security rules of the specified 
		/// folder by user or role.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckSecurity(string path)
		{
			return User.IsCanOperateFile(path, "Security");
		}
		/// <summary>
		/// Returns whether ability to view to the specified folder by user or role.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckView(string path)
		{
			return User.IsCanOperateFile(path, "View");
		}
		/// <summary>
		/// Returns whether ability to list specified folder by user or role.
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		public static bool CheckList(string path)
		{
			return User.IsCanOperateFile(path, "List");
		}
		#endregion
		#region File operation functions
		/// <summary>
		/// Resets the attributes of the file on the specified path to Normal.
		/// </summary>
		/// <param name="path">The path to the file.</param>
		/// <returns>The previous <see cref="FileAttributes"/> value.</returns>
		public static FileAttributes FileClearAttributes(string path)
		{
			// No permission is demanded here; callers must check rights themselves before changing
			// attributes.
			return TryFileClearAttributes(BXPath.ToPhysicalPath(path));
		}
		/// <summary>
		/// Sets the specified FileAttributes of the file on the specified path.
		/// </summary>
		/// <param name="path">The path to the file.</param>
		/// <param name="attr">The new <see cref="FileAttributes"/> value.</param>
		public static void FileSetAttributes(string path, FileAttributes attr)
		{
			TryFileSetAttributes(BXPath.ToPhysicalPath(path), attr);
		}
		/// <summary>
		/// Copies an existing file to a new file. Overwriting a file of the 
		/// same name is not allowed.
		/// </summary>
		/// <param name="srcPath">Source virtual path.</param>
		/// <param name="dstPath">Target virtual path.</param>
		public static void FileCopy(string srcPath, string dstPath)
		{
			FileCopy(srcPath, dstPath, false);
		}
		/// <summary>
		/// Copies an existing file to a new file, and optionally 
		/// overwrites an existing file.
		/// </summary>
		/// <param name="srcPath">Source virtual path.</param>
		/// <param name="dstPath">Target virtual path.</param>
		/// <param name="overwrite">true if the destination file can be 
		/// overwritten; otherwise false.</param>
		public static void FileCopy(string srcPath, string dstPath, bool overwrite)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			else if (dstPath == null)
				throw new ArgumentNullException("dstPath");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			dstPath = BXPath.ToVirtualRelativePath(dstPath);
			// Only View is demanded on the source, not a read right.
			DemandView(srcPath);
			// The destination is checked as a write, so copying onto an executable name needs
			// WriteExecutable.
			DemandWrite(dstPath);
			// When overwrite is false, File.Copy throws if the target already exists.
			File.Copy(BXPath.ToPhysicalPath(srcPath), BXPath.ToPhysicalPath(dstPath), overwrite);
			// Kernel copy file complete command
			new BXCommand("Nordenex.Services.OnAfterFileCopy")
				.AddP("sourcePath", srcPath)
				.AddP("targetPath", dstPath)
			.Send();
		}
		/// <summary>
		/// Moves a file to the new location.
		/// </summary>
		/// <param name="srcPath">Source virtual path.</param>
		/// <param name="dstPath">Target virtual path.</param>
		public static void FileMove(string srcPath, string dstPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			else if (dstPath == null)
				throw new ArgumentNullException("dstPath");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			dstPath = BXPath.ToVirtualRelativePath(dstPath);
			// A move removes the source, so write rights are demanded on both ends.
			DemandWrite(srcPath);
			DemandWrite(dstPath);
			// The event below is sent only after the move succeeds. If File.Move throws, listeners
			// hear nothing.
			File.Move(BXPath.ToPhysicalPath(srcPath), BXPath.ToPhysicalPath(dstPath));
			// Kernel move file complete command
			new BXCommand("Nordenex.Services.OnAfterFileMove")
				.AddP("sourcePath", srcPath)
				.AddP("targetPath", dstPath)
			.Send();
		}
		/// <summary>
		/// Deletes a file.
		/// </summary>
		/// <param name="srcPath">Source virtual path of file.</param>
		public static void FileDelete(string srcPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			DemandWrite(srcPath);
			string pPath = BXPath.ToPhysicalPath(srcPath);
			// Clears attributes such as ReadOnly first, because File.Delete fails on read-only
			// files.
			TryFileClearAttributes(pPath);
			File.Delete(pPath);
			// Kernel delete file complete command
			new BXCommand("Nordenex.Services.OnAfterFileDelete")
				.AddP("path", srcPath)
			.Send();
		}
		/// <summary>
		/// Writes the specified array of bytes to the specified file.
		/// </summary>
		/// <param name="dstPath">Target virtual path of file.</param>
		/// <param name="bytes">The bytes to write to the file.</param>
		public static void FileWriteAllBytes(string dstPath, byte[] bytes)
		{
			FileWriteAllBytes(dstPath, bytes, false);
		}
		/// <summary>
		/// Writes the specified array of bytes to the specified file.
		/// </summary>
		/// <param name="dstPath">Target virtual path of file.</param>
		/// <param name="bytes">The bytes to write to the file.</param>
		/// <param name="saveNullLength">Need we save file if 
		/// bytes length == 0.</param>
		public static void FileWriteAllBytes(string dstPath, byte[] bytes, bool saveNullLength)
		{
			FileWriteAllBytes(dstPath, bytes, saveNullLength, false);
		}
		/// <summary>
		/// Writes the specified array of bytes to the specified file.
		/// </summary>
		/// <param name="dstPath">Target virtual path of file.</param>
		/// <param name="bytes">The bytes to write to the file.</param>
		/// <param name="saveNullLength">Need we save file if 
		/// bytes length == 0.</param>
		/// <param name="upload">Set true to enable upload file protection.</param>
		public static void FileWriteAllBytes(string dstPath, byte[] bytes, bool saveNullLength, bool upload)
		{
			if (bytes == null)
				throw new ArgumentNullException("bytes");
			if (dstPath == null)
				throw new ArgumentNullException("dstPath");
			// Every overload of this method ends here, and all of them default to a normal write
			// rather than an upload.
			dstPath = BXPath.ToVirtualRelativePath(dstPath);
			string pPath = BXPath.ToPhysicalPath(dstPath);
			// Empty content is refused unless the caller allows it explicitly. This check runs
			// before any rights check.
			if (bytes.Length == 0 && !saveNullLength)
				throw new InvalidOperationException(BXLoc.GetModuleMessage("main", "SecureIO.Exception.IncomingArrayIsEmpty"));
			if (!upload)
				DemandWrite(pPath);
			else
				DemandUpload(pPath);
			// The old attributes are kept and put back after the write, so a read-only flag
			// survives the save. For a new file this yields Normal.
			FileAttributes attr = TryFileClearAttributes(pPath);
			File.WriteAllBytes(pPath, bytes);
			TryFileSetAttributes(pPath, attr);
		}
		/// <summary>
		/// Creates a new file, writes the specified string to the file, and then closes the file, by default using Default Encoding.
		/// </summary>
		/// <param name="dstPath">Target virtual path of file.</param>
		/// <param name="text">The string to write to the file.</param>
		public static void FileWriteAllText(string dstPath, string text)
		{
			FileWriteAllText(dstPath, text, BXConfigurationUtility.DefaultEncoding, false);
		}
		/// <summary>
		/// Creates a new file, writes the specified string to the file, and then closes the file, by default using Default Encoding.
		/// </summary>
		/// <param name="dstPath">Target virtual path of file.</param>
		/// <param name="text">The string to write to the file.</param>
		/// <param name="encoding">Encoding specification.</param>
		public static void FileWriteAllText(string dstPath, string text, Encoding encoding)
		{
			FileWriteAllText(dstPath, text, encoding, false);
		}
		/// <summary>
		/// Creates a new file, writes the specified string to the file, and then closes the file, by default using Default Encoding.
		/// </summary>
		/// <param name="dstPath">Target virtual path of file.</param>
		/// <param name="text">The string to write to the file.</param>
		/// <param name="upload">Set true to enable upload file protection.</param>
		public static void FileWriteAllText(string dstPath, string text, bool upload)
		{
			FileWriteAllText(dstPath, text, BXConfigurationUtility.DefaultEncoding, upload);
		}
		/// <summary>
		/// Creates a new file, writes the specified string to the file, and then closes the file, by default using Default Encoding.
		/// </summary>
		/// <param name="dstPath">Target virtual path of file.</param>
		/// <param name="text">The string to write to the file.</param>
		/// <param name="encoding">Encoding specification.</param>
		/// <param name="upload">Set true to enable upload file protection.</param>
		public static void FileWriteAllText(string dstPath, string text, Encoding encoding, bool upload)
		{
			if (dstPath == null)
				throw new ArgumentNullException("dstPath");
			if (text == null)
				throw new ArgumentNullException("text");
			if (encoding == null)
				throw new ArgumentNullException("encoding");
			dstPath = BXPath.ToVirtualRelativePath(dstPath);
			if (!upload)
				DemandWrite(dstPath);
			else
				DemandUpload(dstPath);
			string pPath = BXPath.ToPhysicalPath(dstPath);
			// Same attribute clear-and-restore as the byte overload, so existing flags outlive the
			// rewrite.
			FileAttributes attr = TryFileClearAttributes(pPath);
			File.WriteAllText(pPath, text, encoding);
			TryFileSetAttributes(pPath, attr);
		}
		/// <summary>
		/// Saves a posted file to the file system.
		/// </summary>
		/// <param name="dstPath">Target virtual path for uploaded file.</param>
		/// <param name="data">The uploaded file to be saved on the
		/// server</param>
		/// <param name="saveNullLength">Need to save if null-length array.</param>
		/// <param name="upload">Set true to enable upload file protection.</param>
		public static void FileWritePostedFile(string dstPath, HttpPostedFile data, bool saveNullLength, bool upload)
		{
			if (data == null)
				throw new ArgumentNullException("data");
			if (dstPath == null)
				throw new ArgumentNullException("dstPath");
			dstPath = BXPath.ToVirtualRelativePath(dstPath);
			string pPath = BXPath.ToPhysicalPath(dstPath);
			// ContentLength is the size reported with the post. A zero-length file is refused
			// unless saveNullLength is set.
			if (data.ContentLength == 0 && !saveNullLength)
				throw new InvalidOperationException(BXLoc.GetModuleMessage("main", "SecureIO.Exception.IncomingArrayIsEmpty"));
			if (!upload)
				DemandWrite(pPath);
			else
				DemandUpload(pPath);
			// Unlike the other write methods, attributes are not cleared first, so a read-only
			// target makes SaveAs fail.
			data.SaveAs(pPath);
		}
		/// <summary>
		/// Opens a text file, reads all lines of the file, and then closes the file, by default using Default Encoding.
		/// </summary>
		/// <param name="srcPath">Source virtual path of file.</param>
		/// <returns></returns>
		public static string FileReadAllText(string srcPath)
		{
			return FileReadAllText(srcPath, BXConfigurationUtility.DefaultEncoding);
		}
		/// <summary>
		/// Opens a text file, reads all lines of the file, and then closes the file, by default using Default Encoding.
		/// </summary>
		/// <param name="srcPath">Source virtual path of file.</param>
		/// <param name="encoding">Encoding specification.</param>
		/// <returns></returns>
		public static string FileReadAllText(string srcPath, Encoding encoding)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			if (encoding == null)
				throw new ArgumentNullException("encoding");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			// Reading text demands only View, not ReadExecutable or ReadNonExecutable.
			DemandView(srcPath);
			return File.ReadAllText(BXPath.ToPhysicalPath(srcPath), encoding);
		}
		/// <summary>
		/// Opens a text file and returns a reader over its content.
		/// </summary>
		/// <param name="srcPath">Source virtual path of file.</param>
		public static TextReader FileReadToTextReader(string srcPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			DemandView(srcPath);
			// This ignores the configured default encoding. It uses Encoding.Default, which a
			// byte-order mark can override. The caller owns the reader and must dispose it.
			return new StreamReader(BXPath.ToPhysicalPath(srcPath), Encoding.Default, true);
		}
		/// <summary>
		/// Determines whether the specified file exists.
		/// </summary>
		/// <param name="srcPath">Source virtual path.</param>
		/// <returns></returns>
		public static bool FileExists(string srcPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			// Existence checks demand no rights.
			return File.Exists(BXPath.ToPhysicalPath(srcPath));
		}
		/// <summary>
		/// Checks file or folder exists on the path specified.
		/// </summary>
		/// <param name="srcPath">Source virtual path.</param>
		/// <returns>true if path exists; otherwise false.</returns>
		public static bool FileOrDirectoryExists(string srcPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			string pPath = BXPath.ToPhysicalPath(srcPath);
			return File.Exists(pPath) || Directory.Exists(pPath);
		}
		/// <summary>
		/// Creates a directory.
		/// </summary>
		/// <param name="path">Virtual path of target directory.</param>
		public static void DirectoryCreate(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			DemandWriteDirectory(path);
			Directory.CreateDirectory(BXPath.ToPhysicalPath(path));
		}
		/// <summary>
		/// Moves a directory to the new location.
		/// </summary>
		/// <param name="srcPath">Source virtual path of directory.</param>
		/// <param name="dstPath">Target virtual path of directory.</param>
		public static void DirectoryMove(string srcPath, string dstPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			if (dstPath == null)
				throw new ArgumentNullException("dstPath");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			dstPath = BXPath.ToVirtualRelativePath(dstPath);
			// The source must exist, and the target must not be a plain file. A missing target is
			// created, which needs WriteDirectory.
			if (!DirectoryExists(srcPath))
				throw new IOException(string.Format("Source directory ({0}) doesn't exist!", srcPath));
			if (FileExists(dstPath))
				throw new IOException(string.Format("Target not directory but file ({0})!", dstPath));
			if (!DirectoryExists(dstPath))
				DirectoryCreate(dstPath);
			DirectoryInfo dir = new DirectoryInfo(BXPath.ToPhysicalPath(srcPath));
			string srcPathFile;
			string dstPathFile;
			// Each file goes through FileMove, so every file is checked and announced on its own.
			// A denial partway through leaves some files moved and the rest in place.
			foreach (FileInfo file in dir.GetFiles())
			{
				srcPathFile = BXPath.Combine(srcPath, file.Name);
				dstPathFile = BXPath.Combine(dstPath, file.Name);
				FileMove(srcPathFile, dstPathFile);
			}
			foreach (DirectoryInfo subDir in dir.GetDirectories())
				DirectoryMove(BXPath.Combine(srcPath, subDir.Name), BXPath.Combine(dstPath, subDir.Name));
			// Runs last, once files and subfolders have been moved out. A non-recursive delete
			// fails if anything is left.
			DirectoryDelete(srcPath, false);
		}
		/// <summary>
		/// Copies a directory to the new location.
		/// </summary>
		/// <param name="srcPath">Source virtual path of directory.</param>
		/// <param name="dstPath">Target virtual path of directory.</param>
		public static void DirectoryCopy(string srcPath, string dstPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			if (dstPath == null)
				throw new ArgumentNullException("dstPath");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			dstPath = BXPath.ToVirtualRelativePath(dstPath);
			if (!DirectoryExists(srcPath))
				throw new IOException(string.Format("Source directory ({0}) doesn't exist!", srcPath));
			if (FileExists(dstPath))
				throw new IOException(string.Format("Target is not directory but file ({0})!", dstPath));
			if (!DirectoryExists(dstPath))
				DirectoryCreate(dstPath);
			DirectoryInfo dir = new DirectoryInfo(BXPath.ToPhysicalPath(srcPath));
			string srcPathFile;
			string dstPathFile;
			foreach (FileInfo file in dir.GetFiles())
			{
				srcPathFile = BXPath.Combine(srcPath, file.Name);
				dstPathFile = BXPath.Combine(dstPath, file.Name);
				// Uses the non-overwriting copy, so a name that already exists in the target stops
				// the copy with an IOException.
				FileCopy(srcPathFile, dstPathFile);
			}
			foreach (DirectoryInfo subDir in dir.GetDirectories())
				DirectoryCopy(BXPath.Combine(srcPath, subDir.Name), BXPath.Combine(dstPath, subDir.Name));
		}
		/// <summary>
		/// Deletes a directory.
		/// </summary>
		/// <param name="srcPath">Virtual path of target directory.</param>
		/// <param name="recursive">Should I remove subdirectories and files.</param>
		public static void DirectoryDelete(string srcPath, bool recursive)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			srcPath = BXPath.ToVirtualRelativePath(srcPath);
			string pPath = BXPath.ToPhysicalPath(srcPath);
			// The folder's own right is checked before its contents are touched, so when it is
			// denied nothing inside is deleted.
			DemandWriteDirectory(srcPath);
			// Contents are removed first through FileDelete and the recursive call, so every file
			// is checked and announced. Directory.Delete then sees an empty folder.
			if (recursive)
			{
				DirectoryInfo dir = new DirectoryInfo(pPath);
				foreach (FileInfo file in dir.GetFiles())
					FileDelete(BXPath.Combine(srcPath, file.Name));
				foreach (DirectoryInfo subDir in dir.GetDirectories())
					DirectoryDelete(BXPath.Combine(srcPath, subDir.Name), true);
			}
			Directory.Delete(pPath, false);
		}
		/// <summary>
		/// Gets a directories within specified folder.
		/// </summary>
		/// <param name="path">Virtual path of folder to search.</param>
		public static IEnumerable<string> DirectoryGetDirectories(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			DirectoryInfo dir = new DirectoryInfo(BXPath.ToPhysicalPath(path));
			// Folders the user may not List are silently left out rather than causing an error.
			foreach (DirectoryInfo subDir in dir.GetDirectories())
				if (CheckList(BXPath.Combine(path, subDir.Name)))
					yield return subDir.Name;
		}
		/// <summary>
		/// Lists files and directories within specified folder.
		/// </summary>
		/// <param name="path">Virtual path of folder to search.</param>
		/// <param name="listFiles">Should I list files too.</param>
		/// <returns></returns>
		/// <remarks>
		/// <para>Returned DataView will contains following fields: 
		/// name, path, type, file, size, ext, created, edited and accessed.</para>
		/// </remarks>
		public static DataView DirectoryList(string path, bool listFiles)
		{
			return DirectoryList(path, listFiles, null, null);
		}
		/// <summary>
		/// Lists files and directories within specified folder.
		/// </summary>
		/// <param name="path">Virtual path of folder to search.</param>
		/// <param name="listFiles">Should I list files too.</param>
		/// <param name="allowedExtensions">List of allowed extensions separated by ',', '|' or ' '.</param>
		/// <returns></returns>
		/// <remarks>
		/// <para>Returned DataView will contains following fields: 
		/// name, path, type, file, size, ext, created, edited and accessed.</para>
		/// </remarks>
		public static DataView DirectoryList(string path, bool listFiles, string allowedExtensions)
		{
			return DirectoryList(path, listFiles, allowedExtensions, null);
		}
		/// <summary>
		/// Lists files and directories within specified folder.
		/// </summary>
		/// <param name="path">Virtual path of folder to search.</param>
		/// <param name="listFiles">Should I list files too.</param>
		/// <param name="allowedExtensions">List of allowed extensions separated by ',', '|' or ' '.</param>
		/// <param name="fields">Extra fields which must be included near with default ones.</param>
		/// <returns></returns>
		/// <remarks>
		/// <para>Returned DataView always contains following fields: 
		/// name, path, type, file and ext.</para>
		/// <para>Extra fields are:</para>
		/// <list type="bullet">
		///		<item>
		///			<term>size</term>
		///			<description>Size in bytes</description>
		///		</item>
		///		<item>
		///			<term>created</term>
		///			<description>Creation date time</description>
		///		</item>
		///		<item>
		///			<term>edited</term>
		///			<description>Last modify date time</description>
		///		</item>
		///		<item>
		///			<term>accessed</term>
		///			<description>Last access date time</description>
		///		</item>
		/// </list>
		/// <para>If fields is null, all extra fields are included; 
		/// otherwise only the listed ones.</para>
		/// </remarks>
		public static DataView DirectoryList(string path, bool listFiles, string allowedExtensions, string[] fields)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			path = BXPath.ToVirtualRelativePath(path);
			bool flagSize = true;
			bool flagCreated = true;
			bool flagEdited = true;
			bool flagAccessed = true;
			// A null fields list means all optional columns. A non-null but empty list keeps only
			// name, path, type, file and ext.
			if (fields != null)
			{
				flagSize = BXSet.Contains(fields, "size");
				flagCreated = BXSet.Contains(fields, "created");
				flagEdited = BXSet.Contains(fields, "edited");
				flagAccessed = BXSet.Contains(fields, "accessed");
			}
			DataTable table = new DataTable();
			table.Columns.Add("name", typeof(string));
			table.Columns.Add("path", typeof(string));
			table.Columns.Add("type", typeof(string));
			table.Columns.Add("file", typeof(bool));
			if (flagSize)
				table.Columns.Add("size", typeof(long)).DefaultValue = 0;
			table.Columns.Add("ext", typeof(string));
			if (flagCreated)
				table.Columns.Add("created", typeof(DateTime));
			if (flagEdited)
				table.Columns.Add("edited", typeof(DateTime));
			if (flagAccessed)
				table.Columns.Add("accessed", typeof(DateTime));
			// A missing folder gives an empty view with the full schema rather than an error.
			if (!DirectoryExists(path))
				return new DataView(table);
			// Show directories...
			DirectoryInfo dir;
			string dirVirtPath;
			DataRow row;
			foreach (string dirPath in Directory.GetDirectories(BXPath.ToPhysicalPath(path)))
			{
				dir = new DirectoryInfo(dirPath);
				dirVirtPath = string.Empty;
				// A subfolder whose path cannot be mapped back to a virtual path is skipped.
				try { dirVirtPath = BXPath.ToVirtualRelativePath(BXPath.Combine(path, dir.Name)); }
				catch { continue; }
				if (CheckList(dirVirtPath))
				{
					row = table.NewRow();
					row["name"] = dir.Name;
					row["path"] = dirVirtPath;
					row["type"] = "d";
					row["file"] = false;
					if (flagSize)
						row["size"] = 0;
					row["ext"] = string.Empty;
					if (flagCreated)
						row["created"] = dir.CreationTime;
					if (flagEdited)
						row["edited"] = dir.LastWriteTime;
					if (flagAccessed)
						row["accessed"] = dir.LastAccessTime;
					table.Rows.Add(row);
				}
			}
			// Show files
			FileInfo file;
			string fileVirtPath;
			DataRow fileRow;
			if (listFiles)
			{
				string[] allowedExts;
				// Null or empty means no filter, so every listable file is shown.
				if (string.IsNullOrEmpty(allowedExtensions))
				{
					allowedExts = new string[] { };
				}
				else
				{
					// Splits on comma, pipe or space and lower-cases each entry. Each one gets a
					// leading dot, so "JPG|png" becomes ".jpg" and ".png" to match
					// FileInfo.Extension.
					var list = new List<string>(allowedExtensions.Trim().ToLowerInvariant().Split(new char[] { ',', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries));
					// Walks backwards so RemoveAt does not shift entries that are still to be
					// visited.
					for (int i = list.Count - 1; i >= 0; i--)
					{
						list[i] = list[i].Trim();
						if (string.IsNullOrEmpty(list[i])) list.RemoveAt(i);
						else if (!list[i].StartsWith(".")) list[i] = '.' + list[i];
					}
					allowedExts = list.ToArray();
				}
				foreach (string filePath in Directory.GetFiles(BXPath.ToPhysicalPath(path)))
				{
					file = new FileInfo(filePath);
					// Unlike the folder loop, a mapping failure here is not caught and aborts the
					// whole listing.
					fileVirtPath = BXPath.ToVirtualRelativePath(BXPath.Combine(path, file.Name));
					if (CheckList(fileVirtPath))
					{
						// The filter is applied after the List check. Comparison is on the
						// lower-cased extension, dot included.
						if (allowedExts.Length <= 0 || BXSet.Contains(allowedExts, file.Extension.ToLowerInvariant()))
						{
							fileRow = table.NewRow();
							fileRow["name"] = file.Name;
							fileRow["path"] = fileVirtPath;
							fileRow["type"] = "f";
							fileRow["file"] = true;
							if (flagSize)
								fileRow["size"] = file.Length;
							// The ext column drops the dot, so "Photo.JPG" gives "jpg". A file
							// without an extension gives an empty string.
							fileRow["ext"] = (file.Extension.StartsWith(".")) ? file.Extension.Substring(1).ToLowerInvariant() : (file.Extension.ToLowerInvariant());
							if (flagCreated)
								fileRow["created"] = file.CreationTime;
							if (flagEdited)
								fileRow["edited"] = file.LastWriteTime;
							if (flagAccessed)
								fileRow["accessed"] = file.LastAccessTime;
							table.Rows.Add(fileRow);
						}
					}
				}
			}
			return new DataView(table);
		}
		/// <summary>
		/// Determines whether the given path refers to an existing directory on disk.
		/// </summary>
		/// <param name="srcPath">Source virtual path.</param>
		/// <returns></returns>
		public static bool DirectoryExists(string srcPath)
		{
			if (srcPath == null)
				throw new ArgumentNullException("srcPath");
			string pPath = BXPath.ToPhysicalPath(srcPath);
			return Directory.Exists(pPath);
		}
		/// <summary>
		/// Builds the missing chain of folders from the top down, and each level passes
		/// DirectoryCreate's WriteDirectory check.
		/// </summary>
		public static void DirectoryEnsureExists(string path)
		{
			string pPath = BXPath.ToPhysicalPath(path);
			Stack<DirectoryInfo> directoriesInTree = new Stack<DirectoryInfo>();
			// Идём вверх по иерархии, пока не встретим директорию, которая
			// уже существует.
			for (DirectoryInfo dir = new DirectoryInfo(pPath); dir != null; dir = dir.Parent)
			{
				if (dir.Exists)
					break;
				directoriesInTree.Push(dir);
			}
			// Теперь пытаемся создать директорию, начиная с самой верхней,
			// которой не существует.
			while (directoriesInTree.Count > 0)
			{
				// Pops from the stack, so the outermost missing folder is created first. Each full
				// name is turned back into a virtual path, so a folder outside the application
				// would fail there.
				DirectoryCreate(BXPath.ToVirtualRelativePath(directoriesInTree.Pop().FullName));
			}
		}
		#endregion
		#region Content file operation functions
		/// <summary>
		/// Saves the physical .aspx file by virtual path specified.
		/// </summary>
		/// <param name="path">Virtual path of .aspx file.</param>
		/// <param name="content">String content.</param>
		/// <param name="site">Site to which applied to save process.</param>
		public static void SaveAspx(string path, string content, BXSite site)
		{
			SaveAspx(path, content, site, BXConfigurationUtility.DefaultEncoding);
		}
		/// <summary>
		/// Saves the physical .aspx file by virtual path specified.
		/// </summary>
		/// <param name="path">Virtual path of .aspx file.</param>
		/// <param name="content">String content.</param>
		/// <param name="site">Site to which applied to save process.</param>
		/// <param name="encoding">Encoding of saving text.</param>
		public static void SaveAspx(string path, string content, BXSite site, Encoding encoding)
		{
			// Parses the text into a page proxy so the save events below get a structured page,
			// not raw text.
			BXPageProxy page = BXParser.ParseContent(string.Empty, content, ComponentUnserializationMode.Default);
			SaveAspx(path, page, site, encoding);
		}
		/// <summary>
		/// Saves the physical .aspx file by virtual path specified.
		/// </summary>
		/// <param name="path">Virtual path of .aspx file.</param>
		/// <param name="page">Page proxy object.</param>
		/// <param name="site">Site to which applied to save process.</param>
		public static void SaveAspx(string path, BXPageProxy page, BXSite site)
		{
			SaveAspx(path, page, site, BXConfigurationUtility.DefaultEncoding);
		}
		/// <summary>
		/// Saves the physical .aspx file by virtual path specified.
		/// </summary>
		/// <param name="path">Virtual path of .aspx file.</param>
		/// <param name="page">Page proxy object.</param>
		/// <param name="site">Site to which applied to save process.</param>
		/// <param name="encoding">Encoding of saving text.</param>
		public static void SaveAspx(string path, BXPageProxy page, BXSite site, Encoding encoding)
		{
			path = BXPath.ToVirtualRelativePath(path);
			// With no site given, the first site matching the path is used, or the default site
			// when none matches.
			if (site == null)
			{
				var list = BXSite.GetSitesForPath(path);
				site = list.Count > 0 ? list[0] : BXSite.DefaultSite;
			}
			BXCommand cmd = new BXCommand("Nordenex.Main.OnSavePage");
			cmd.Parameters.Add("path", path);
			cmd.Parameters.Add("site", site);
			cmd.Parameters.Add("page", page);
			// Sent before writing so listeners can still change the page. The write then uses
			// page.InnerHtml.
			cmd.Send();
			// The write right is demanded here, after OnSavePage has already gone out. A denied
			// user still triggers that event, but OnAfterSavePage is not sent.
			FileWriteAllText(path, page.InnerHtml, encoding);
			cmd = new BXCommand("Nordenex.Main.OnAfterSavePage");
			cmd.Parameters.Add("path", path);
			cmd.Parameters.Add("site", site);
			cmd.Parameters.Add("page", page);
			cmd.Send();
		}
		#endregion
	}
}
