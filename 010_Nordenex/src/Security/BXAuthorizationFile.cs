/*
 * Reads and writes authorization.config files that hold allow and deny rules for a folder. The
 * collection itself holds the root rules, and Locations maps normalized sub-paths to their own
 * rule lists. Load parses a BXConfig document into both, Save writes the locations first and the
 * root section last, and the parameterless Save reuses the path from the last Load or Save.
 * PlaceAllAndNotAuthorizedFirst and RemoveEmptyLocations reshape the rules before saving.
 * IsRoleRuleDefined resolves a path to one file's root rules or one of its locations, optionally
 * reusing files through a cache the caller owns.
 */
#region Using directives

using System;
using System.Xml;
using System.Text;

using System.IO;
using Nordenex;
using Nordenex.IO;
using Nordenex.Configuration;
using System.Collections.ObjectModel;
using System.Collections.Generic;



#endregion

namespace Nordenex.Security
{
	public class BXAuthorizationFile : Collection<BXAuthorizationRule>
	{
		private string _Path = "";
		private bool _NewlyCreated = true;
		/// <summary>
		/// Keys are normalized paths compared with BXPathComparer, so both the lookups in
		/// IsRoleRuleDefined and the order of location elements written by Save follow that
		/// comparer.
		/// </summary>
		private SortedDictionary<string, Collection<BXAuthorizationRule>> _Locations = new SortedDictionary<string, Collection<BXAuthorizationRule>>(BXPathComparer.Instance);

		/// <summary>
		/// Reads the allow and deny children of each authorization element into rulesCollection. A
		/// location element is read only at the top level, when filling this, so nested locations
		/// are ignored, and two locations with the same normalized path merge into one list.
		/// </summary>
		private void LoadSection(XmlNode node, Collection<BXAuthorizationRule> rulesCollection)
		{
			foreach (XmlNode childNode in node.ChildNodes)
			{
				if (childNode.Name=="authorization")
				{
					foreach (XmlNode childNode2 in childNode.ChildNodes)
					{
						if ((childNode2.Name=="allow") || (childNode2.Name=="deny"))
						{
							BXAuthorizationRule rule = new BXAuthorizationRule(childNode2.Name=="allow");

							XmlAttribute attr;

							attr = childNode2.Attributes["type"];
							if (attr!=null)
							{
								rule.Type = attr.Value;
							}

							attr = childNode2.Attributes["users"];
							if (attr!=null)
							{
								// Values are split on commas without trimming: users="a, b" yields
								// "a" and " b".
								rule.AddUsers( attr.Value.Split(',') );
							}

							attr = childNode2.Attributes["roles"];
							if (attr!=null)
							{
								rule.AddRoles( attr.Value.Split(',') );
							}

							rulesCollection.Add(rule);
						}
					}
				}
				else if ( (childNode.Name=="location") && (rulesCollection==this) )
				{
					XmlAttribute attrPath = childNode.Attributes["path"];
					if ((attrPath!=null) && (!string.IsNullOrEmpty(attrPath.Value)))
					{
						// The normalized value is written back into the XML node as well as used
						// as the key.
						attrPath.Value = BXPath.NormalizePathPart(attrPath.Value);
						if (!_Locations.ContainsKey(attrPath.Value))
							_Locations[attrPath.Value] = new Collection<BXAuthorizationRule>();

						LoadSection(childNode, _Locations[attrPath.Value]);
					}
				}
			}
		}

		/// <summary>
		/// Appends one authorization element with one rule element per rule. The type attribute is
		/// always written, possibly empty, while users and roles are written only when non-empty,
		/// joined with commas.
		/// </summary>
		private void SaveSection(XmlDocument doc, XmlNode node, Collection<BXAuthorizationRule> rulesCollection)
		{
			XmlElement authorizationNode = doc.CreateElement("authorization");

			foreach (BXAuthorizationRule rule in rulesCollection)
			{
				XmlElement ruleNode = doc.CreateElement(rule.Allow ? "allow" : "deny");
				ruleNode.SetAttribute("type", rule.Type);

				if (rule.Users.Count>0)
				{
					StringBuilder builder = new StringBuilder();

					for (int k = 0; k < rule.Users.Count; k++)
					{
						if (k>0) builder.Append(',');
						builder.Append(rule.Users[k]);
						ruleNode.SetAttribute("users", builder.ToString());
					}
				}

				if (rule.Roles.Count>0)
				{
					StringBuilder builder = new StringBuilder();

					for (int k = 0; k < rule.Roles.Count; k++)
					{
						if (k>0) builder.Append(',');
						builder.Append( rule.Roles[k] );
						ruleNode.SetAttribute("roles", builder.ToString());
					}
				}

				authorizationNode.AppendChild(ruleNode);
			}

			node.AppendChild(authorizationNode);
		}

