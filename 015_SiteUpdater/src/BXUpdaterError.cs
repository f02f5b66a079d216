namespace SiteUpdater
{
	/// <summary>
	/// One reason why an update cannot be installed, carried by BXUpdaterException.
	/// </summary>
	public class BXUpdaterError
	{
		public BXUpdaterError(BXUpdaterErrorType type)
			: this(type, null, null)
		{
		}

		/// <param name="type">Kind of the error.</param>
		/// <param name="moduleId">Module whose update cannot be installed.</param>
		/// <param name="requiredModuleId">Module that must be updated first.</param>
		public BXUpdaterError(BXUpdaterErrorType type, string moduleId, string requiredModuleId)
		{
		}
	}
}
