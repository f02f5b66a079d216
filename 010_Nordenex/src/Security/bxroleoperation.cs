using System;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Services;

namespace Nordenex.Security
{
	/// <summary>
	/// Record for one operation: ID, name, type, owning module and comment, with a localized title.
	/// </summary>
	[Serializable]
	[AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	[AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	public class BXRoleOperation
	{
		#region Operations

		/// <summary>
		/// Contains names of system operations
		/// </summary>
		public static class Operations
		{
			/// <summary>
			///	Name of operation: User can access site management interface.
			/// </summary>
			public const string AccessAdminSystem = "AccessAdminSystem";

			/// <summary>
			///	Name of operation: User can manage permissions.
			/// </summary>
			public const string AuthorizationSettingsManage = "AuthorizationSettingsManage";

			/// <summary>
			///	Name of operation: User can view permission settings.
			/// </summary>
			public const string AuthorizationSettingsView = "AuthorizationSettingsView";

			/// <summary>
			///	Name of operation: User can manage files.
			/// </summary>
			public const string FileManage = "FileManage";

			/// <summary>
			///  Name of operation: User can manage product settings.
			/// </summary>
			public const string ProductSettingsManage = "ProductSettingsManage";

			/// <summary>
			///  Name of operation: User can view product settings.
			/// </summary>
			public const string ProductSettingsView = "ProductSettingsView";

			/// <summary>
			///	Name of operation: User can manage system updates.
			/// </summary>
			public const string UpdateSystem = "UpdateSystem";

			/// <summary>
			///	Name of operation: User can create users.
			/// </summary>
			public const string UserCreate = "UserCreate";

			/// <summary>
			///	Name of operation: User can delete users.
			/// </summary>
			public const string UserDelete = "UserDelete";

			/// <summary>
			///	Name of operation: Usre can modify users.
			/// </summary>
			public const string UserModify = "UserModify";

			/// <summary>
			///	Name of operation: Usre can modify user self.
			/// </summary>
			public const string UserModifySelf = "UserModifySelf";

			/// <summary>
			///	Name of operation: User can view user information.
			/// </summary>
			public const string UserView = "UserView";

			/// <summary>
			///	Name of operation: User can edit menu items.
			/// </summary>
			public const string MenuItemsEdit = "MenuItemsEdit";

			/// <summary>
			///	Name of operation: User can manager cache.
			/// </summary>
			public const string CacheControl = "CacheControl";

			/// <summary>
			///	Name of operation: User can manage maintance mode.
			/// </summary>
			public const string SystemMaintenance = "SystemMaintenance";

			/// <summary>
			///	Name of operation: Manage sites rating. Includes rating parameters and components rating parameters.
			/// </summary>
			public const string RatingManagement = "RatingManagement";

			/// <summary>
			/// 	NAme of operation: Manage sales promotions.
			/// </summary>
			public const string PromotionManagement = "PromotionManagement";

			/// <summary>
			/// Returns a new array each call, so callers may change it freely. A new constant
			/// appears here only when added to this list.
			/// </summary>
			public static string[] GetNames()
			{
				return new string[]
					{
						AccessAdminSystem,
						AuthorizationSettingsManage,
						AuthorizationSettingsView,
						FileManage,
						ProductSettingsManage,
						ProductSettingsView,
						UpdateSystem,
						UserCreate,
						UserDelete,
						UserModify,
						UserModifySelf,
						UserView,
						MenuItemsEdit,
						CacheControl,
						SystemMaintenance,
						RatingManagement,
						PromotionManagement
					};
			}
		}
		#endregion

		#region Fields

		private int _operationId;
		private string _operationName;
		private string _operationType;
		private string _moduleId;
		private string _comment;
		private string _operationTitle;

		#endregion

		public BXRoleOperation()
		{

		}

		public BXRoleOperation(int operationId, string operationName, string operationType, string moduleId, string comment)
			: this()
		{
			_comment = comment;
			_operationId = operationId;
			_operationName = operationName;
			_operationType = operationType;
			_moduleId = moduleId;
		}

		#region Propeties

		public int OperationId
		{
			get { return _operationId; }
		}

		/// <summary>
		/// Looks up "Auth.Operations.&lt;name&gt;" in the owning module. A missing message, or one
		/// returned as the key itself, falls back to the name. Only a non-empty title is cached, so
		/// an empty result means a fresh lookup next time.
		/// </summary>
		public string OperationTitle
		{
			get
			{
				if (!string.IsNullOrEmpty(_operationTitle))
					return _operationTitle;

				_operationTitle = BXLoc.GetModuleMessage(_moduleId, "Auth.Operations." + _operationName);
				if (string.IsNullOrEmpty(_operationTitle) || _operationTitle.StartsWith("Auth.Operations.", StringComparison.InvariantCulture))
					_operationTitle = _operationName;

				return _operationTitle;
			}
		}

		/// <summary>
		/// Adds the raw name in parentheses only when it differs from the title, ignoring case. For
		/// example, title "Manage files" with name "FileManage" gives "Manage files (FileManage)".
		/// </summary>
		public string OperationFriendlyName
		{
			get
			{
				return string.Format("{0}{1}", OperationTitle,
					OperationName.Equals(OperationTitle, StringComparison.InvariantCultureIgnoreCase)
						? ""
						: " (" + OperationName + ")");
			}
		}

		public string OperationName
		{
			get { return _operationName; }
			set { _operationName = value; }
		}

		public string Comment
		{
			get { return _comment; }
			set { _comment = value; }
		}

		public string OperationType
		{
			get { return _operationType; }
			set { _operationType = value; }
		}

		public string ModuleId
		{
			get { return _moduleId; }
			set { _moduleId = value; }
		}
		#endregion

		#region Public methods

		public void Update()
		{
			BXRoleOperationManager.Update(this);
			// Reloads from storage so fields reflect what was saved. The cached title is not reset
			// and can stay stale after a rename.
			UpdateSelf();
		}

		#endregion

		#region Private methods

		private void UpdateSelf()
		{
			// If the record is not found, current field values are kept unchanged.
			BXRoleOperation selfUpdate = BXRoleOperationManager.GetById(OperationId);
			if (selfUpdate != null)
			{
				_operationId = selfUpdate.OperationId;
				_operationName = selfUpdate.OperationName;
				_comment = selfUpdate.Comment;
				_operationType = selfUpdate.OperationType;
				_moduleId = selfUpdate.ModuleId;
			}
		}
		#endregion
	}


	public class BXRoleOperationCollection : List<BXRoleOperation>
	{
		public string[] ToStringArray()
		{
			var operationString = new List<string>();

			foreach (var operation in this)
			{
				operationString.Add(operation.OperationName);
			}
			return operationString.ToArray();
		}
	}


	/// <summary>
	/// One operation grant row. WorkModuleId and WorkExternalId scope it to an item; both empty
	/// means a grant for the whole operation.
	/// </summary>
	public class BXRoleOperationWork : BXRoleOperation
	{
		#region Fields

		private string _workModuleID;
		private string _workExternalID;

		#endregion

		public BXRoleOperationWork(int operationId, string operationName, string operationType, string moduleId, string comment,
			string workModuleID, string workExternalID)
			:
				base(operationId, operationName, operationType, moduleId, comment)
		{
			_workModuleID = workModuleID;
			_workExternalID = workExternalID;
		}

		#region Propeties

		public string WorkModuleId
		{
			get { return _workModuleID; }
			set { _workModuleID = value; }
		}

		public string WorkExternalId
		{
			get { return _workExternalID; }
			set { _workExternalID = value; }
		}
		#endregion
	}


	public class BXRoleOperationWorkCollection : List<BXRoleOperationWork>
	{
	}
}
