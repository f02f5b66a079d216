/*
 * Wraps an identity as an IPrincipal and answers role and operation checks for it, loading the
 * user's roles and permitted operations on first use. Each Fill method looks up a BXDataCache
 * entry keyed by user and provider name. On a miss it queries BXRoleManager or
 * BXAuthorizationManager and stores the result with a BXUserDependency and an absolute timeout,
 * then copies it into instance fields and sets a cached flag. The IsCanOperate, Demand and
 * GetOperatable methods all read one operation map, keyed by lower-cased operation name, then by
 * module ID, holding lists of external IDs. Serialization keeps only the identity and the saved
 * principal, so role and operation data are loaded again after deserialization.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Runtime.Serialization;
using System.Security.Permissions;
using System.Security.Principal;
using System.Web;
using NordenexLoc = Nordenex.Services.BXLoc;
using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.Security;

namespace Nordenex.Security
{
	#region BXPrincipal

	[Serializable]
	public class BXPrincipal : IPrincipal, ISerializable
	{
		#region Static and lock

		/// <summary>
		/// A single static lock is shared by every instance. Each Fill method checks its flag
		/// before and again inside the lock, so a load runs once per principal even when threads
		/// race.
		/// </summary>
		private static object syncLock = new object();
		#endregion

		#region Fields

		// The user wrapped by this principal object.
		private IIdentity _identity;

		// Saved IPrincipal
		private IPrincipal _savedPrincipal;

		// Dirty bit so that we don't refresh the role list if we don't have to
		// Also use it for _operations
		private bool _isRoleListCached;
		/// <summary>
		/// Each flag is set only at the end of its Fill method, after the data is in place, and
		/// nothing in this class clears it.
		/// </summary>
		private bool _isImmediateRoleListCached;
		private bool _isOperationListCached;

		// The roles list
		private HybridDictionary _roles;

		// The roles IDs list
		int[] _roleIds;

		// Immediate roles list
		string[] _immediateRoles;

		// Immediate roles IDs
		int[] _immediateRoleIds;

		// Operations list
		private Dictionary<string, Dictionary<string, List<string>>> _operations;
		#endregion

		#region Initialization

		/// <summary>
		/// Shared by all constructors, including the serialization constructor, so _roles and
		/// _operations are never null.
		/// </summary>
		private void Init()
		{
			// Initialize the role list hashtable.
			// Make it case insensitve using an ordinal comparer.
			if (_roles == null)
				_roles = new HybridDictionary(true);
			if (_operations == null)
				_operations = new Dictionary<string, Dictionary<string, List<string>>>();
		}

		/// <summary>
		/// Roles and operations are not loaded here; the first check that needs them loads them.
		/// </summary>
		public BXPrincipal(IIdentity identity)
		{
			if (identity == null)
			{
				throw new ArgumentNullException("identity");
			}

			_identity = identity;
			Init();
		}

		/// <summary>
		/// The extra principal is only stored and serialized; no other member of this class reads
		/// it.
		/// </summary>
		public BXPrincipal(IIdentity identity, IPrincipal principal)
		{
			if (identity == null)
			{
				throw new ArgumentNullException("identity");
			}

			_identity = identity;
			_savedPrincipal = principal;
			Init();
		}

		/// <summary>
		/// Either value is left null if reading it throws. With a null identity, the check methods
		/// that test _identity throw ProviderException.
		/// </summary>
		protected BXPrincipal(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new ArgumentNullException("info");

			// We really don't care if this value was not serialized
			try
			{
				_identity = info.GetValue("_identity", typeof(IIdentity)) as IIdentity;
			}
			catch (Exception)
			{
			}

			try
			{
				_savedPrincipal = info.GetValue("_savedPrincipal", typeof(IPrincipal)) as IPrincipal;
			}
			catch (Exception)
			{
			}

			Init();
		}
		#endregion

		#region Properties

		public IIdentity Identity
		{
			get { return _identity; }
		}

		/// <summary>
		/// Returns null when the identity is not a BXIdentity, because it uses as rather than a
		/// cast.
		/// </summary>
		public BXIdentity GetIdentity()
		{
			return _identity as BXIdentity;
		}

		public bool IsRoleListCached
		{
			get { return _isRoleListCached; }
		}

		bool IsImmediateRoleListCached
		{
			get { return _isImmediateRoleListCached; }
		}

		public bool IsOperationListCached
		{
			get { return _isOperationListCached; }
		}
		#endregion

		#region Construction of roles and operations

		/// <summary>
		/// Filles the _roles list. If it's not cached, makes requet to DB
		/// </summary>
		private void FillAllRolesList()
		{
			// Cache for users
			if (!IsRoleListCached)
			{
				// The flag is checked again inside the lock because another thread may have
				// finished the load while this one waited.
				lock (syncLock)
				{
					// Cache for users
					if (!IsRoleListCached)
					{
						// If the role list is cached it is already in the HybridDictionary
						// If not we clear the Dictionary for refresh
						_roles.Clear();

						// Get cached roles data
						string userName = null;
						string providerName = null;

						// An anonymous identity leaves both names null, so the key becomes
						// "BXUserRoles,all,,". A user "admin" from provider "sql" gets
						// "BXUserRoles,all,admin,sql".
						if (Identity.IsAuthenticated)
						{
							userName = Identity.Name;
							providerName = (Identity as BXIdentity).ProviderName;
						}

						string cacheKey = string.Format("BXUserRoles,all,{0},{1}", userName, providerName);

						// The cached pair holds role names in A and role IDs in B. On a miss,
						// GetRolesForUser is called with true, where the immediate-role lookup
						// passes false.
						BXPair<string[], int[]> roles = (BXPair<string[], int[]>)BXDataCache.GetCache(cacheKey);
						if (roles == null)
						{
							BXRoleCollection allrolesList = BXRoleManager.GetRolesForUser(userName, providerName, true);
							roles = new BXPair<string[], int[]>(allrolesList.ToStringArray(), allrolesList.ToIntArray());
							// The entry expires CacheTimeout minutes from now, with no sliding
							// expiration, and is registered with a BXUserDependency for the same
							// user and provider.
							BXDataCache.SetCache(cacheKey, roles, new BXUserDependency(userName, providerName),
								DateTime.Now.AddMinutes(BXUserManager.Provider.CacheTimeout), System.Web.Caching.Cache.NoSlidingExpiration);
						}

						// The guard skips names already present, because HybridDictionary.Add
						// throws on an existing key. Only key presence matters to IsInRole; the
						// stored value is unused.
						foreach (string role in roles.A)
							if (_roles[role] == null)
								_roles.Add(role, string.Empty);

						// Add roles IDs
						_roleIds = roles.B;

						_isRoleListCached = true;
					}
				}
			}
		}

		/// <summary>
		/// Fills the immediate roles list. If it's not cached, makes requet to DB
		/// </summary>
		private void FillImmediateRolesList()
		{
			// Check immediate role list
			if (!IsImmediateRoleListCached)
			{
				lock (syncLock)
				{
					if (!IsImmediateRoleListCached)
					{
						string userName = null;
						string providerName = null;

						if (Identity.IsAuthenticated)
						{
							userName = Identity.Name;
							providerName = (Identity as BXIdentity).ProviderName;
						}

						// The arrays may be the same objects held in BXDataCache; GetAllRoles and
						// GetAllRoleIds return clones of them.
						BXPair<string[], int[]> roles = GetImmediateRolesInternal(userName, providerName);
						_immediateRoles = roles.A;
						_immediateRoleIds = roles.B;

						_isImmediateRoleListCached = true;
					}
				}
			}
		}

		/// <summary>
		/// This method is static and takes any user and provider, so IsCanOperateUser can use the
		/// same cached lookup for another user. Its key differs from the all-roles key by the word
		/// "immediate".
		/// </summary>
		static BXPair<string[], int[]> GetImmediateRolesInternal(string userName, string providerName)
		{
			string cacheKey = string.Format("BXUserRoles,immediate,{0},{1}", userName, providerName);

			BXPair<string[], int[]> roles = (BXPair<string[], int[]>)BXDataCache.GetCache(cacheKey);
			if (roles == null)
			{
				BXRoleCollection allrolesList = BXRoleManager.GetRolesForUser(userName, providerName, false);
				roles = new BXPair<string[], int[]>(allrolesList.ToStringArray(), allrolesList.ToIntArray());
				BXDataCache.SetCache(cacheKey, roles, new BXUserDependency(userName, providerName),
									 DateTime.Now.AddMinutes(BXUserManager.Provider.CacheTimeout), System.Web.Caching.Cache.NoSlidingExpiration);
			}
			return roles;
		}

		/// <summary>
		/// Check role
		/// </summary>
		/// <param name="role">Role name</param>
		/// <returns>True if the user is in the role</returns>
		public bool IsInRole(string role)
		{
			if (_identity == null)
				throw new ProviderException("Principal not fully constructed");

			// A whitespace-only name trims to empty and throws. The dictionary ignores case, so "
			// Admins" matches a stored "Admins".
			role = role.Trim();
			if (string.IsNullOrEmpty(role))
				throw new ArgumentNullException("role");

			FillAllRolesList();

			return _roles[role] != null;
		}
		#endregion

		#region Operations

		/// <summary>
		/// Checks if the operation with given parameters exists
		/// </summary>
		/// <param name="operation">Operation name</param>
		/// <param name="moduleId">Module ID</param>
		/// <param name="externalId">External ID</param>
		/// <returns>True if such operation exists else false</returns>
		private bool CheckOperationsList(string operation, string moduleId, string externalId)
		{
			// All three inputs are lower-cased to match the keys FillOperationsList stores. An
			// "EntireOperationPermission" entry with a null value grants the operation for any
			// module and external ID. Otherwise both IDs must be non-empty and the external ID
			// must be listed under that module. Example: with "filemanage" -> {"main": ["r2"]},
			// ("FileManage","Main","R2") returns true and ("FileManage",null,null) returns false.
			operation = operation.ToLowerInvariant();
			moduleId = moduleId == null ? null : moduleId.ToLowerInvariant();
			externalId = externalId == null ? null : externalId.ToLowerInvariant();
			if (_operations.ContainsKey(operation))
			{
				if (_operations[operation].ContainsKey("EntireOperationPermission") &&
					_operations[operation]["EntireOperationPermission"] == null)
					return true;

				if (!string.IsNullOrEmpty(moduleId) && !string.IsNullOrEmpty(externalId) &&
					_operations[operation].ContainsKey(moduleId) &&
					_operations[operation][moduleId].Contains(externalId))
					return true;
			}
			return false;
		}

		/// <summary>
		/// The method is internal, so other code in the assembly can build the same key that
		/// FillOperationsList caches under.
		/// </summary>
		internal static string GetUserOperationCacheKey(string username, string provider)
		{
			return string.Format("BXUserOperation,{0},{1}", username, provider);
		}

		/// <summary>
		/// Fills operations list
		/// </summary>
		private void FillOperationsList()
		{
			// Cache for users
			if (!IsOperationListCached)
			{
				lock (syncLock)
				{
					// Cache for users
					if (!IsOperationListCached)
					{
						// If the operations list is cached it is already in the Dictionary
						// If not we clear the Dictionary for refresh
						_operations.Clear();

						// Get cached operations data
						string userName = null;
						string providerName = null;

						if (Identity.IsAuthenticated)
						{
							userName = Identity.Name;
							var ident = (BXIdentity)Identity;
							providerName = ident.ProviderName;
							int userId = ident.Id;
						}

						string cacheKey = GetUserOperationCacheKey(userName, providerName);
						BXRoleOperationWorkCollection opWorkCol =
							(BXRoleOperationWorkCollection)BXDataCache.GetCache(cacheKey);
						if (opWorkCol == null)
						{
							// The result is written to the cache only when it is not null.
							opWorkCol = BXAuthorizationManager.GetUserOperationsList(userName, providerName, new string[0]);
							if (opWorkCol != null)
							{
								BXDataCache.SetCache(
									cacheKey, opWorkCol, new BXUserDependency(userName, providerName),
									DateTime.Now.AddMinutes(BXUserManager.Provider.CacheTimeout),
									System.Web.Caching.Cache.NoSlidingExpiration);
							}
						}

						// Get info from collection
						foreach (BXRoleOperationWork opWork in opWorkCol)
						{
							// if no this operation then add (sometimes thare are more than one operation)
							if (!_operations.ContainsKey(opWork.OperationName.ToLowerInvariant()))
								_operations.Add(opWork.OperationName.ToLowerInvariant(), 
									new Dictionary<string, List<string>>());

							// If there is no such module and external id then add none
							if (!string.IsNullOrEmpty(opWork.WorkModuleId) ||
								!string.IsNullOrEmpty(opWork.WorkExternalId))
							{
								// An entry with a module or external ID goes under the lower-cased
								// module key, and its lower-cased external ID is appended to that
								// module's list.
								if (!_operations[opWork.OperationName.ToLowerInvariant()].ContainsKey(opWork.WorkModuleId.ToLowerInvariant()))
									_operations[opWork.OperationName.ToLowerInvariant()].Add(opWork.WorkModuleId.ToLowerInvariant(),
										new List<string>());

								_operations[opWork.OperationName.ToLowerInvariant()][opWork.WorkModuleId.ToLowerInvariant()].
									Add(opWork.WorkExternalId.ToLowerInvariant());
							}
							else if (!_operations[opWork.OperationName.ToLowerInvariant()].ContainsKey("EntireOperationPermission"))
							{
								// An entry with neither ID marks the whole operation as granted,
								// using a key with a null value that CheckOperationsList and
								// GetOperatableExternalIds test for.
								_operations[opWork.OperationName.ToLowerInvariant()].Add("EntireOperationPermission", null);
							}
						}

						// Dirty bit
						_isOperationListCached = true;
					}
				}
			}
		}

		/// <summary>
		/// With requireAllOperations true, it returns false at the first operation not granted as a
		/// whole, and true otherwise. With false, it returns true at the first operation granted,
		/// and false otherwise. Grants limited to a module and external ID never count here,
		/// because null IDs are passed. An empty array returns requireAllOperations itself.
		/// </summary>
		public bool IsCanOperate(bool requireAllOperations, params string[] operations)
		{
			if (_identity == null)
				throw new ProviderException("Principal not fully constructed");

			FillOperationsList();

			foreach (string op in operations)
			{
				var operation = op.Trim();
				if (string.IsNullOrEmpty(operation))
					throw new ArgumentNullException("operation");

				if (requireAllOperations && !CheckOperationsList(operation, null, null))
					return false;

				if (!requireAllOperations && CheckOperationsList(operation, null, null))
					return true;
			}

			return requireAllOperations;
		}

		public bool IsCanOperate(string[] operations)
		{
			return IsCanOperate(true, operations);
		}

		public bool IsCanOperate(string operation)
		{
			return IsCanOperate(true, new[] { operation });
		}

		/// <summary>
		/// Returns true only when every role ID of the target user appears among the roles this
		/// principal may act on for userOperation. Example: with allowed {2,5}, target {2} gives
		/// true and target {2,3} gives false. A target with no roles passes.
		/// </summary>
		public bool IsCanOperateUser(string userOperation, IEnumerable<int> userRoleIds)
		{
			int[] roles = GetUserOperationRoles(userOperation);
			if (roles.Length == 0)
				return false;
			
			// Empty role - anyone
			if (roles.Length == 1 && roles[0] == 0)
				return true;

			foreach (int roleId in userRoleIds)
				if (Array.IndexOf(roles, roleId) < 0)
					return false;

			return true;
		}

		public bool IsCanOperateUser(string userOperation, int userId)
		{
			int[] roles = GetUserOperationRoles(userOperation);
			if (roles.Length == 0)
				return false;

			// Empty role - anyone
			if (roles.Length == 1 && roles[0] == 0)
				return true;

			// This overload queries BXRoleManager directly by user ID and does not use
			// BXDataCache.
			BXRoleCollection rc = BXRoleManager.GetRolesForUser(userId, false);
			foreach (BXRole role in rc)
				if (Array.IndexOf(roles, role.RoleId) < 0)
					return false;

			return true;
		}

		public bool IsCanOperateUser(string userOperation, string userName, string userProvider)
		{
			int[] roles = GetUserOperationRoles(userOperation);
			if (roles.Length == 0)
				return false;

			// Empty role - anyone
			if (roles.Length == 1 && roles[0] == 0)
				return true;

			// Uses the target's immediate roles through the same cached lookup as this principal.
			int[] userRoleIds = GetImmediateRolesInternal(userName, userProvider).B;

			foreach (int roleId in userRoleIds)
				if (Array.IndexOf(roles, roleId) < 0)
					return false;

			return true;
		}

		/// <summary>
		/// Converts the granted external IDs into role IDs. A whole-operation grant yields "0" and
		/// so new int[1], which is {0}. Otherwise only IDs of the form "r" followed by a number are
		/// kept, so {"r3","r12","x"} becomes {3,12}. int.Parse throws if the text after "r" is not
		/// a number.
		/// </summary>
		public int[] GetUserOperationRoles(string userOperation)
		{
			string[] externalIds = GetOperatableExternalIds(new[] { userOperation });
			if (externalIds.Length == 0)
				return new int[0];

			// Empty role - anyone
			if (externalIds.Length == 1 && externalIds[0] == "0")
				return new int[1];

			return
				externalIds.Where(x => x.StartsWith("r")).Select(x => int.Parse(x.Substring(1))).
					ToArray();
		}

		/// <summary>
		/// The message comes from module "main". The single-operation text is used for one name and
		/// the one-of-set text for several, and the names are joined with ", " into the message.
		/// </summary>
		public void DemandOperations(bool requireAllOperations, params string[] operations)
		{
			if (!IsCanOperate(requireAllOperations, operations))
				throw new BXSecurityException(string.Format(
					operations.Length == 1
						? NordenexLoc.GetModuleMessage("main", "Principal.Exception.YouDontHaveRightsToPerformOperation")
						: NordenexLoc.GetModuleMessage("main",
							"Principal.Exception.YouDontHaveRightsToPerformOneOperationFromSet"),
					string.Join(", ", operations)));
		}

		public void DemandOperations(string operation)
		{
			DemandOperations(true, new[] { operation });
		}

		public void DemandOperations(string[] operations)
		{
			DemandOperations(true, operations);
		}

		/// <summary>
		/// Unlike the overloads above, this one honours grants limited to a module and external ID.
		/// </summary>
		public void DemandOperations(string operation, string moduleId, string externalId)
		{
			if (!IsCanOperate(operation, moduleId, externalId))
				throw new BXSecurityException(string.Format(NordenexLoc.GetModuleMessage("main", "Principal.Exception.YouDontHaveRightsToPerformOperation"), operation));
		}

		public bool IsCanOperate(string operation, string moduleId, string externalId)
		{
			return IsCanOperate(new string[] { operation }, moduleId, externalId);
		}

		public bool IsCanOperate(string operation, string moduleId, int externalId)
		{
			return IsCanOperate(new string[] { operation }, moduleId, externalId.ToString());
		}

		public bool IsCanOperate(string[] operations, string moduleId, int externalId)
		{
			return IsCanOperate(operations, moduleId, externalId.ToString());
		}

		/// <summary>
		/// Returns true if any one of the operations is granted for this module and external ID, or
		/// granted as a whole. This overload has no require-all mode.
		/// </summary>
		public bool IsCanOperate(string[] operations, string moduleId, string externalId)
		{
			if (_identity == null)
				throw new ProviderException("Principal not fully constructed");

			FillOperationsList();
			bool flag = false;

			foreach (string op in operations)
			{
				var operation = op.Trim();
				if (string.IsNullOrEmpty(operation))
					throw new ArgumentNullException("operation");

				if (CheckOperationsList(operation, moduleId, externalId))
				{
					flag = true;
					break;
				}
			}
			return flag;
		}

		/// <summary>
		/// Collects distinct external IDs across all modules of the given operations. If any
		/// operation is granted as a whole, the result is just {"0"} and anything already collected
		/// is discarded. Names are lower-cased but not trimmed, and unknown names add nothing, so
		/// the result can be empty.
		/// </summary>
		public string[] GetOperatableExternalIds(string[] operations)
		{
			var retList = new List<string>();

			FillOperationsList();

			foreach (string operation in operations)
			{
				string iterOperation = operation.ToLowerInvariant();
				if (_operations.ContainsKey(iterOperation))
				{
					if (_operations[iterOperation].ContainsKey("EntireOperationPermission") &&
						_operations[iterOperation]["EntireOperationPermission"] == null)
					{
						retList.Clear();
						retList.Add("0");
						break;
					}
					foreach (KeyValuePair<string, List<string>> moduleKVPair in _operations[iterOperation])
					{
						foreach (string externalId in moduleKVPair.Value)
						{
							if (!retList.Contains(externalId))
								retList.Add(externalId);
						}
					}
				}
			}

			return retList.ToArray();
		}

		public bool IsCanOperateFile(string fileName, string operation)
		{
			return IsCanOperateFile(fileName, operation, false);
		}

		/// <summary>
		/// Passes the current request's HTTP method to BXFileAuthorizationManager, so an active
		/// HttpContext is required. An operation made only of whitespace passes the null check,
		/// trims to empty and is treated as denied, which throws BXFilePermissionException when
		/// throwOnFail is set.
		/// </summary>
		public bool IsCanOperateFile(string fileName, string operation, bool throwOnFail)
		{
			if (_identity == null)
				throw new ProviderException("Principal not fully constructed");

			if (string.IsNullOrEmpty(operation))
				throw new ArgumentNullException("operation");

			operation = operation.Trim();

			bool isCanOperateFile = string.IsNullOrEmpty(operation) ? false :
				BXFileAuthorizationManager.IsUserCanOperateFile(fileName, this, System.Web.HttpContext.Current.Request.RequestType, operation);

			if (!isCanOperateFile && throwOnFail)
				throw new BXFilePermissionException(fileName, operation);

			return isCanOperateFile;
		}

		public bool IsCanOperateFileInSite(string siteId, string fileName, string operation)
		{
			// fileName is resolved against the site's directory. The overload without throwOnFail
			// is used, so a denial returns false.
			var site = BXSite.GetById(siteId);
			return IsCanOperateFile(Nordenex.IO.BXPath.Combine(site.Directory, fileName), operation);
		}
		#endregion

		#region Item overrides

		public string[] GetAllRoles()
		{
			return GetAllRoles(true);
		}

		/// <summary>
		/// true copies the role names out of the dictionary keys; false returns a clone of the
		/// immediate role names.
		/// </summary>
		public string[] GetAllRoles(bool allRoles)
		{
			if (allRoles)
			{
				FillAllRolesList();
				var allRolesString = new string[_roles.Count];
				_roles.Keys.CopyTo(allRolesString, 0);
				return allRolesString;
			}

			FillImmediateRolesList();
			return (string[])_immediateRoles.Clone();
		}

		public int[] GetAllRoleIds(bool allRoles)
		{
			if (allRoles)
			{
				FillAllRolesList();
				return (int[])_roleIds.Clone();
			}
			else
			{
				FillImmediateRolesList();
				return (int[])_immediateRoleIds.Clone();
			}
		}
		#endregion

		#region Static methods

		public static BXPrincipal Current
		{
			// A direct cast: it returns null when User is null and throws InvalidCastException
			// when User is another IPrincipal type.
			get { return (BXPrincipal)System.Web.HttpContext.Current.User; }
		}

		internal static bool CheckOperation(string operation)
		{
			BXPrincipal prc = Current;
			if (prc == null)
				return false;

			return prc.IsCanOperate(operation);
		}
		#endregion

		#region ISerializable Members

		/// <summary>
		/// For cross-AppDomain streaming, it writes the fields of a GenericPrincipal with the same
		/// identity and no roles, and SetType makes the other domain build that type instead of
		/// this one. Otherwise, or if that step throws, it stores the identity and saved principal
		/// under the names the serialization constructor reads.
		/// </summary>
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
				throw new ArgumentNullException("info");

			// Get GenericPrincipal serialization

			try
			{
				if (context.State == StreamingContextStates.CrossAppDomain)
				{
					var gp = new GenericPrincipal(Identity, null);
					System.Reflection.MemberInfo[] members =
						FormatterServices.GetSerializableMembers(gp.GetType(), context);
					object[] data = FormatterServices.GetObjectData(gp, members);

					info.SetType(gp.GetType());
					for (int i = 0; members.Length > i; i++)
						info.AddValue(members[i].Name, data[i]);

					return;
				}
			}
			catch
			{
			}

			if (_identity != null)
			{
				try
				{
					info.AddValue("_identity", _identity);
				}
				catch
				{
				}
			}

			if (_savedPrincipal != null)
			{
				try
				{
					info.AddValue("_savedPrincipal", _savedPrincipal);
				}
				catch
				{
				}
			}
		}
		#endregion
	}
	#endregion
}