		/// <summary>
		/// Pulls every "*" and "?" user entry out into its own single-user rule at the front, "*"
		/// rules before "?" rules. Each new rule keeps the source rule's allow flag and type but
		/// not its roles, and a source rule left with no users and no roles is dropped. Example:
		/// [allow bob,*; deny ?] becomes [allow *; deny ?; allow bob].
		/// </summary>
		private void PlaceFirst(Collection<BXAuthorizationRule> rules)
		{
			List<BXAuthorizationRule> removedRules = new List<BXAuthorizationRule>();
			List<BXAuthorizationRule> addedRules = new List<BXAuthorizationRule>();

			foreach ( BXAuthorizationRule rule in rules )
			{
				if (rule.ApplyToAllUsers)
				{
					BXAuthorizationRule newRule = new BXAuthorizationRule(rule.Allow);
					newRule.Users.Add("*");
					newRule.Type = rule.Type;

					// Loops because Remove drops only one occurrence per call.
					while (rule.Users.Remove("*")) { }
					addedRules.Add(newRule);

					if ((rule.Users.Count==0)&&(rule.Roles.Count==0))
					{
						removedRules.Add(rule);
					}
				}
			}

			foreach ( BXAuthorizationRule rule in rules )
			{
				if (rule.ApplyToNonAuthorized)
				{
					BXAuthorizationRule newRule = new BXAuthorizationRule(rule.Allow);
					newRule.Users.Add("?");
					newRule.Type = rule.Type;

					while (rule.Users.Remove("?")) { }
					addedRules.Add(newRule);

					if ((rule.Users.Count==0)&&(rule.Roles.Count==0))
					{
						removedRules.Add(rule);
					}
				}
			}

			// Removal and insertion happen after both loops so the collection is not changed while
			// it is being enumerated.
			foreach ( BXAuthorizationRule rule in removedRules)
			{
				rules.Remove(rule);
			}

			for (int k = 0; k < addedRules.Count; k++)
			{
				rules.Insert(k, addedRules[k]);
			}
		}

		public bool IsNewlyCreated
		{
			get { return _NewlyCreated; }
		}

		public SortedDictionary<string, Collection<BXAuthorizationRule>> Locations
		{
			get { return _Locations; }
		}
		
		/// <summary>
		/// Returns false and keeps the current state when path is null or the folder has no
		/// authorization.config; otherwise it replaces all rules and locations with the file's
		/// contents. A root element other than BXConfig raises XmlException after the old rules
		/// have already been cleared.
		/// </summary>
		public bool Load(string path)
		{
			if (path == null)
				return false;
			path = BXPath.NormalizePath(path);
			
			string fileName = BXPath.ToPhysicalPath( BXPath.Combine(path, "authorization.config") );

			if (!File.Exists(fileName))
				return false;

			_NewlyCreated = false;

			Clear();
			_Locations = new SortedDictionary<string, Collection<BXAuthorizationRule>>(BXPathComparer.Instance);
			_Path = path;

			if (!File.Exists(fileName))
				return true;

			XmlDocument doc = new XmlDocument();
			doc.Load(fileName);
			XmlElement configNode = doc.DocumentElement;
			if (configNode.Name != "BXConfig")
				throw new XmlException( string.Format("Bad structure of authorization file at {0}", path) );
			LoadSection(configNode, this);

			return true;
		}

