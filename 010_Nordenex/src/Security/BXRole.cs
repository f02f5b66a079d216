using System;
using System.Security.Permissions;
using System.Web;

namespace Nordenex.Security
{
	/// <summary>
	/// Record for a security role: its id, name, title, comment and security policy.
	/// </summary>
	[Serializable]
	[AspNetHostingPermission(SecurityAction.LinkDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	[AspNetHostingPermission(SecurityAction.InheritanceDemand, Level = AspNetHostingPermissionLevel.Minimal)]
	public class BXRole
	{
		#region Constructors

		public BXRole()
		{
		}

		public BXRole(int roleId, string roleName, string title, string comment, string policy)
			: this()
		{
			_roleId = roleId;
			_roleName = roleName;
			_title = title;
			_comment = comment;
			_policy = policy;
		}

		#endregion //constructors
		#region Properties

		private int _roleId;
		public int RoleId
		{
			get { return _roleId; }
		}

		private string _roleName;
		public string RoleName
		{
			get { return _roleName; }
			set { _roleName = value; }
		}

		private string _title;
		/// <summary>
		/// Display name: the title when set, otherwise RoleName.
		/// </summary>
		public string Title
		{
			get { return !String.IsNullOrEmpty(_title) ? _title : _roleName; }
			set { _title = value; }
		}

		private string _comment;
		public string Comment
		{
			get { return _comment; }
			set { _comment = value; }
		}

		private string _policy;
		/// <summary>
		/// Security policy of the role, as written by <see cref="BXSecurityPolicy.Policy"/>.
		/// </summary>
		public string Policy
		{
			get { return _policy; }
			set { _policy = value; }
		}

		#endregion //Properties

		/// <summary>
		/// Tasks given to this role, ordered by name.
		/// </summary>
		public BXRoleTaskCollection GetTasks()
		{
			return BXRoleManager.GetTasksForRole(this.RoleName);
		}

		/// <summary>
		/// This role and the roles it contains.
		/// </summary>
		public BXRoleCollection GetSubRoles()
		{
			return BXRoleManager.GetSubRoles(this.RoleId);
		}
	}
}
