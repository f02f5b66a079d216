/*
 * Two callback shapes that get a file and its relative path.
 */
using System.IO;

namespace Nordenex.Install
{
	public delegate void BXInstallHelperFileProcessor(FileInfo file, string relativePath);

	public delegate bool BXInstallHelperFileProcessorCancel(FileInfo file, string relativePath);
}