		public bool Save(string path)
		{
			if (path == null)
				return false;
			// Stored as a virtual relative path so the parameterless Save can map it again later.
			path = BXPath.ToVirtualRelativePath(path);

			_Path = path;
			_NewlyCreated = false;

			string fileName = BXPath.MapPath(BXPath.Combine(path, "authorization.config"));

			XmlDocument doc = new System.Xml.XmlDocument();
			XmlDeclaration declaration = doc.CreateXmlDeclaration("1.0", BXConfigurationUtility.DefaultEncoding.WebName, null);

			XmlNode configNode = doc.CreateElement("BXConfig");

			doc.AppendChild(declaration);
			doc.AppendChild(configNode);

			foreach (KeyValuePair<string, Collection<BXAuthorizationRule>> pair in _Locations)
			{
				XmlNode locationNode = doc.CreateElement("location");
				( (XmlElement) locationNode ).SetAttribute("path", pair.Key); 
				SaveSection(doc, locationNode, pair.Value);
				configNode.AppendChild(locationNode);
			}

			SaveSection(doc, configNode, this);

			// A read-only file would block doc.Save, so its attributes are cleared first and put
			// back afterwards; a newly written file keeps its default attributes.
			FileAttributes attrs = FileAttributes.Normal;
			bool exists = File.Exists(fileName);
			if (exists) 
			{
				attrs = File.GetAttributes(fileName);
				File.SetAttributes(fileName, FileAttributes.Normal);
			}

			doc.Save(fileName);

			if (exists) 
			{
				// restore attributes
				File.SetAttributes(fileName, attrs);
			}

			return true;
		}

		public bool Save()
		{
			// A file that was never loaded from disk or saved has no path to write to.
			if (_NewlyCreated)
				return false;

			return Save(_Path);
		}

		public void PlaceAllAndNotAuthorizedFirst()
		{
			PlaceFirst(this);
			foreach (Collection<BXAuthorizationRule> rules in _Locations.Values)
			{
				PlaceFirst(rules);
			}
		}

		public void RemoveEmptyLocations()
		{
			List<string> keysToDelete = new List<string>();
			// Keys are collected first because entries cannot be removed from the dictionary while
			// it is being enumerated.
			foreach (KeyValuePair<string, Collection<BXAuthorizationRule>> pair in _Locations)
			{
				if (pair.Value.Count==0)
					keysToDelete.Add(pair.Key);
			}

			foreach (string key in keysToDelete)
			{
				_Locations.Remove(key);
			}
		}

		/// <summary>
		/// Splits the normalized path into an existing part, loaded as the folder holding
		/// authorization.config, and a remainder used as the location key; an empty remainder
		/// selects the root rules. Returns true when any rule lists the role, and allow then holds
		/// the flag of the last such rule; otherwise allow stays as passed in.
		/// </summary>
		public static bool IsRoleRuleDefined(string path, string role, ref bool allow, Dictionary<string, BXAuthorizationFile> authFileCache)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			if (role == null)
				throw new ArgumentNullException("role");

			path = BXPath.NormalizePath(path);

			string fileName = string.Empty;
			string pathRest = string.Empty;

			if (!BXPath.BreakExistingPath(path, ref fileName, ref pathRest))
				return false;

			BXAuthorizationFile authFile;

			if (authFileCache != null)
			{
				// A folder without authorization.config is still cached as an empty file, so later
				// calls for it do not read the disk again.
				if (!authFileCache.ContainsKey(fileName))
				{
					authFile = new BXAuthorizationFile();
					authFile.Load(fileName);
					authFileCache.Add(fileName, authFile);
				}
				else
				{
					authFile = authFileCache[fileName];
				}
			}
			else
			{
				authFile = new BXAuthorizationFile();
				authFile.Load(fileName);
			}


			Collection<BXAuthorizationRule> rules = null;
			if (string.IsNullOrEmpty(pathRest))
				rules = authFile;
			else if (authFile.Locations.ContainsKey(pathRest))
				rules = authFile.Locations[pathRest];

			if (rules==null)
				return false;

			bool ruleFound = false;

			foreach (BXAuthorizationRule rule in rules)
			{
				if ( rule.Roles.Contains(role))
				{
					ruleFound = true;
					allow = rule.Allow;
				}
			}

			return ruleFound;
		}

		public static bool IsRoleRuleDefined(string path, string role, ref bool allow)
		{
			return IsRoleRuleDefined(path, role, ref allow, null);
		}
	}
}
