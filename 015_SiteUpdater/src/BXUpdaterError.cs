namespace SiteUpdater
{
	/// <summary>
	/// One reason why an update cannot be installed, carried by BXUpdaterException.
	/// </summary>
	public class BXUpdaterError
	{
		private BXUpdaterErrorType type;
		private string moduleId;
		private string requiredModuleId;

		public BXUpdaterError(BXUpdaterErrorType type)
			: this(type, null, null)
		{
		}

		/// <param name="type">Kind of the error.</param>
		/// <param name="moduleId">Module whose update cannot be installed.</param>
		/// <param name="requiredModuleId">Module that must be updated first.</param>
		public BXUpdaterError(BXUpdaterErrorType type, string moduleId, string requiredModuleId)
		{
			this.type = type;
			this.moduleId = moduleId;
			this.requiredModuleId = requiredModuleId;
		}

		public BXUpdaterErrorType Type
		{
			get { return type; }
		}

		public string ModuleId
		{
			get { return moduleId; }
		}

		public string RequiredModuleId
		{
			get { return requiredModuleId; }
		}
	}
}
