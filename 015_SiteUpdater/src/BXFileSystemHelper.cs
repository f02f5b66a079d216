using System;
using System.IO;
using System.Threading;

namespace SiteUpdater
{
	internal static class BXFileSystemHelper
	{
		/// <summary>
		/// Deletes from the source folder every file and subfolder whose name appears at the top of
		/// the model folder, leaving other entries and the source folder itself in place. Files are
		/// matched by name only, while each matching subfolder is pruned recursively against its
		/// model counterpart. Attempts are fixed at 10 retries with 1000 ms between them.
		/// </summary>
		public static void ClearDirectory(string sourceFullName, string modelFullName, bool forced)
		{
			if (string.IsNullOrEmpty(sourceFullName))
				throw new ArgumentException("Is not defined", "sourceFullName");
			if (string.IsNullOrEmpty(modelFullName))
				throw new ArgumentException("Is not defined", "modelFullName");

			var sourceInfo = new DirectoryInfo(sourceFullName);
			var modelInfo = new DirectoryInfo(modelFullName);

			if (!sourceInfo.Exists || !modelInfo.Exists)
				return;

			var modelFiles = modelInfo.GetFiles();
			var modelDirectories = modelInfo.GetDirectories();

			// An empty model has nothing to mirror, so nothing is touched.
			if (modelFiles.Length == 0 && modelDirectories.Length == 0)
				return;

			foreach (var modelFileInfo in modelFiles)
				DeleteFile(
					System.IO.Path.Combine(sourceInfo.FullName, modelFileInfo.Name),
					forced, 10, 1000
				);

			foreach (var modelDirectoryInfo in modelDirectories)
				DeleteDirectory(
					System.IO.Path.Combine(sourceFullName, modelDirectoryInfo.Name),
					modelDirectoryInfo.FullName, forced, 10, 1000
				);
		}

		public static void DeleteDirectory(string sourceFullName, string modelFullName, bool forced)
		{
			DeleteDirectory(sourceFullName, modelFullName, forced, 10, 1000);
		}
		/// <summary>
		/// Removes only what the model mirrors, then removes the source folder only if nothing is
		/// left in it. If the source holds entries the model lacks, the folder survives with just
		/// those entries.
		/// </summary>
		public static void DeleteDirectory(string sourceFullName, string modelFullName, bool forced, int tryCount, int intervalInMilliseconds)
		{
			if (string.IsNullOrEmpty(sourceFullName))
				throw new ArgumentException("Is not defined", "sourceFullName");
			if (string.IsNullOrEmpty(modelFullName))
				throw new ArgumentException("Is not defined", "modelFullName");

			var sourceInfo = new DirectoryInfo(sourceFullName);
			var modelInfo = new DirectoryInfo(modelFullName);

			if (!sourceInfo.Exists || !modelInfo.Exists)
				return;

			var modelFiles = modelInfo.GetFiles();
			var modelDirectories = modelInfo.GetDirectories();

			// With an empty model this returns before the final empty check, so an empty source
			// folder is left in place here.
			if (modelFiles.Length == 0 && modelDirectories.Length == 0)
				return;

			foreach (var modelFileInfo in modelFiles)
			{
				DeleteFile(
					System.IO.Path.Combine(sourceInfo.FullName, modelFileInfo.Name), 
					forced, tryCount, intervalInMilliseconds
				);
			}

			foreach (var modelDirectoryInfo in modelDirectories)
			{
				DeleteDirectory(
					System.IO.Path.Combine(sourceFullName, modelDirectoryInfo.Name), 
					modelDirectoryInfo.FullName, 
					forced, tryCount, intervalInMilliseconds
				);
			}

			// Runs after both loops so that the folder is checked only once its mirrored children
			// are gone.
			DeleteDirectoryIfEmpty(sourceFullName, forced, tryCount, intervalInMilliseconds);
		}

		public static void DeleteDirectory(string sourceFullName, bool forced)
		{
			DeleteDirectory(sourceFullName, forced, 10, 1000);
		}
		/// <summary>
		/// Deletes the whole tree bottom-up: files first, then each subfolder recursively, then the
		/// folder itself once it is empty.
		/// </summary>
		public static void DeleteDirectory(string sourceFullName, bool forced, int tryCount, int intervalInMilliseconds)
		{
			if (string.IsNullOrEmpty(sourceFullName))
				throw new ArgumentException("Is not defined", "sourceFullName");

			var sourceInfo = new DirectoryInfo(sourceFullName);

			if (!sourceInfo.Exists)
				return;

			var modelFiles = sourceInfo.GetFiles();
			var modelDirectories = sourceInfo.GetDirectories();

			// An already empty source folder is deleted here directly and nothing else is
			// examined.
			if (modelFiles.Length == 0 && modelDirectories.Length == 0)
			{
				DeleteDirectoryIfEmpty(sourceFullName, forced, tryCount, intervalInMilliseconds);
				return;
			}

			foreach (var modelFileInfo in modelFiles)
				DeleteFile(modelFileInfo, forced, tryCount, intervalInMilliseconds);

			foreach (var modelDirectoryInfo in modelDirectories)
				DeleteDirectory(modelDirectoryInfo.FullName, forced, tryCount, intervalInMilliseconds);

			DeleteDirectoryIfEmpty(sourceFullName, forced, tryCount, intervalInMilliseconds);
		}

