/*
 * Resizing is allowed as flags; 3 allows both modes, and zero names neither.
 */
using System;

namespace Nordenex.Services.Image
{
	[Flags]
	public enum BXImageUtilityResizingMode
	{
		Stretching = 1,
		Shrinking = 2
	}
}
