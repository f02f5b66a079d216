using System;
using System.Xml;
using Nordenex.Services;
using Nordenex.IO;
using Nordenex.Diagnostics;
using System.Web;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Security.Principal;
using Nordenex.DataTypes;
using System.Security.Cryptography;
using Nordenex.Configuration;
namespace Nordenex.Security
{
    /// <summary>
    /// Static cache of parsed per-folder access rule files. rules maps a virtual folder path ("~",
    /// "~/a", "~/a/b") to its rules keyed by location path; the empty key holds rules for the
    /// folder itself. cacheDependencies maps a physical authorization.config path to the watcher
    /// that marks its cached rules as stale.
    /// </summary>
    public static class BXFileAuthorizationManager
	{
		/// <summary>
		/// Keys are physical file paths, compared case-insensitively, so differently cased forms of
		/// one path share one watcher.
		/// </summary>
		private static Dictionary<string, BXPathWatcher> cacheDependencies = new Dictionary<string, BXPathWatcher>(StringComparer.InvariantCultureIgnoreCase);
		private static WeakReference missingFiles = new WeakReference(null);
		/// <summary>
		/// Plain Dictionary with default comparison, so virtual path keys are case-sensitive.
		/// GetUserOperations builds them from the split input path, which must match the cased keys
		/// LoadFile stores.
		/// </summary>
		private static Dictionary<string, SortedDictionary<string, List<BXFileAuthorizationElement>>> rules = new Dictionary<string, SortedDictionary<string, List<BXFileAuthorizationElement>>>();
		private static BXRulePathComparer comparer = new BXRulePathComparer();
		private static object lockObject = new object();
		private static object FakePrincipalCacheKey = new object();
		/// <summary>
		/// Disposes every watcher before dropping the caches, so no released file watcher stays
		/// alive. Both maps are cleared under the same lock that LoadFile uses for its writes.
		/// </summary>
		public static void Clear()
		{
			lock (lockObject)
			{
				foreach (var cacheDependency in cacheDependencies)
				{
					cacheDependency.Value.Dispose();
				}
				cacheDependencies.Clear();
				rules.Clear();
				if (missingFiles.IsAlive)
				{
					missingFiles.Target = null;
				}
			}
		}
		private static void DumpRules(string promt)
		{
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(promt);
            sb.AppendLine("");
            foreach (var fileRulesPair in rules)
			{
				
				sb.AppendLine(fileRulesPair.Key + " = ");
                foreach (var locationRulesPair in fileRulesPair.Value)
				{
                    sb.AppendLine("\t" + locationRulesPair.Key + " = ");
					foreach (var i in locationRulesPair.Value)
					{
                        sb.AppendLine("\t\tAction=" + i.Action.ToString() + "; Type=" + i.Type + "; RolesString=" + i.RolesString + "; UsersString=" + i.UsersString + "; ");
					}
				}
			}
            sb.AppendLine("-------------------------------------------------------------");
			sb.AppendLine("");
			BXDump.ToFile(sb.ToString());
		}

		/// <summary>
		/// Saves the XML.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <param name="doc">The doc.</param>
		public static void SaveXml(string path, XmlDocument doc)
		{

			string p = BXPath.ToPhysicalPath(BXPath.Combine(path, "authorization.config"));
			doc.Save(p);
		}

		/// <summary>
		/// Loads the XML.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns></returns>
		public static XmlDocument LoadXml(string path)
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			var p = BXPath.ToPhysicalPath(BXPath.Combine(path, "authorization.config"));
			doc.Load(p);
			return doc;
		}

