/*
 * Installs and removes one module that lives under ~/nordenex/modules/{id}/, in four phases:
 * database scripts, files, data and events. ForceInstall runs the selected phases in the order
 * database, files, data, events, and ForceUninstall runs them backwards, events first and database
 * last. The database phases run the module's install*.sql or uninstall*.sql scripts batch by batch
 * inside a transaction. The file phases copy the module's install\system and install\public trees
 * into the site and later delete them. Every copy and SQL step appends start, progress, end and
 * failure entries to the shared InstallerInfo log. The phase methods are virtual, and each install
 * method refuses to run while the license manager reports a violation for the module.
 */
using System;
using System.IO;
using System.Data;
using System.Xml;
using System.Web;
using System.Web.Hosting;
using System.Reflection;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.Configuration;
using System.Collections.Generic;

using System.Text.RegularExpressions;

using Nordenex.IO;
using Nordenex.Main;
using Nordenex.Services;
using Nordenex.DataLayer;
using Nordenex.Configuration;

namespace Nordenex.Modules
{
	public class BXModuleInstaller
	{
		private string sitePath;
		private BXModule module;
		private string moduleId;
		/// <summary>
		/// Log shared by every copy and SQL step; callers read it through InstallerInfo after a
		/// run.
		/// </summary>
		private BXModuleInstallerInfo installerInfo;
		private bool installError;

		/// <summary>
		/// Fails at once with ArgumentException when the module's folder does not exist, so every
		/// path later built from ModulePath points into an existing module directory.
		/// </summary>
		public BXModuleInstaller(BXModule module)
		{
			if (module == null)
				throw new ArgumentNullException("moduleId");
			this.module = module;
			this.moduleId = module.ModuleId;
			installerInfo = new BXModuleInstallerInfo();
			string pathToCheck = BXPath.ToPhysicalPath(String.Format("~/nordenex/modules/{0}/",moduleId));
			if (!Directory.Exists(pathToCheck))
				throw new ArgumentException(String.Format("'{0}' module is not found", moduleId));
		}

		/// <summary>
		/// Recomputed on each call from ModuleId; it is the same folder the constructor checked.
		/// </summary>
		public string ModulePath
		{
			get { return BXPath.ToPhysicalPath(String.Format("~/nordenex/modules/{0}/", this.ModuleId)); }
		}

		public string ModuleId
		{
			get { return moduleId; }
		}

		public BXModule Module
		{
			get
			{
				return module;
			}
		}

		public BXModuleInstallerInfo InstallerInfo
		{
			get { return installerInfo; }
		}
		
		#region Helpers
		/// <summary>
		/// Force install the module
		/// </summary>
		/// <param name="options">Installation options</param>
		/// <param name="install">Actually installed options</param>
		internal void ForceInstall(BXModuleInstallOptions options, ref BXModuleInstallOptions install)
		{
			// Checked once before any phase starts; the individual install methods repeat the same
			// check when they are called directly.
			if (Nordenex.Activation.LicenseManager.IsViolating(ModuleId))
			{
				throw new InvalidOperationException(string.Format(
					BXMain.GetModuleMessage("Modules", "Error.ModuleViolatesLicense"),
					BXLoc.GetModuleMessage(ModuleId, "Module.Name", true) ?? ModuleId));
			}

			install |= BXModuleInstallOptions.Database;
			if ((options & BXModuleInstallOptions.Database) == BXModuleInstallOptions.Database)
			{
				InstallDB();
			}
			install |= BXModuleInstallOptions.Files;
			if ((options & BXModuleInstallOptions.Files) == BXModuleInstallOptions.Files)
			{
				InstallFiles();
			}
			install |= BXModuleInstallOptions.Data;
			if ((options & BXModuleInstallOptions.Data) == BXModuleInstallOptions.Data)
			{
				InstallData();
			}
			install |= BXModuleInstallOptions.Events;
			if ((options & BXModuleInstallOptions.Events) == BXModuleInstallOptions.Events)
			{
				InstallEvents();
			}
		}

