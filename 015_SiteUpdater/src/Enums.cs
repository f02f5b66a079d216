/*
 * Enumerations for the updater: coarse and detailed progress phases, the context an update runs
 * in, how a site is encoded, and kinds of update errors.
 */
namespace SiteUpdater
{
	public enum BXUpdaterPhasesType
	{
		Idle = 0,
		Downloading = 1,
		Updating = 2,
		UpdateUpdating = 3,
		Register = 4,
	}

	public enum BXSiteUpdaterContext
	{
		Nordenex = 0,
		Partner = 1
	}

	/// <summary>
	/// Finer-grained than BXUpdaterPhasesType, with Complete as the zero value.
	/// </summary>
	public enum BXUpdaterPhases
	{
		Complete = 0,
		Downloading = 1,
		Validating = 2,
		Finalizing = 3,
		UnPacking = 4,
		Updating = 5
	}

	public enum BXUpdaterSiteEncodeType
	{
		Demo = 0,
		Encoded = 1,
		Source = 2,
	}

	public enum BXUpdaterErrorType
	{
		Unknown = 0,
		ModuleVersionRequired = 1,
		Framework35Required = 2,
		WrongRequestStatus = 3,
	}
}
