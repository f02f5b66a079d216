/*
 * Deletes files and directories on disk: either everything under a directory, or only the entries
 * whose names also appear in a second, model directory. The model-driven methods walk the model
 * tree and delete the same relative paths under the source, so files present only in the source
 * stay. Each recursive call passes forced as false, so the garbage-collection pass that forced
 * requests runs only at the top level.
 */
using System;
using System.IO;


namespace Nordenex.IO
{
	internal static class BXFileSystemHelper
	{
		/// <summary>
		/// Example: with the model holding a.txt and sub/b.txt and the source holding a.txt, c.txt
		/// and sub/b.txt, this deletes a.txt and sub/b.txt and removes sub. It keeps c.txt and the
		/// source directory itself.
		/// </summary>
		public static void ClearDirectory(string sourceFullName, string modelFullName, bool forced)
		{
			if (string.IsNullOrEmpty(sourceFullName))
			{
				throw new ArgumentException("Is not defined", "sourceFullName");
			}

			if (string.IsNullOrEmpty(modelFullName))
			{
				throw new ArgumentException("Is not defined", "modelFullName");
			}

			var sourceDirectoryInfo = new DirectoryInfo(sourceFullName);
			var modelDirectoryInfo = new DirectoryInfo(modelFullName);
			if (!sourceDirectoryInfo.Exists || !modelDirectoryInfo.Exists)
			{
				return;
			}

			var modelFiles = modelDirectoryInfo.GetFiles();
			var modelDirectories = modelDirectoryInfo.GetDirectories();
			if (modelFiles.Length == 0 && modelDirectories.Length == 0)
			{
				return;
			}

			foreach (var modelFile in modelFiles)
			{
				var sourceFile = new FileInfo(Path.Combine(sourceDirectoryInfo.FullName, modelFile.Name));
				if (sourceFile.Exists)
				{
					if (forced)
					{
						// Forcing a collection and waiting for finalizers lets unreachable objects
						// release file handles that would otherwise make Delete fail.
						GC.Collect();
						GC.WaitForPendingFinalizers();
					}

					// Clearing attributes removes read-only, which would make Delete throw.
					sourceFile.Attributes = FileAttributes.Normal;
					sourceFile.Delete();
				}
			}

			foreach (var modelDirectory in modelDirectories)
			{
				BXFileSystemHelper.DeleteDirectory(Path.Combine(sourceFullName, modelDirectory.Name), modelDirectory.FullName, false);
			}
		}

		/// <summary>
		/// Unlike ClearDirectory, this ends by deleting the source directory itself.
		/// Directory.Delete is not recursive here, so it throws if the source still holds entries
		/// missing from the model. An empty model returns early and leaves the source in place.
		/// </summary>
		public static void DeleteDirectory(string sourceFullName, string modelFullName, bool forced)
		{
			if (string.IsNullOrEmpty(sourceFullName))
			{
				throw new ArgumentException("Is not defined", "sourceFullName");
			}

			if (string.IsNullOrEmpty(modelFullName))
			{
				throw new ArgumentException("Is not defined", "modelFullName");
			}

			var sourceDirectoryInfo = new DirectoryInfo(sourceFullName);
			var modelDirectoryInfo = new DirectoryInfo(modelFullName);
			if (!sourceDirectoryInfo.Exists || !modelDirectoryInfo.Exists)
			{
				return;
			}

			var modelFiles = modelDirectoryInfo.GetFiles();
			var modelDirectories = modelDirectoryInfo.GetDirectories();
			if (modelFiles.Length == 0 && modelDirectories.Length == 0)
			{
				return;
			}

			foreach (var modelFile in modelFiles)
			{
				var sourceFile = new FileInfo(Path.Combine(sourceDirectoryInfo.FullName, modelFile.Name));
				if (sourceFile.Exists)
				{
					if (forced)
					{
						GC.Collect();
						GC.WaitForPendingFinalizers();
					}

					sourceFile.Attributes = FileAttributes.Normal;
					sourceFile.Delete();
				}
			}

			foreach (var modelDirectory in modelDirectories)
			{
				BXFileSystemHelper.DeleteDirectory(Path.Combine(sourceFullName, modelDirectory.Name), modelDirectory.FullName, false);
			}

			if (forced)
			{
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}
			Directory.Delete(sourceFullName);
		}

		public static void DeleteDirectory(string sourceFullName, bool forced)
		{
			if (string.IsNullOrEmpty(sourceFullName))
			{
				throw new ArgumentException("Is not defined", "sourceFullName");
			}

			var sourceDirectoryInfo = new DirectoryInfo(sourceFullName);
			if (!sourceDirectoryInfo.Exists)
			{
				return;
			}

			var sourceFiles = sourceDirectoryInfo.GetFiles();
			var sourceDirectories = sourceDirectoryInfo.GetDirectories();
			// An empty directory is removed at once, without the forced collection.
			if (sourceFiles.Length == 0 && sourceDirectories.Length == 0)
			{
				Directory.Delete(sourceFullName);
				return;
			}

			for (int i = 0; i < sourceFiles.Length; i++)
			{
				FileInfo sourceFile = sourceFiles[i];
				if (sourceFile.Exists)
				{
					if (forced)
					{
						GC.Collect();
						GC.WaitForPendingFinalizers();
					}

					sourceFile.Attributes = FileAttributes.Normal;
					sourceFile.Delete();
				}
			}

			for (int i = 0; i < sourceDirectories.Length; i++)
			{
				// Subdirectories are emptied and removed bottom-up before their parent.
				BXFileSystemHelper.DeleteDirectory(sourceDirectories[i].FullName, false);
			}

			if (forced)
			{
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}
			Directory.Delete(sourceFullName);
		}

		/// <summary>
		/// Removes matching files through the whole tree but removes no directories. It has no
		/// argument checks, so a null or empty path fails in the DirectoryInfo constructor. The
		/// forced collection runs once before any deletion rather than once per file.
		/// </summary>
		public static void DeleteFiles(string sourceFullName, string modelFullName, bool forced)
		{
			var sourceDirectoryInfo = new DirectoryInfo(sourceFullName);
			var modelDirectoryInfo = new DirectoryInfo(modelFullName);
			if (!sourceDirectoryInfo.Exists || !modelDirectoryInfo.Exists)
			{
				return;
			}

			if (forced)
			{
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}

			foreach (var modelFile in modelDirectoryInfo.GetFiles())
			{
				var sourceFile = new FileInfo(Path.Combine(sourceDirectoryInfo.FullName, modelFile.Name));
				if (sourceFile.Exists)
				{
					sourceFile.Attributes = FileAttributes.Normal;
					sourceFile.Delete();
				}
			}

			foreach (var modelDirectory in modelDirectoryInfo.GetDirectories())
			{
				BXFileSystemHelper.DeleteFiles(Path.Combine(sourceFullName, modelDirectory.Name), modelDirectory.FullName, false);
			}
		}
	}
}