		/// <summary>
		/// Force Uninstall the module
		/// </summary>
		/// <param name="options">ModuleInstallOptions to be Uninstalled</param>
		internal void ForceUninstall(BXModuleInstallOptions options)
		{
			// Reverse of the install order, so the b_File cleanup and uninstall scripts in
			// UninstallDB run only after events, data and files are gone.
			if ((options & BXModuleInstallOptions.Events) == BXModuleInstallOptions.Events)
			{
				UninstallEvents();
			}
			if ((options & BXModuleInstallOptions.Data) == BXModuleInstallOptions.Data)
			{
				UninstallData();
			}
			if ((options & BXModuleInstallOptions.Files) == BXModuleInstallOptions.Files)
			{
				UninstallFiles();
			}
			if ((options & BXModuleInstallOptions.Database) == BXModuleInstallOptions.Database)
			{
				UninstallDB();
			}
    	}
		
		/// <summary>
		/// Copies every file under the module-relative source folder into destinationPath and keeps
		/// each file's subfolder. Example: with install\system as the source, the file
		/// &lt;module&gt;\install\system\admin\x.aspx gives filesDir admin and lands at
		/// destinationPath\admin\x.aspx, overwriting any existing copy.
		/// </summary>
		protected void CopyModuleFiles(string relativeSourcePath, string destinationPath)
		{
			this.InstallerInfo.AddStart("Start copying files from " + relativeSourcePath + " to " + destinationPath);
			DirectoryInfo directoryInfo = new DirectoryInfo(Path.Combine(this.ModulePath, relativeSourcePath.Trim('\\', '/')));
			// A module without this folder is skipped silently; the start entry is logged but no
			// end entry.
			if (!directoryInfo.Exists)
			{
				return;
			}
			foreach (FileInfo fileInfo in directoryInfo.GetFiles("*", SearchOption.AllDirectories))
			{
				try
				{
					// Strips the source root from the file's folder to get the relative subfolder;
					// a file directly in the root gives an empty string, and Path.Combine then
					// returns destinationPath itself.
					string filesDir = fileInfo.Directory.FullName.Substring(directoryInfo.FullName.Length).Trim('\\', '/');
					this.InstallerInfo.AddInfo("Copying " + fileInfo.Name);

					// Clears attributes such as read-only on the source file before it is copied.
					File.SetAttributes(fileInfo.FullName, FileAttributes.Normal);
					
					string destFilePath = Path.Combine(destinationPath, filesDir);
					BXDirectory.EnsureDirectoryExists(destFilePath);

					fileInfo.CopyTo(Path.Combine(destFilePath, fileInfo.Name), true);
				}
				catch (Exception exception)
				{
					// The failure is logged and then rethrown, which ends the loop, so files after
					// the failing one are not copied.
					this.InstallerInfo.AddFailure(exception);
					throw exception;
				}
			}
			this.InstallerInfo.AddEnd("Finish copying files from " + relativeSourcePath + " to " + destinationPath);
		}

		public virtual void InstallFiles()
		{
			if (Nordenex.Activation.LicenseManager.IsViolating(ModuleId))
			{
				throw new InvalidOperationException(string.Format(
					BXMain.GetModuleMessage("Modules", "Error.ModuleViolatesLicense"),
					BXLoc.GetModuleMessage(ModuleId, "Module.Name", true) ?? ModuleId));
			}

			// System files go under ~/nordenex/ and public files under the site root.
			this.CopyModuleFiles(@"install\system", BXPath.MapPath("~/nordenex/"));
			this.CopyModuleFiles(@"install\public", BXPath.MapPath("~"));
		}

