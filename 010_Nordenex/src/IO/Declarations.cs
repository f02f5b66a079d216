using System;

namespace Nordenex.IO
{
	/// <summary>
	/// Backed by uint, so up to 32 bit flags fit.
	/// </summary>
	[Flags]
	public enum BXFileType : uint
	{
		Unknown = 0,
		Executable = 1,
		Image = 2,
		Page = 4,
		Menu = 8,
		Config = 16,
		Text = 32,
		AspxPage = 64,
		Archive = 128,
		Template = 256,
		ServerText = 512,
		ExcludedFromExecutable = 1024,
		/// <summary>
		/// Composite mask; a test such as (type &amp; TextFormat) != 0 matches any of the seven
		/// text kinds.
		/// </summary>
		TextFormat = Page | Menu | Config | Text | AspxPage | Template | ServerText,
		/// <summary>
		/// Composite mask of the files the server sends out as markup (pages and templates),
		/// whose tags the search strips before indexing.
		/// </summary>
		Server = Page | AspxPage | Template
	}

	/// <summary>
	/// Valid is zero, so a result holding more than one failure reads as several flags set
	/// together.
	/// </summary>
	[Flags]
	public enum BXFileValidationResult
	{
		Valid = 0,
		None = Valid,
		Success = Valid,
		InvalidExtension = 1,
		InvalidSize = 2,
		InvalidContentType = 4,
		InvalidHeight = 8,
		InvalidWidth = 16,
		InvalidImage = 32
	}

#if false // Duplicate of BXPathType in BXPathType.cs, the documented copy, which is built.
	public enum BXPathType
	{
		Unknown = 0,
		Physical = 1,
		VirtualAbsolute = 2,
		VirtualRelative = 3
	}
#endif

	/// <summary>
	/// Errors are negative and None is zero.
	/// </summary>
	public enum BXSwfFileInfoError
	{
		None = 0,
		NotFound = -1,
		GeneralOpeningError = -2,
		GeneralReadingError = -3,
		UnknownSignature = -4
	}
}