        /// <summary>
        /// Определяет, может ли указанный пользователь выполнить указанную операцию над заданным файлом.
        /// </summary>
        /// <param name="fileName">Файл, для которого определяются права</param>
        /// <param name="user">Пользователь</param>
        /// <param name="verb">Добавочный глагол, характеризующий тип запроса - GET, POST, HEAD и т.п., может быть null</param>
        /// <param name="operation">Операция, для которой проверяем права</param>
        /// <returns></returns>
        public static bool IsUserCanOperateFile(string fileName, IPrincipal user, string verb, string operation)
        {
            // Throws NullReferenceException when user is null or its identity is not a BXIdentity,
            // so callers must pass a principal built on BXIdentity.
            BXIdentity identity = user.Identity as BXIdentity;
            // An authenticated identity with Id 1 passes every check without reading any rule
            // files.
            if (identity.IsAuthenticated && identity.Id == 1)
            {   //именно так определяется пользователь admin
                return true;
            }

            // Operation names match case-insensitively, so "view" satisfies a rule of type "View".
            string[] ops = GetUserOperations(fileName, user, verb);
            foreach (var op in ops)
            {
                if (string.Equals(op, operation, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

		/// <summary>
		/// Gets the user access type.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="user">The user.</param>
		/// <returns></returns>
        public static string[] GetUserOperations(string fileName, IPrincipal user, string verb)
		{
			// A null user gets an empty array, which means no rights, not an exception.
			if (fileName == null)
			{
				throw new ArgumentNullException("fileName");
			}
			if (user == null)
			{
				return new string[] { };
			}

			fileName = BXPath.ToVirtualRelativePath(fileName);

			Dictionary<string, string> accessesDictionary = new Dictionary<string, string>();

			// Splitting "~/a/b.aspx" gives "~", "a", "b.aspx". The loop then visits "~", "~/a",
			// "~/a/b.aspx" in that order, so rules closer to the file are applied after, and can
			// override, rules set by ancestors.
			string[] currentDirs = fileName.Split(new char[] { BXPath.AltDirectorySeparatorChar });

			string vPath = "~";
			string physPath = BXPath.AppPath;
			for (int i = 0; i < currentDirs.Length; i++)
			{
				string currentDir = currentDirs[i];
				if (i > 0)
				{
					vPath += "/" + currentDir;
					// The physical path is built with the platform's separator.
					physPath += BXPath.DirectorySeparatorChar + currentDir;
				}

				// LoadFile must run first: it fills rules[vPath], and the indexer below throws
				// KeyNotFoundException without it. It runs even when the last segment is a file;
				// with no config there it stores an empty rule set.
				LoadFile(vPath, physPath);

				SortedDictionary<string, List<BXFileAuthorizationElement>> rulesItem;
				lock (lockObject)
					rulesItem = rules[vPath];
				foreach (KeyValuePair<string, List<BXFileAuthorizationElement>> item in rulesItem)
				{
					// A rule applies when its location is empty (the whole folder), equals the
					// file exactly, or is an ancestor folder of it. The trailing separator stops
					// "~/ab" from matching a location of "~/a".
					if (string.IsNullOrEmpty(item.Key)
						|| fileName.Equals(BXPath.Combine(vPath, item.Key), StringComparison.InvariantCultureIgnoreCase)
						|| fileName.StartsWith(BXPath.Combine(vPath, item.Key) + BXPath.AltDirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
					{
                        GetUserAccessType(item.Value, user, verb, accessesDictionary);
					}
				}
			}

            // Several keys can hold the same operation, e.g. "View*admins" and "View**", so each
            // distinct operation is listed only once.
            List<string> list = new List<string>();
            foreach (var v in accessesDictionary)
            {
                if (!list.Contains(v.Value))
                {
                    list.Add(v.Value);
                }
            }

            string[] retval = new string[list.Count];
            list.CopyTo(retval, 0);
            return retval;
		}

		/// <summary>
		/// Returns roles which are allowed to perform the operation on a file
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="operation">The operation type.</param>
		/// <returns>Array of role names</returns>
		public static string[] GetOperationRoles(string fileName, string operation)
		{
			if (fileName == null)
			{
				throw new ArgumentNullException("fileName");
			}
			if (operation == null)
			{
				throw new ArgumentNullException("operation");
			}

			// Allows add role names and denies remove them, in path order then file order. A deny
			// further down the path therefore cancels an allow set higher up, and a later allow
			// can restore it.
			BXParamsBag<string> rolesBag = new BXParamsBag<string>();

			fileName = BXPath.ToVirtualRelativePath(fileName);

			string[] currentDirs = fileName.Split(new char[] { BXPath.AltDirectorySeparatorChar });

			string vPath = "~";
			string physPath = BXPath.AppPath;
			for (int i = 0; i < currentDirs.Length; i++)
			{
				string currentDir = currentDirs[i];
				if (i > 0)
				{
					vPath += "/" + currentDir;
					physPath += BXPath.DirectorySeparatorChar + currentDir;
				}

				LoadFile(vPath, physPath);

				SortedDictionary<string, List<BXFileAuthorizationElement>> rulesItem;
				lock (lockObject)
					rulesItem = rules[vPath];
				foreach (KeyValuePair<string, List<BXFileAuthorizationElement>> item in rulesItem)
				{
					if (string.IsNullOrEmpty(item.Key)
						|| fileName.Equals(BXPath.Combine(vPath, item.Key), StringComparison.InvariantCultureIgnoreCase)
						|| fileName.StartsWith(BXPath.Combine(vPath, item.Key) + BXPath.AltDirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
					{
						foreach (BXFileAuthorizationElement element in item.Value)
						{
							if (!string.Equals(element.Type, operation, StringComparison.InvariantCultureIgnoreCase))
							{
								continue;
							}

							if (element.Action == BXFileAuthorizationElementAction.Allow)
							{
								foreach (string role in element.Roles)
								{
									if (!rolesBag.ContainsKey(role))
									{
										rolesBag.Add(role, role);
									}
								}
							}
							else
							{
								foreach (string role in element.Roles)
								{
									rolesBag.Remove(role);
								}
							}
						}
					}
				}
			}

			string[] retval = new string[rolesBag.Count];
			rolesBag.Values.CopyTo(retval, 0);
			return retval;
		}

        /// <summary>
        /// Добавляет типы операций подходящих правил в результирующий словарь.
        /// </summary>
        /// <param name="elemList"></param>
        /// <param name="user"></param>
        /// <param name="dict"></param>
        private static void GetUserAccessType(List<BXFileAuthorizationElement> elemList, IPrincipal user, string verb, Dictionary<string, string> dict)
        {
            if (user != null)
            {
                foreach (var element in elemList)
                {
                    //result[0]: authorization setting: 'Y' - Allow and 'N' - Deny
                    //result[1]: type of operation
                    //result[2]: roles or users type: 'G' - Role and 'U' - User
                    //result[3,...]: define roles or users to current user (AppUser)
                    string[] result = element.GetUserAccessType(user, verb);
                    // A null result means the element does not apply to this user or verb, and it
                    // leaves the dictionary unchanged.
                    if (result != null)
                    {
                        if (result[2] == "G")
                        {
                            if (result[0] == "Y")
                            {
                                for (int j = 3; j < result.Length; j++)
                                {
                                    string key = result[1] + "*" + result[j];
                                    if (!dict.ContainsKey(key))
                                    {
                                        dict.Add(key, result[1]);
                                    }
                                }
                            }
                            else
                            {
                                for (int j = 3; j < result.Length; j++)
                                {
                                    string key = result[1] + "*" + result[j];
                                    if (dict.ContainsKey(key))
                                    {
                                        dict.Remove(key);
                                    }
                                }
                            }
                        }
                        else if (result[0] == "Y")
                        {
                            string key = result[1] + "**";
                            if (!dict.ContainsKey(key))
                            {
                                dict.Add(key, result[1]);
                            }
                        }
                        else
                        {
                            // Keys are copied to an array first because removing from a Dictionary
                            // during enumeration throws.
                            string[] keysArray = new string[dict.Count];
                            dict.Keys.CopyTo(keysArray, 0);
                            foreach (var key in keysArray)
                            {
                                if (dict[key] == result[1])
                                {
                                    dict.Remove(key);
                                }
                            }
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Loads the rules for a specific files
		/// </summary>
		/// <param name="path">The path.</param>
		private static void LoadFile(string path, string physicalPath)
		{
			string authConfigPath = physicalPath + BXPath.DirectorySeparatorChar + "authorization.config";
			//это кеширование - чтобы не перечитывать файл при проверке прав
			BXPathWatcher depFile = null;
			// These reads happen under the lock, but concurrent callers may still both reload;
			// each reload rewrites the same entries.
			lock (lockObject)
			{
				if (cacheDependencies.ContainsKey(authConfigPath))
				{
					depFile = cacheDependencies[authConfigPath];
				}

				// The cache is reused only while the watcher reports no change. With no watcher (a
				// missing file) the folder is reread on every call.
				if (depFile != null && !depFile.HasChanged)//файл не изменен
				{
					if (rules.ContainsKey(path))
					{
						return;
					}
				}
			}
			//конец

			SortedDictionary<string, List<BXFileAuthorizationElement>> retval =
				new SortedDictionary<string, List<BXFileAuthorizationElement>>(comparer);

			bool fileExists = File.Exists(authConfigPath);
			if (fileExists)
			{
				XmlDocument xmlDocument = new XmlDocument();
				// A null resolver keeps the loader from fetching external DTDs or entities named
				// in the file.
				xmlDocument.XmlResolver = null;
				xmlDocument.Load(authConfigPath);

				XmlElement root = xmlDocument.DocumentElement;
				if (string.Compare(root.Name, "BXConfig") != 0)
				{
					throw new XmlException(string.Format("Bad structure of config file: {0}", authConfigPath));
				}

				foreach (XmlNode allowOrLocation in root.ChildNodes)
				{
					BXFileAuthorizationElement elem;
					//элементы позволяющие работать с данным директории
					if (string.Compare(allowOrLocation.Name, "authorization") == 0)
					{
						foreach (XmlNode allowOrDeny in allowOrLocation.ChildNodes)
						{
							BXFileAuthorizationElementAction action;
							if (string.Compare(allowOrDeny.Name, "allow") == 0)
							{
								action = BXFileAuthorizationElementAction.Allow;
							}
							else if (string.Compare(allowOrDeny.Name, "deny") == 0)
							{
								action = BXFileAuthorizationElementAction.Deny;
							}
							else
							{
								// Unknown child elements under a top-level authorization element
								// are skipped. Inside a location they are read as deny instead,
								// see below.
								continue;
							}

							elem = new BXFileAuthorizationElement(action);

							XmlAttributeCollection attrs = allowOrDeny.Attributes;
							XmlAttribute elemType = (XmlAttribute)attrs.GetNamedItem("type");
							if (elemType != null)
							{
								elem.Type = elemType.Value;
							}
							XmlAttribute elemRoles = (XmlAttribute)attrs.GetNamedItem("roles");
							if (elemRoles != null)
							{
								elem.RolesString = elemRoles.Value;
							}
							XmlAttribute elemUsers = (XmlAttribute)attrs.GetNamedItem("users");
							if (elemUsers != null)
							{
								elem.UsersString = elemUsers.Value;
							}
							XmlAttribute elemVerbs = (XmlAttribute)attrs.GetNamedItem("verbs");
							if (elemVerbs != null)
							{
                                elem.VerbsString = elemVerbs.Value;
							}

							if (!retval.ContainsKey(string.Empty))
							{
								retval.Add(string.Empty, new List<BXFileAuthorizationElement>());
							}

							retval[string.Empty].Add(elem);
						}
					}
					//элементы локализующие действия в файлах/поддиректориях данной директории
					else if (string.Compare(allowOrLocation.Name, "location") == 0)
					{
						XmlAttributeCollection locationAttrs = allowOrLocation.Attributes;
						XmlAttribute elemPath = (XmlAttribute)locationAttrs.GetNamedItem("path");

						// A location element without a path attribute throws
						// NullReferenceException here.
						string authPath = elemPath.Value;

						authPath = BXPath.NormalizePathPart(authPath);

						if (string.IsNullOrEmpty(authPath))
						{
							authPath = string.Empty;
						}

						foreach (XmlNode authorization in allowOrLocation.ChildNodes)
						{
							if (string.Compare(authorization.Name, "authorization") != 0)
							{
								throw new XmlException(string.Format("Bad structure of config file: {0}", authConfigPath));
							}

							foreach (XmlNode allowOrDeny in authorization.ChildNodes)
							{
								BXFileAuthorizationElementAction action;
								if (string.Compare(allowOrDeny.Name, "allow") == 0)
								{
									action = BXFileAuthorizationElementAction.Allow;
								}
								else
								{
									action = BXFileAuthorizationElementAction.Deny;
								}

								elem = new BXFileAuthorizationElement(action);

								XmlAttributeCollection attrs = allowOrDeny.Attributes;
								XmlAttribute elemType = (XmlAttribute)attrs.GetNamedItem("type");
								if (elemType != null)
								{
									elem.Type = elemType.Value;
								}
								XmlAttribute elemRoles = (XmlAttribute)attrs.GetNamedItem("roles");
								if (elemRoles != null)
								{
									elem.RolesString = elemRoles.Value;
								}
								XmlAttribute elemUsers = (XmlAttribute)attrs.GetNamedItem("users");
								if (elemUsers != null)
								{
									elem.UsersString = elemUsers.Value;
								}
								XmlAttribute elemVerbs = (XmlAttribute)attrs.GetNamedItem("verbs");
								if (elemVerbs != null)
								{
                                    elem.VerbsString = elemVerbs.Value;
								}

								if (!retval.ContainsKey(authPath))
								{
									retval.Add(authPath, new List<BXFileAuthorizationElement>());
								}

								retval[authPath].Add(elem);
							}
						}
					}
					else
					{
						throw new XmlException(string.Format("Bad structure of config file: {0}", authConfigPath));
					}
				}

				// The old watcher is disposed and replaced, so later calls see HasChanged reset
				// for the freshly parsed content.
				lock (lockObject)
				{
					if (cacheDependencies.ContainsKey(authConfigPath))
					{
						var oldDepFile = cacheDependencies[authConfigPath];
						cacheDependencies.Remove(authConfigPath);
						oldDepFile.Dispose();
						oldDepFile = null;
					}
					depFile = null;
                    cacheDependencies[authConfigPath] = new BXPathWatcher(authConfigPath);
				}
			}

			// The new rule set replaces the old one even when the file has vanished, so deleting a
			// config file revokes its rules once it is reread.
			lock(lockObject)
			{
				rules[path] = retval;
			}
		}

		/// <summary>
		/// Returns array of global operation rights for specified file
		/// </summary>
		/// <param name="path">The file path (can be virtual, physical or relative to AppRoot)</param>
		/// <param name="role">The role name</param>
		/// <returns>Array of global operation names which are allowed for a file</returns>
		public static string[] GetGlobalRights(string path, string role)
		{
			return GetGlobalRights(path, role, false, false);
		}

		/// <summary>
		/// Returns array of global operation rights for specified file
		/// </summary>
		/// <param name="path">The file path (can be virtual, physical or relative to AppRoot)</param>
		/// <param name="role">The role name</param>
		/// <param name="includeSubRoles">Should we include subroles</param>
		/// <param name="cachePrincipalInContext">Should we cache the principal in context</param>
		/// <returns>Array of global operation names which are allowed for a file</returns>
		public static string[] GetGlobalRights(string path, string role, bool includeSubRoles, bool cachePrincipalInContext)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			if (role == null)
			{
				throw new ArgumentNullException("role");
			}

			IPrincipal user;
			// When caching is on, the first principal stored in the request is reused for later
			// calls whatever role they pass. Callers must use one role per request with this flag.
			if (cachePrincipalInContext && HttpContext.Current != null && HttpContext.Current.Items.Contains(FakePrincipalCacheKey))
			{
				user = (IPrincipal)HttpContext.Current.Items[FakePrincipalCacheKey];
			}
			else
			{
				if (role == "*")	//anonymous
				{
					user = new BXFakeRolelessPrincipal(true);
				}
				else if (role == "?")	//authenticated
				{
					user = new BXFakeRolelessPrincipal(false);
				}
				else	//regular role
				{
					user = new BXFakeRolePrincipal(role, true, includeSubRoles);
				}
			}

			if (cachePrincipalInContext && HttpContext.Current != null)
			{
				HttpContext.Current.Items[FakePrincipalCacheKey] = user;
			}

            // An empty verb is passed so verb-restricted rules are judged without a request
            // method.
            return GetUserOperations(path, user, string.Empty);
		}

		/// <summary>
		/// Returns array of global operation rights for specified folder of file
		/// </summary>
		/// <param name="path">The file path (can be virtual, physical or relative to AppRoot)</param>
		/// <param name="role">The role name</param>
		/// <returns>Array of global operation names which are allowed for a file</returns>
		public static string[] GetParentGlobalRights(string path, string role)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			if (role == null)
			{
				throw new ArgumentNullException("role");
			}

			path = BXPath.ToRelativePath(path);
			string folder = string.Empty;
			string filename = string.Empty;
			if (!BXPath.BreakExistingPath(path, ref folder, ref filename))
			{
				return new string[] { };
			}
			// For a folder path with no file name, rights are taken from its parent. For example,
			// "a\b" gives "a", and "a" gives "" (the site root).
			if (string.IsNullOrEmpty(filename))
			{
				if (string.IsNullOrEmpty(folder))
				{
					return new string[] { };
				}
				int lastslashIdx = folder.LastIndexOf(Path.DirectorySeparatorChar);
				if (lastslashIdx == -1)
				{
					folder = string.Empty;
				}
				else
				{
					folder = folder.Substring(0, lastslashIdx).Trim();
				}
			}
			return GetGlobalRights(folder, role);
		}

		/// <summary>
		/// Returns array of local operation rights for specified file
		/// </summary>
		/// <param name="path">The file path (can be virtual, physical or relative to AppRoot)</param>
		/// <param name="role">The role name</param>
		/// <param name="authFileCache">Do not set this parameter yourself</param>
		/// <returns>Array of local operation names which are allowed for a file</returns>
		public static BXRulePair[] GetLocalRights(string path, string role, Dictionary<string, BXAuthorizationFile> authFileCache)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			if (role == null)
			{
				throw new ArgumentNullException("role");
			}

			path = BXPath.ToRelativePath(path);
			// "*" and "?" are kept in a rule's users list; every other role name is kept in its
			// roles list.
			bool isAnonOrAuth = (role == "*" || role == "?");

			string directoryPath = string.Empty;
			string filename = string.Empty;
			if (!BXPath.BreakExistingPath(path, ref directoryPath, ref filename))
			{
				return new BXRulePair[] { };
			}

			BXAuthorizationFile authFile;
			// A shared cache lets several calls reuse one parsed file per folder, keyed by folder
			// path.
			if (authFileCache != null)
			{
				if (!authFileCache.ContainsKey(directoryPath))
				{
					authFile = new BXAuthorizationFile();
					authFile.Load(directoryPath);
                    authFileCache.Add(directoryPath, authFile);
				}
				else
				{
					authFile = authFileCache[directoryPath];
				}
			}
			else
			{
				authFile = new BXAuthorizationFile();
				authFile.Load(directoryPath);
			}

			Collection<BXAuthorizationRule> rules = null;
			if (string.IsNullOrEmpty(filename))
			{
				rules = authFile;	//whole file access
			}
			else if (authFile.Locations.ContainsKey(filename))
			{
				rules = authFile.Locations[filename];	//concrete file rules
			}

			if (rules == null)
			{
				return new BXRulePair[] { };
			}

			Dictionary<string, BXRulePair> retval = new Dictionary<string, BXRulePair>();
			foreach (BXAuthorizationRule rule in rules)
			{
				if ((!isAnonOrAuth && rule.Roles.Contains(role))
					|| (isAnonOrAuth && rule.Users.Contains(role)))
				{
					retval[rule.Type] = new BXRulePair(rule.Type, rule.Allow);
				}
			}

			BXRulePair[] retvalArray = new BXRulePair[retval.Count];
			retval.Values.CopyTo(retvalArray, 0);
			
			return retvalArray;
		}

		/// <summary>
		/// Returns array of local operation rights for specified file
		/// </summary>
		/// <param name="path">The file path (can be virtual, physical or relative to AppRoot)</param>
		/// <param name="role">The role name</param>
		/// <returns>Array of local operation names which are allowed for a file</returns>
		public static BXRulePair[] GetLocalRights(string path, string role)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			if (role == null)
			{
				throw new ArgumentNullException("role");
			}

			return GetLocalRights(path, role, null);
		}

		/// <summary>
		/// Removes the role from every rule of the given type, drops rules left with no roles and
		/// no users, then, unless deleting, appends one fresh rule. As a result each role holds at
		/// most one entry per type in this scope. Returns false when the path does not exist or the
		/// save fails.
		/// </summary>
		private static bool ModifyLocalRight(string path, string role, string type, bool delete, bool allow, Dictionary<string, BXAuthorizationFile> authFileCache, bool saveIfCache)
		{
			bool isAnonOrAuth = (role == "?" || role == "*");
			path = BXPath.ToRelativePath(path);

			string directoryPath = string.Empty;
			string filename = string.Empty;
			if (!BXPath.BreakExistingPath(path, ref directoryPath, ref filename))
			{
				return false;
			}

			BXAuthorizationFile authFile;
			bool save = true;
			if (authFileCache != null)
			{
				// With a cache, saving is deferred unless saveIfCache is set; the caller then
				// saves the cached files.
				save = saveIfCache;
				if (!authFileCache.ContainsKey(directoryPath))
				{
					authFile = new BXAuthorizationFile();
					authFile.Load(directoryPath);
					authFileCache.Add(directoryPath, authFile);
				}
				else
				{
					authFile = authFileCache[directoryPath];
				}
			}
			else
			{
				authFile = new BXAuthorizationFile();
				authFile.Load(directoryPath);
			}

			Collection<BXAuthorizationRule> rules;
			if (string.IsNullOrEmpty(filename))
			{
				rules = authFile;	//whole file access
			}
			else
			{
				if (!authFile.Locations.ContainsKey(filename))
				{
					authFile.Locations.Add(filename, new Collection<BXAuthorizationRule>());
				}
				rules = authFile.Locations[filename];	//concrete file rules
			}

			// Empty rules are collected and removed after the loop because the collection cannot
			// change during enumeration.
			List<BXAuthorizationRule> emptyRules = new List<BXAuthorizationRule>();
			foreach (BXAuthorizationRule rule in rules)
			{
				if (!string.Equals(rule.Type, type, StringComparison.InvariantCultureIgnoreCase))
				{
					continue;
				}

				if ((!isAnonOrAuth && rule.Roles.Contains(role))
					|| (isAnonOrAuth && rule.Users.Contains(role)))
				{
					if (!isAnonOrAuth)
					{
						// Loops until Remove returns false, so duplicate entries of the role are
						// all removed.
						while (rule.Roles.Remove(role)) { }
					}
					else
					{
						while (rule.Users.Remove(role)) { }
					}

					if (rule.Roles.Count == 0 && rule.Users.Count == 0)
					{
						emptyRules.Add(rule);
					}
				}
			}

			foreach (BXAuthorizationRule rule in emptyRules)
			{
				rules.Remove(rule);
			}

			if (!delete)
			{
				BXAuthorizationRule newRule = new BXAuthorizationRule(allow);
				newRule.Type = type;
				if (!isAnonOrAuth)
				{
					newRule.Roles.Add(role);
				}
				else
				{
					newRule.Users.Add(role);
				}
				rules.Add(newRule);
			}

			// True without writing when saving is deferred.
			return !save || authFile.Save(directoryPath);
		}

		/// <summary>
		/// Sets specific operation right
		/// </summary>
		/// <param name="path">The file path</param>
		/// <param name="role">The role name</param>
		/// <param name="type">The operation type to modify</param>
		/// <param name="allow">True if operation is allowed, otherwise - false</param>
		/// <param name="authFileCache">The authorization files cache</param>
		/// <param name="saveIfCache">True if authorization files should be saved as soon as they are put to cache if function execution succeeded, otherwise - false</param>
		public static bool SetLocalRight(string path, string role, string type, bool allow, Dictionary<string, BXAuthorizationFile> authFileCache, bool saveIfCache)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			if (role == null)
			{
				throw new ArgumentNullException("role");
			}
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}

			return ModifyLocalRight(path, role, type, false, allow, authFileCache, saveIfCache);
		}

		/// <summary>
		/// Sets specific operation right
		/// </summary>
		/// <param name="path">The file path</param>
		/// <param name="role">The role name</param>
		/// <param name="type">The operation type to modify</param>
		/// <param name="allow">True if operation is allowed, otherwise - false</param>
		public static bool SetLocalRight(string path, string role, string type, bool allow)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			if (role == null)
			{
				throw new ArgumentNullException("role");
			}
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}
			return ModifyLocalRight(path, role, type, false, allow, null, true);
		}

		/// <summary>
		/// Deletes specific operation right
		/// </summary>
		/// <param name="path">The file path</param>
		/// <param name="role">The role name</param>
		/// <param name="type">The operation type to delete</param>
		/// <param name="authFileCache">The authorization files cache</param>
		/// <param name="saveIfCache">True if authorization files should be saved as soon as they are put to cache if function execution succeeded, otherwise - false</param>
		public static bool DeleteLocalRight(string path, string role, string type, Dictionary<string, BXAuthorizationFile> authFileCache, bool saveIfCache)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			if (role == null)
			{
				throw new ArgumentNullException("role");
			}
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}
			return ModifyLocalRight(path, role, type, true, true, authFileCache, saveIfCache);
		}

		/// <summary>
		/// Deletes specific operation right
		/// </summary>
		/// <param name="path">The file path</param>
		/// <param name="role">The role name</param>
		/// <param name="type">The operation type to delete</param>
		public static bool DeleteLocalRight(string path, string role, string type)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			if (role == null)
			{
				throw new ArgumentNullException("role");
			}
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}
			return ModifyLocalRight(path, role, type, true, true, null, true);
		}

		/// <summary>
		/// Returns the display name for given access type code
		/// </summary>
		/// <param name="actionType">The access type</param>
		/// <returns>The display name of an access type in current culture</returns>
		public static string GetActionTypeDisplayName(string actionType)
		{
			// An empty string is rejected the same way as null.
			if (string.IsNullOrEmpty(actionType))
			{
				throw new ArgumentNullException("actionType");
			}
			return BXLoc.GetModuleMessage("main", "FileActionType." + actionType);
		}

		public static BXFileAuthorizationState BuildAuthorizationState()
		{
			return BuildAuthorizationState((Predicate<string>)null);
		}

		public static BXFileAuthorizationState BuildAuthorizationState(string directionVirtualPath)
		{
			BXFileAuthorizationState state = new BXFileAuthorizationState();
			Dictionary<string, BXRole> rolesCache = new Dictionary<string, BXRole>();
			// Only subfolders accepted by IsSubDir against directionVirtualPath are descended
			// into; the root "~" itself is always processed.
			BuildAuthorizationStateInternal(state, "~", rolesCache, delegate(string vp)
				{
					return BXPathComparer.IsSubDir(vp, directionVirtualPath);
				});
			return state;
		}

		public static BXFileAuthorizationState BuildAuthorizationState(Predicate<string> virtualPathFilter)
		{
			BXFileAuthorizationState state = new BXFileAuthorizationState();
			Dictionary<string, BXRole> rolesCache = new Dictionary<string, BXRole>();
			if (virtualPathFilter == null || virtualPathFilter("~"))
			{
				BuildAuthorizationStateInternal(state, "~", rolesCache, virtualPathFilter);
			}
			return state;
		}

		/// <summary>
		/// Adds rules to state[path][type][roleId]. A later rule for the same role and type
		/// overwrites an earlier one. Role names that BXRoleManager cannot resolve are skipped; the
		/// lookup result, null included, is cached per name.
		/// </summary>
		private static void BuildAuthorizationStateProcessCollection(BXFileAuthorizationState state, string path, Collection<BXAuthorizationRule> rules, Dictionary<string, BXRole> rolesCache)
		{
			// Empty rule sets add no entry for the path.
			if (rules.Count == 0)
			{
				return;
			}

			if (!state.ContainsKey(path))	// ensure we have operations dictionary
			{
				state.Add(path, new BXParamsBag<Dictionary<int, bool>>());
			}

			BXParamsBag<Dictionary<int, bool>> file = state[path];

			foreach (BXAuthorizationRule rule in rules)
			{
				if (!file.ContainsKey(rule.Type))	// ensure we have operation dictionary
				{
					file.Add(rule.Type, new Dictionary<int, bool>());
				}

				Dictionary<int, bool> operation = file[rule.Type];

				foreach (string role in rule.Roles)
				{
					if (!rolesCache.ContainsKey(role))
					{
						rolesCache.Add(role, BXRoleManager.GetRole(role));
					}

					BXRole envRole = rolesCache[role];

					if (envRole != null)
					{
						operation[envRole.RoleId] = rule.Allow;
					}
				}
			}
		}

		/// <summary>
		/// Walks the folder tree depth first from path, taking each folder's own rules and its
		/// location rules. A folder rejected by the filter is skipped along with all folders below
		/// it.
		/// </summary>
		private static void BuildAuthorizationStateInternal(BXFileAuthorizationState state, string path, Dictionary<string, BXRole> rolesCache, Predicate<string> virtualPathFilter)
		{
			if (BXSecureIO.FileExists(BXPath.Combine(path, "authorization.config")))
			{
				BXAuthorizationFile parsedFile = new BXAuthorizationFile();

				parsedFile.Load(path);

				BuildAuthorizationStateProcessCollection(state, path, parsedFile, rolesCache);

				foreach (KeyValuePair<string, Collection<BXAuthorizationRule>> location in parsedFile.Locations)
				{
					BuildAuthorizationStateProcessCollection(state, BXPath.Combine(path, location.Key), location.Value, rolesCache);
				}
			}

			DirectoryInfo info = new DirectoryInfo(BXPath.ToPhysicalPath(path));
			foreach (DirectoryInfo subDir in info.GetDirectories())
			{
				string vp = BXPath.Combine(path, subDir.Name);
				if (virtualPathFilter == null || virtualPathFilter(vp))
				{
					BuildAuthorizationStateInternal(state, vp, rolesCache, virtualPathFilter);
				}
			}
		}

		/// <summary>
		/// Identity used for role-based rights queries, with no name and only the authenticated
		/// flag set.
		/// </summary>
		private class BXFakeIdentity : IIdentity
		{
			private bool _Authenticated;

			public BXFakeIdentity(bool authenticated)
			{
				_Authenticated = authenticated;
			}

			#region IIdentity Members

			public string AuthenticationType
			{
				get { return string.Empty; }
			}

			public bool IsAuthenticated
			{
				get { return _Authenticated; }
			}

			public string Name
			{
				get { return string.Empty; }
			}

			#endregion
		}

		/// <summary>
		/// Principal used to test what a role may do, without involving any real user.
		/// </summary>
		private class BXFakeRolePrincipal : IPrincipal
		{
			private IIdentity _Identity;
			private string _Role;
			private bool includeSubRoles;
			private BXRoleCollection roles;

			public BXFakeRolePrincipal(string role, bool authenticated, bool includeSubRoles)
			{
				_Role = role;
				this.includeSubRoles = includeSubRoles;
				_Identity = new BXFakeIdentity(authenticated);
			}

			#region IPrincipal Members

			public IIdentity Identity
			{
				get { return _Identity; }
			}

			public bool IsInRole(string role)
			{
				if (string.Equals(_Role, role, StringComparison.InvariantCultureIgnoreCase))
				{
					return true;
				}
				if(includeSubRoles)
				{
					// Throws NullReferenceException if the queried role does not exist.
					BXRole r = BXRoleManager.GetRole(role);
					// Role ids 2 and 3 are reported as held whenever subroles are included.
					if (r.RoleId == 2 || r.RoleId == 3)
					{
						return true;
					}
					if(roles == null)
					{
						// Subroles are loaded once per principal and kept, which is another reason
						// to reuse a principal cached in the request.
						roles = BXRoleManager.GetRole(_Role).GetSubRoles();
					}
					return roles.Exists(delegate(BXRole item)
					{
						return item.RoleId == r.RoleId;
					});
				}
				return false;
			}

			#endregion
		}

		/// <summary>
		/// Principal with no roles, standing for anonymous or authenticated users in rights
		/// queries.
		/// </summary>
		private class BXFakeRolelessPrincipal : IPrincipal
		{
			private IIdentity _Identity;

			public BXFakeRolelessPrincipal(bool authenticated)
			{
				_Identity = new BXFakeIdentity(authenticated);
			}

			#region IPrincipal Members

			public IIdentity Identity
			{
				get { return _Identity; }
			}

			public bool IsInRole(string role)
			{
				return false;
			}

			#endregion
		}
    }
}