		/// <summary>
		/// Walks the source tree at fromDir/path and deletes same-named files under toDir/path,
		/// recursing into every subfolder. It returns at once when either side is absent, so a
		/// target branch that is already gone simply ends the walk there.
		/// </summary>
		internal static void DeleteModuleFiles(string fromDir, string toDir, string path, string[] atomicDirs)
		{
			DirectoryInfo fSource = new DirectoryInfo(Path.Combine(fromDir, path));
			DirectoryInfo fDest = new DirectoryInfo(Path.Combine(toDir, path));
			if (!fSource.Exists || !fDest.Exists)
			{
				return;
			}
			foreach (FileInfo fileInfo in fSource.GetFiles())
			{
				FileInfo fFile = new FileInfo(Path.Combine(fDest.FullName, fileInfo.Name));
				if (fFile.Exists)
				{
					// Resetting the attributes lets read-only files be deleted.
					fFile.Attributes = FileAttributes.Normal;
					fFile.Delete();
				}

			}
			foreach (DirectoryInfo directoryInfo in fSource.GetDirectories())
			{
				if (atomicDirs != null) 
				{
					foreach (string atomicDir in atomicDirs)
					{
						// Each pattern is a regex tested against the path relative to both roots,
						// for example js\mymodule while path is js. A match deletes the whole
						// target folder, including files the module never shipped.
						if (Regex.IsMatch(Path.Combine(path, directoryInfo.Name), atomicDir)) 
						{
							DirectoryInfo dir = new DirectoryInfo( Path.Combine(fDest.FullName, directoryInfo.Name) );
							if (dir.Exists)
							{
								dir.Delete(true);
							}
						}
					}
				}
				// Recursion still runs after an atomic delete, but it returns immediately because
				// the target folder no longer exists.
				DeleteModuleFiles(fromDir, toDir, Path.Combine(path, directoryInfo.Name), atomicDirs);
			}
		}
		/// <summary>
		/// Deletes the folders named after ModuleId under admin\controls, controls, handlers and
		/// js. It then clears components\nordenex and customtypes and deletes files, passing the
		/// matching folder from the module's install\system tree alongside each installed folder.
		/// </summary>
		public virtual void UninstallFiles()
		{
			this.InstallerInfo.AddStart("Start files");

			string nordenexDir = HostingEnvironment.MapPath("~/nordenex/");
			string nordenexSourcePath = Path.Combine(ModulePath, @"install\system\");

			BXFileSystemHelper.DeleteDirectory(Path.Combine(nordenexDir, @"admin\controls\" + ModuleId + @"\"), true);
			BXFileSystemHelper.DeleteDirectory(Path.Combine(nordenexDir, @"controls\" + ModuleId+@"\"), true);
			BXFileSystemHelper.DeleteDirectory(Path.Combine(nordenexDir, @"handlers\" + ModuleId + @"\"), true);
			BXFileSystemHelper.DeleteDirectory(Path.Combine(nordenexDir, @"js\" + ModuleId + @"\"), true);

			BXFileSystemHelper.ClearDirectory(Path.Combine(nordenexDir, @"components\nordenex\"),
				Path.Combine(nordenexSourcePath, @"components\nordenex\"),
				true);

			BXFileSystemHelper.ClearDirectory(Path.Combine(nordenexDir, @"customtypes\"),
				Path.Combine(nordenexSourcePath, @"customtypes\"),
				true);

			BXFileSystemHelper.DeleteFiles(nordenexDir, nordenexSourcePath, true);

			this.InstallerInfo.AddEnd("Finish files");
		}

		public virtual void InstallDB()
		{
			if (Nordenex.Activation.LicenseManager.IsViolating(ModuleId))
			{
				throw new InvalidOperationException(string.Format(
					BXMain.GetModuleMessage("Modules", "Error.ModuleViolatesLicense"),
					BXLoc.GetModuleMessage(ModuleId, "Module.Name", true) ?? ModuleId));
			}
			// Runs every install*.sql in install\db in sorted name order; see ExecuteModuleSql.
			this.ExecuteModuleSql(@"install\db", "install*.sql");
		}
		public virtual void UninstallDB()
		{
			// Removes the file records whose owner is this module, before the module's own
			// uninstall scripts run (main's scripts drop b_File itself).
			using (BXSqlCommand command = new BXSqlCommand(
				String.Format("DELETE FROM [{0}] WHERE [{1}] = @moduleId", 
					BXEntity<BXFile, BXFileCollection, BXFile.Scheme>.Fields.FieldsTable,
					BXEntity<BXFile, BXFileCollection, BXFile.Scheme>.Fields.OwnerModuleId.Name),
				CommandType.Text))
			{
				// The module id is bound as a parameter, while the table and column names come
				// from the BXFile entity scheme.
				command.Parameters.AddWithValue("@moduleId", ModuleId);
				command.ExecuteNonQuery();
			}

			this.ExecuteModuleSql(@"install\db", "uninstall*.sql");
		}

		/// <summary>
		/// Resolves relativePath under ModulePath with the platform separator, then runs each
		/// matching script in sorted name order, so install_01.sql runs before install_02.sql. A
		/// folder that does not exist logs start and end and runs nothing.
		/// </summary>
		protected void ExecuteModuleSql(string relativePath, string searchPattern)
		{
			this.InstallerInfo.AddStart("Start SQL");
			string installPath = Path.Combine(ModulePath, relativePath.Replace('\\', Path.DirectorySeparatorChar));

			if (Directory.Exists(installPath))
			{
				string[] files = Directory.GetFiles(installPath, searchPattern);
				Array.Sort(files);
				foreach (string file in files)
				{
					// Directory.GetFiles returns full paths, and Path.Combine with a rooted second
					// argument returns that argument unchanged, so each script's own path is
					// passed on.
					this.ExecuteSqlScript(Path.Combine(installPath, file));
				}
			}
			this.InstallerInfo.AddEnd("Finish SQL");
		}

		/// <summary>
		/// Runs one script as GO-separated batches inside a single transaction: either every batch
		/// commits, or the first failure rolls the transaction back and the error propagates.
		/// </summary>
		protected void ExecuteSqlScript(string path)
		{
			this.InstallerInfo.AddStart("Start executing " + path);
			if (!File.Exists(path))
			{
				throw new FileNotFoundException(path);
			}

			string sqlScriptText = File.ReadAllText(path);

			using (BXSqlTransaction tran = new BXSqlTransaction())
			using (BXSqlCommand command2 = new BXSqlCommand().InTransaction(tran))
			{
				// GO must stand alone on its line, in any letter case, with only trailing
				// whitespace. Example: CREATE TABLE, then a line GO, then INSERT, then a final
				// line go splits into two statements and one empty piece, and the blank check
				// below skips that piece.
				Regex reg = new Regex(@"^GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);

				string[] sqlScriptsToExecute = reg.Split(sqlScriptText);
				try
				{
					foreach (string sql in sqlScriptsToExecute)
					{
						if (sql.Trim().Length>0)
						{
							command2.CommandText = sql;
							command2.ExecuteNonQuery();
						}
					}

					tran.Commit();
				}
				catch
				{
					// case when connection closed
					try
					{
						// Rollback can itself throw, for instance after the connection has
						// dropped. That error is swallowed, so the exception from the failing
						// batch is the one that reaches the caller.
						tran.Rollback();
					}
					catch {}
					throw;
				}
			}
			this.InstallerInfo.AddEnd("Finish executing " + path);
		}

		/// <summary>
		/// Only the license check is done here; a derived installer supplies any data steps.
		/// </summary>
		public virtual void InstallData()
		{
			if (Nordenex.Activation.LicenseManager.IsViolating(ModuleId))
			{
				throw new InvalidOperationException(string.Format(
					BXMain.GetModuleMessage("Modules", "Error.ModuleViolatesLicense"),
					BXLoc.GetModuleMessage(ModuleId, "Module.Name", true) ?? ModuleId));
			}
		}

		public virtual void UninstallData()
		{

		}
		public virtual void InstallEvents()
		{
			if (Nordenex.Activation.LicenseManager.IsViolating(ModuleId))
			{
				throw new InvalidOperationException(string.Format(
					BXMain.GetModuleMessage("Modules", "Error.ModuleViolatesLicense"),
					BXLoc.GetModuleMessage(ModuleId, "Module.Name", true) ?? ModuleId));
			}
		}
		public virtual void UninstallEvents()
		{

		}

		/// <summary>
		/// Base implementation for override classes
		/// </summary>
		/// <param name="webConfig"></param>
		/// <returns>Always <code>false</code></returns>
		public virtual bool InstallAppConfiguration(XmlDocument webConfig)
		{
			if (Nordenex.Activation.LicenseManager.IsViolating(ModuleId))
			{
				throw new InvalidOperationException(string.Format(
					BXMain.GetModuleMessage("Modules", "Error.ModuleViolatesLicense"),
					BXLoc.GetModuleMessage(ModuleId, "Module.Name", true) ?? ModuleId));
			}

			return false;
		}
		/// <summary>
		/// Empty implementation for override classes
		/// </summary>
		/// <param name="webConfig"></param>
		/// <returns>Always <code>false</code></returns>
		public virtual bool UninstallAppConfiguration(XmlDocument webConfig)
		{
			return false;
		}
		#endregion

	}
}
