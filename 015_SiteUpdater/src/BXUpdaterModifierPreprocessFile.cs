/*
 * Declares a callback that receives file preprocessing arguments and returns a boolean result.
 */
namespace SiteUpdater
{
	public delegate bool BXUpdaterModifierPreprocessFile(BXUpdaterModifierPreprocessFileArgs args);

}
