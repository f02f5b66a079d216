/*
 * Install-time helpers that copy or walk a directory tree with rule-based filtering and compute
 * the order in which modules are installed. The private recursive CopyDirectory and ProcessFiles
 * overloads share one filtering scheme. Folder rules are tested against each directory's
 * slash-separated path relative to the starting directory, and file rules against each file's
 * relative path. Rules apply in list order, and the last matching rule decides. The public
 * overloads map virtual paths and start the recursion with an empty relative path.
 * BuildInstallOrder lists module folders, then expands each module's version dependencies depth
 * first with a shared cache of allowed modules, so dependencies come before the modules that need
 * them.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Nordenex.Activation;
using Nordenex.IO;
using Nordenex.Modules;

namespace Nordenex.Install
{
	public static class BXInstallHelper
	{
		/// <summary>
		/// The folder decision is made first. An excluded folder returns before its subfolders are
		/// visited, so nothing beneath it is copied. An included folder passes its overwrite
		/// setting to its own files only, because each recursive call restarts from include=true
		/// and overwrite=true.
		/// </summary>
		private static void CopyDirectory(DirectoryInfo sourceDir, String destinationPath, string relativePath, IEnumerable<BXInstallHelperFileRule> rules)
		{
			bool overwriteDefault = true;

			if ( rules != null )
			{
				bool include = true;

				foreach ( BXInstallHelperFileRule rule in rules )
				{
					if ( rule == null )
						continue;

					if ( rule.Folder )
					{
						// A rule that would not change the current state is skipped without
						// running its regex. This does not change the outcome, since the last
						// matching rule still decides.
						if ( (rule.Include != include) || (rule.Overwrite != overwriteDefault) )
						{
							// A folder rule without a regex matches every folder. The root is
							// tested with an empty path, so a pattern such as "^cache" never
							// matches the root.
							if ( String.IsNullOrEmpty(rule.Regex) || Regex.IsMatch(relativePath, rule.Regex, RegexOptions.IgnoreCase) )
							{
								include = rule.Include;
								overwriteDefault = rule.Overwrite;
							}
						}
					}
				}

				if ( !include )
					return;
			}

			{
				bool haveToCreateDestDir = true;
				
				// process files in current directory
				FileInfo[] srcFiles = sourceDir.GetFiles();

				foreach ( FileInfo srcFile in srcFiles )
				{
					// Each file starts from its folder's overwrite setting and may then be changed
					// by file rules. Example: rules [exclude "\.log$", include "keep\.log$"] on
					// "logs/keep.log" set include to false, then back to true, so the file is
					// copied.
					bool overwrite = overwriteDefault;

					if ( rules != null )
					{
						bool include = true;
						string relativeFileName = null;

						foreach ( BXInstallHelperFileRule rule in rules )
						{
							if ( rule == null )
								continue;

							if ( !rule.Folder )
							{
								if ( (rule.Include != include) || (rule.Overwrite != overwrite) )
								{
									if ( String.IsNullOrEmpty(rule.Regex) )
									{
										include = rule.Include;
										overwrite = rule.Overwrite;
									}
									else
									{
										// Built lazily, only when a file rule actually needs a
										// regex test; root files use the bare name.
										if ( relativeFileName == null )
											relativeFileName = String.IsNullOrEmpty(relativePath) ? srcFile.Name : (relativePath + '/' + srcFile.Name);

										if ( Regex.IsMatch(relativeFileName, rule.Regex, RegexOptions.IgnoreCase) )
										{
											include = rule.Include;
											overwrite = rule.Overwrite;
										}
									}
								}
							}
						}

						if ( !include )
							continue;
					}

					// create destination folder on first file to copy
					if ( haveToCreateDestDir )
					{
						Directory.CreateDirectory(destinationPath);
						haveToCreateDestDir = false;
					}

					// copy file, if it does not exist or overwrite is set to true
					string destFileName = Path.Combine(destinationPath, srcFile.Name);

					// When overwrite is off, an existing target is kept; otherwise the copy
					// replaces it.
					if ( overwrite || !File.Exists(destFileName) )
						srcFile.CopyTo(destFileName, true);
				}
			}

			// recursive call for each subdirectory
			DirectoryInfo[] subDirs = sourceDir.GetDirectories();

			foreach ( DirectoryInfo subDir in subDirs )
				CopyDirectory(subDir, Path.Combine(destinationPath, subDir.Name), (String.IsNullOrEmpty(relativePath) ? subDir.Name : relativePath + '/' + subDir.Name), rules);
		}

		/// <summary>
		/// Applies the same rule scheme as CopyDirectory, but only Include matters, and each kept
		/// file is passed to processor with its relative path. An excluded folder skips its whole
		/// subtree.
		/// </summary>
		private static void ProcessFiles(DirectoryInfo dir, string relativePath, BXInstallHelperFileProcessor processor, IEnumerable<BXInstallHelperFileRule> rules)
		{
			if ( rules != null )
			{
				bool include = true;

				foreach ( BXInstallHelperFileRule rule in rules )
				{
					if ( rule == null )
						continue;

					if ( rule.Folder && (rule.Include != include) )
					{
						if ( String.IsNullOrEmpty(rule.Regex) || Regex.IsMatch(relativePath, rule.Regex, RegexOptions.IgnoreCase) )
							include = rule.Include;
					}
				}

				if ( !include )
					return;
			}

			// process files in current directory
			FileInfo[] files = dir.GetFiles();

			foreach ( FileInfo file in files )
			{
				string relativeFileName = null;

				if ( rules != null )
				{
					bool include = true;

					foreach ( BXInstallHelperFileRule rule in rules )
					{
						if ( rule == null )
							continue;

						if ( !rule.Folder && (rule.Include != include) )
						{
							if ( String.IsNullOrEmpty(rule.Regex) )
							{
								include = rule.Include;
							}
							else
							{
								if ( relativeFileName == null )
									relativeFileName = String.IsNullOrEmpty(relativePath) ? file.Name : (relativePath + '/' + file.Name);

								if ( Regex.IsMatch(relativeFileName, rule.Regex, RegexOptions.IgnoreCase) )
									include = rule.Include;
							}
						}
					}
					
					if ( !include )
						continue;
				}

				// Falls back to building the relative name when no regex rule forced it earlier,
				// so the processor always receives the slash-separated path.
				processor(file, relativeFileName ?? (String.IsNullOrEmpty(relativePath) ? file.Name : (relativePath + '/' + file.Name)));
			}

			// recursive call for each subdirectory
			DirectoryInfo[] subDirs = dir.GetDirectories();

			foreach ( DirectoryInfo subDir in subDirs )
				ProcessFiles(subDir, String.IsNullOrEmpty(relativePath) ? subDir.Name : (relativePath + '/' + subDir.Name), processor, rules);
		}

		/// <summary>
		/// Cancellable variant: false from the processor stops the whole walk, including parent
		/// levels, and is returned up the recursion. An excluded folder returns true, so its
		/// siblings are still processed.
		/// </summary>
		private static bool ProcessFiles(DirectoryInfo dir, string relativePath, BXInstallHelperFileProcessorCancel processor, IEnumerable<BXInstallHelperFileRule> rules)
		{
			if ( rules != null )
			{
				bool include = true;

				foreach ( BXInstallHelperFileRule rule in rules )
				{
					if ( rule == null )
						continue;

					if ( rule.Folder && (rule.Include != include) )
					{
						if ( String.IsNullOrEmpty(rule.Regex) || Regex.IsMatch(relativePath, rule.Regex, RegexOptions.IgnoreCase) )
							include = rule.Include;
					}
				}

				if ( !include )
					return true;
			}

			// process files in current directory
			FileInfo[] files = dir.GetFiles();

			foreach ( FileInfo file in files )
			{
				string relativeFileName = null;

				if ( rules != null )
				{
					bool include = true;

					foreach ( BXInstallHelperFileRule rule in rules )
					{
						if ( rule == null )
							continue;

						if ( !rule.Folder && (rule.Include != include) )
						{
							if ( String.IsNullOrEmpty(rule.Regex) )
							{
								include = rule.Include;
							}
							else
							{
								if ( relativeFileName == null )
									relativeFileName = String.IsNullOrEmpty(relativePath) ? file.Name : (relativePath + '/' + file.Name);

								if ( Regex.IsMatch(relativeFileName, rule.Regex, RegexOptions.IgnoreCase) )
									include = rule.Include;
							}
						}
					}

					if ( !include )
						continue;
				}

				if ( !processor(file, relativeFileName ?? (String.IsNullOrEmpty(relativePath) ? file.Name : (relativePath + '/' + file.Name))) )
					return false;
			}

			// recursive call for each subdirectory
			DirectoryInfo[] subDirs = dir.GetDirectories();

			foreach ( DirectoryInfo subDir in subDirs )
			{
				if ( !ProcessFiles(subDir, String.IsNullOrEmpty(relativePath) ? subDir.Name : (relativePath + '/' + subDir.Name), processor, rules) )
					return false;
			}

			return true;
		}

		/// <summary>
		/// Candidate modules are subfolders of the modules directory that contain module.config and
		/// pass the license check; "main" is skipped. Names are lower-cased so that they match the
		/// lower-cased dependency ids used later.
		/// </summary>
		private static List<string> ListModules()
		{
			var res = new List<string>();

			// list all modules' folders
			var dirNordenexModules = new DirectoryInfo(BXPath.MapPath("~/nordenex/modules"));

			foreach ( DirectoryInfo dirModule in dirNordenexModules.GetDirectories() )
			{
				if ( string.Equals(dirModule.Name, "main", StringComparison.InvariantCultureIgnoreCase) )
					continue;

				string moduleKernel = Path.Combine(dirModule.FullName, "module.config");

				if ( !File.Exists(moduleKernel) )
					continue;

				if ( LicenseManager.IsViolating(dirModule.Name) )
					continue;

				res.Add(dirModule.Name.ToLowerInvariant());
			}

			return res;
		}

		/// <summary>
		/// Memoized in allowed. A module is allowed when its license check passes and every version
		/// dependency is allowed in turn, so a module with any disallowed dependency is itself
		/// disallowed.
		/// </summary>
		private static bool CheckAllowed(String module, Dictionary<String, bool> allowed)
		{
			bool result;

			if ( allowed.TryGetValue(module, out result) )
				return result;

			result = !LicenseManager.IsViolating(module);

			if ( result )
			{
				var moduleConfig = new BXModuleConfig(Path.Combine(Path.Combine(BXPath.MapPath("~/nordenex/modules"), module), "module.config"));

				// Only version dependencies take part. Other dependency kinds are ignored both
				// here and in ExpandDependencies.
				foreach ( BXModuleDependency dependency in moduleConfig.Dependencies )
				{
					var vDep = dependency as BXModuleVersionDependency;

					if ( vDep == null )
						continue;

					result = CheckAllowed(vDep.ModuleId.ToLowerInvariant(), allowed);

					if ( !result )
						break;
				}
			}

			return allowed[module] = result;
		}

		/// <summary>
		/// Post-order depth-first walk that adds each allowed module after its dependencies.
		/// Example: if "blog" depends on "forum", the order becomes forum, then blog. Modules
		/// already listed are skipped, so each appears once.
		/// </summary>
		private static void ExpandDependencies(String module, List<String> installOrder, Dictionary<String, bool> allowed)
		{
			if ( installOrder.Contains(module) )
				return;

			if ( !CheckAllowed(module, allowed) )
				return;

			var moduleConfig = new BXModuleConfig(Path.Combine(Path.Combine(BXPath.MapPath("~/nordenex/modules"), module), "module.config"));

			foreach ( BXModuleDependency dependency in moduleConfig.Dependencies )
			{
				var vDep = dependency as BXModuleVersionDependency;

				if ( vDep == null )
					continue;

				// Dependencies outside the listed candidates are still expanded and added when
				// they are allowed.
				ExpandDependencies(vDep.ModuleId.ToLowerInvariant(), installOrder, allowed);
			}

			if ( !installOrder.Contains(module) )
				installOrder.Add(module);
		}

		#region Public methods

		/// <summary>
		/// Accepts three letters or digits, a dash, two letters, an optional dash, then 12 to 18
		/// letters or digits, in any letter case. A null or empty key is rejected without running
		/// the regex.
		/// </summary>
		public static bool CheckKey(String key)
		{
			return (!String.IsNullOrEmpty(key) && Regex.IsMatch(key, @"^[A-Z0-9]{3}-[A-Z]{2}-?[A-Z0-9]{12,18}$", RegexOptions.IgnoreCase));
		}

		/// <summary>
		/// A missing source directory makes this a silent no-op; the destination is created only as
		/// files get copied.
		/// </summary>
		public static void CopyDirectory(String sourceVirtualPath, String destinationVirtualPath, IEnumerable<BXInstallHelperFileRule> rules)
		{
			DirectoryInfo sourceDir = new DirectoryInfo(BXPath.MapPath(sourceVirtualPath));

			if ( !sourceDir.Exists )
				return;

			CopyDirectory(sourceDir, BXPath.MapPath(destinationVirtualPath), "", rules);
		}

		public static void ProcessFiles(String directoryVirtualPath, BXInstallHelperFileProcessor processor, IEnumerable<BXInstallHelperFileRule> rules)
		{
			if ( processor == null )
				return;

			DirectoryInfo directory = new DirectoryInfo(BXPath.MapPath(directoryVirtualPath));

			if ( !directory.Exists )
				return;

			ProcessFiles(directory, "", processor, rules);
		}

		public static bool ProcessFiles(String directoryVirtualPath, BXInstallHelperFileProcessorCancel processor, IEnumerable<BXInstallHelperFileRule> rules)
		{
			// A null processor or a missing directory counts as completed, not cancelled.
			if ( processor == null )
				return true;

			DirectoryInfo directory = new DirectoryInfo(BXPath.MapPath(directoryVirtualPath));

			if ( !directory.Exists )
				return true;

			return ProcessFiles(directory, "", processor, rules);
		}

		public static List<String> BuildInstallOrder()
		{
			// The cache is shared across all modules, so each module's license and dependency
			// check runs at most once per build.
			var installModules = ListModules();
			var installOrder = new List<String>(installModules.Count);
			var allowed = new Dictionary<String, bool>();

			foreach ( string module in installModules )
				ExpandDependencies(module, installOrder, allowed);

			// "main" can enter the order as a dependency of other modules and is removed here, so
			// the result never contains it.
			installOrder.Remove("main");
			return installOrder;
		}

		#endregion
	}

	/// <summary>
	/// A new rule has Overwrite true but Include false and Folder false. A rule with only a regex
	/// set therefore excludes the files it matches, and one with no regex excludes every file.
	/// </summary>
	public class BXInstallHelperFileRule
	{
		public BXInstallHelperFileRule()
		{
			this.Overwrite = true;
		}

		public String Regex { get; set; }

		public Boolean Folder { get; set; }

		public Boolean Include { get; set; }

		public Boolean Overwrite { get; set; }
	}
}
