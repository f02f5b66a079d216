/*
 * Holds the allow and deny rules of a configuration section as a keyed collection and folds them
 * into a list of rights for a user. Rules keep their configuration order, and GetUserAccessType
 * walks them in that order, so a later rule can add or remove what an earlier one added.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Web.Util;

namespace Nordenex.Security
{
	[ConfigurationCollection(typeof(BXAuthorizationConfigElement), AddItemName = "allow,deny", CollectionType = ConfigurationElementCollectionType.BasicMap)]
	public class BXAuthorizationConfigElementCollection : ConfigurationElementCollection
	{
		private static ConfigurationPropertyCollection _properties;

		static BXAuthorizationConfigElementCollection()
		{
			_properties = new ConfigurationPropertyCollection();
		}
		public void Add(BXAuthorizationConfigElement elem)
		{
			// An index of -1 makes the base append the element at the end.
			BaseAdd(-1, elem);
		}
		public void Clear()
		{
			base.BaseClear();
		}
		public BXAuthorizationConfigElement Get(int index)
		{
			return (BXAuthorizationConfigElement)BaseGet(index);
		}
		/// <summary>
		/// Compares with object.Equals, so it returns the first element equal under the element's
		/// own Equals, which need not be the same instance.
		/// </summary>
		public int IndexOf(BXAuthorizationConfigElement elem)
		{
			for (int i = 0; i < this.Count; i++)
				if (object.Equals(this.Get(i), elem))
					return i;
			return -1;
		}
		public BXAuthorizationConfigElement this[int index]
		{
			get { return (BXAuthorizationConfigElement)this.BaseGet(index); }
			set
			{
				// Replaces the element when the slot is filled; otherwise it only inserts at the
				// index.
				if (this.BaseGet(index) != null)
					this.BaseRemoveAt(index);
				this.BaseAdd(index, value);
			}
		}

		protected override ConfigurationPropertyCollection Properties
		{
			get { return _properties; }
		}

		/// <summary>
		/// The match ignores case, so Allow or DENY are also accepted as item names.
		/// </summary>
		protected override bool IsElementName(string elementName)
		{
			switch (elementName.ToLower(CultureInfo.InvariantCulture))
			{
				case "allow":
				case "deny":
					return true;
				default:
					return false;
			}
		}

		public override ConfigurationElementCollectionType CollectionType
		{
			get
			{
				return ConfigurationElementCollectionType.BasicMap;
			}
		}
		protected override ConfigurationElement CreateNewElement()
		{
			return new BXAuthorizationConfigElement();
		}

		/// <summary>
		/// An unrecognised name yields an element whose Action keeps its default.
		/// </summary>
		protected override ConfigurationElement CreateNewElement(string elementName)
		{
			BXAuthorizationConfigElement element = new BXAuthorizationConfigElement();
			switch (elementName.ToLower(CultureInfo.InvariantCulture))
			{
				case "allow":
					element.Action = BXAuthorizationConfigAction.Allow;
					break;
				case "deny":
					element.Action = BXAuthorizationConfigAction.Deny;
					break;
			}
			return element;
		}
		protected override string ElementName
		{
			get
			{
				return String.Empty;
			}
		}

		/// <summary>
		/// False lets several rules with the same action string, which is the key, load without an
		/// error.
		/// </summary>
		protected override bool ThrowOnDuplicate
		{
			get
			{
				return false;
			}
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			return ((BXAuthorizationConfigElement)element)._actionString;
		}
		public void Remove(BXAuthorizationConfigElement element)
		{
			int index = IndexOf(element);
			if (index < 0)
				return;
			BaseRemoveAt(index);
		}

		/// <summary>
		/// An index outside the current range only inserts; nothing is removed first.
		/// </summary>
		public void Set(int index, BXAuthorizationConfigElement elem)
		{
			if (index >= 0 && index < this.Count)
				BaseRemoveAt(index);
			BaseAdd(index, elem);
		}
		public void RemoveAt(int index)
		{
			BaseRemoveAt(index);
		}

		/// <summary>
		/// Each rule result is read as follows: [0] is Y to add keys and anything else to remove
		/// them, [1] is a right, and [2] is G when the entries from [3] on are groups. Keys are
		/// right*group, or right** for a non-group add, and each maps to its right. The distinct
		/// rights left are returned; a null user gets null. Example: [Y,R,G,a,b] then [N,R,G,a]
		/// leaves R*b, giving [R]. A further [N,R,X] removes every R key.
		/// </summary>
		internal string[] GetUserAccessType(System.Security.Principal.IPrincipal user, string verb)
		{
			if (user != null)
			{
				Dictionary<string, string> groups = new Dictionary<string, string>();
				for (int i = 0; i < this.Count; i++)
				{
					BXAuthorizationConfigElement rule = this.Get(i);
					string[] rs = rule.GetUserAccessType(user, verb);
					if (rs != null)
					{
						if (rs[2] == "G")
						{
							if (rs[0] == "Y")
							{
								for (int j = 3; j < rs.Length; j++)
								{
									string groupName = rs[1] + "*" + rs[j];
									if (!groups.ContainsKey(groupName))
										groups.Add(groupName, rs[1]);
								}
							}
							else
							{
								for (int j = 3; j < rs.Length; j++)
								{
									string groupName = rs[1] + "*" + rs[j];
									if (groups.ContainsKey(groupName))
										groups.Remove(groupName);
								}
							}
						}
						else if (rs[0] == "Y")
						{
							string groupName = rs[1] + "**";
							if (!groups.ContainsKey(groupName))
								groups.Add(groupName, rs[1]);
						}
						else
						{
							//deny
							string[] groupList = new string[groups.Count];
							// Keys are copied first because removing entries while enumerating the
							// dictionary's keys would throw.
							groups.Keys.CopyTo(groupList, 0);
							foreach (string key in groupList)
							{
								if (groups[key] == rs[1])
									groups.Remove(key);
							}
						}
					}
				}
				StringCollection rights = new StringCollection();
				// One right can sit under several keys, so it is added only once; order follows
				// dictionary enumeration.
				foreach (KeyValuePair<string, string> pair in groups)
					if (!rights.Contains(pair.Value))
						rights.Add(pair.Value);
				string[] result = new string[rights.Count];
				rights.CopyTo(result, 0);
				return result;
			}
			return null;
		}
	}
}