		/// <summary>
		/// Does nothing if the folder is missing or still has any entry. Without forcing, a single
		/// delete is tried and any exception propagates.
		/// </summary>
		private static void DeleteDirectoryIfEmpty(string sourceFullName, bool forced, int tryCount, int intervalInMilliseconds)
		{
			if (string.IsNullOrEmpty(sourceFullName))
				throw new ArgumentException("Is not defined", "sourceFullName");

			var sourceInfo = new DirectoryInfo(sourceFullName);

			if (!sourceInfo.Exists || sourceInfo.GetDirectories().Length > 0 || sourceInfo.GetFiles().Length > 0)
				return;

			if (!forced)
			{
				sourceInfo.Delete();
				return;
			}

			// Non-positive values fall back to defaults, so a forced delete always gets retries.
			if (tryCount <= 0)
				tryCount = 2;
			if (intervalInMilliseconds <= 0)
				intervalInMilliseconds = 1000;

			// Makes tryCount + 1 attempts in total. For example, tryCount 10 and interval 1000
			// give 11 attempts and up to 10 sleeps, about 10 seconds of waiting.
			for (int i = 0; i <= tryCount; i++)
			{
				if (i > 0)
				{
					// Before each retry, a collection and finalizer pass runs so that any
					// unreachable objects in this process still holding handles can release them.
					GC.Collect();
					GC.WaitForPendingFinalizers();
				}

				try
				{
					sourceInfo.Delete();
				}
				catch (DirectoryNotFoundException)
				{
					// если не удалось удалить каталог, т.к. его не существует, то не будем прерывать процесс
				}
				catch (IOException)
				{
					// Only the final IOException escapes; earlier ones lead to a sleep and another
					// attempt.
					if (i == tryCount)
						throw;

					Thread.Sleep(intervalInMilliseconds);
					continue;
				}
				// Reached after a successful delete or a DirectoryNotFoundException, which ends
				// the loop without error.
				break;
			}
		}
		private static void DeleteFile(string sourceFullName, bool forced, int tryCount, int intervalInMilliseconds)
		{
			if (string.IsNullOrEmpty(sourceFullName))
				throw new ArgumentException("Is not defined", "sourceFullName");
			DeleteFile(new FileInfo(sourceFullName), forced, tryCount, intervalInMilliseconds);
		}
		private static void DeleteFile(FileInfo sourceInfo, bool forced, int tryCount, int intervalInMilliseconds)
		{
			if (sourceInfo == null)
				throw new ArgumentNullException("sourceInfo");

			if (!sourceInfo.Exists)
				return;

			if (!forced)
			{
				// Clears read-only and other attributes first, since FileInfo.Delete refuses
				// read-only files.
				if (sourceInfo.Attributes != FileAttributes.Normal)
					sourceInfo.Attributes = FileAttributes.Normal;
				sourceInfo.Delete();
				return;
			}

			if (tryCount <= 0)
				tryCount = 2;
			if (intervalInMilliseconds <= 0)
				intervalInMilliseconds = 1000;

			for (int i = 0; i <= tryCount; i++)
			{
				if (i > 0)
				{
					GC.Collect();
					GC.WaitForPendingFinalizers();
				}

				// Reset on every attempt because the attribute change is part of what each attempt
				// retries.
				if (sourceInfo.Attributes != FileAttributes.Normal)
					sourceInfo.Attributes = FileAttributes.Normal;
				try
				{
					sourceInfo.Delete();
				}
				catch (IOException)
				{
					if (i == tryCount)
						throw;

					Thread.Sleep(intervalInMilliseconds);
					continue;
				}

				break;
			}
		}

		/// <summary>
		/// Removes the files the model mirrors at every depth, recursing through matching
		/// subfolders, but never deletes a folder. A subfolder missing from the source simply ends
		/// that branch at the existence check.
		/// </summary>
		public static void DeleteFiles(string sourceFullName, string modelFullName, bool forced)
		{
			var sourceInfo = new DirectoryInfo(sourceFullName);
			var modelInfo = new DirectoryInfo(modelFullName);

			if (!sourceInfo.Exists || !modelInfo.Exists)
				return;

			var modelFiles = modelInfo.GetFiles();
			var modelDirectories = modelInfo.GetDirectories();

			foreach (var modelFileInfo in modelFiles)
				DeleteFile(
                    System.IO.Path.Combine(sourceInfo.FullName, modelFileInfo.Name),
					forced, 10, 1000
				);

			foreach (var modelDirectoryInfo in modelDirectories)
                DeleteFiles(
                    System.IO.Path.Combine(sourceFullName, modelDirectoryInfo.Name),
					modelDirectoryInfo.FullName, forced);
		}
	}
}
