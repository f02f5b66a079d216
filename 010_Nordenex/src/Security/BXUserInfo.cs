using System;
using System.Collections.Generic;
using Nordenex.DataLayer;
using System.Web;
using System.IO;
using System.Xml;
using System.Data;

namespace Nordenex.Security
{
	/// <summary>
	/// Represents user information
	/// </summary>
	public class BXUserInfo
	{
		#region -- Construct --
		/// <summary>
		/// Creates a new instance of the class
		/// </summary>
		/// <param name="id">The identifier of the requested user</param>
		/// <exception cref="ArgumentException">If <paramref name="id"/> is not defined</exception>
		public BXUserInfo(int id)
		{
			// Ids must be positive. Whether the user exists is not checked until a loaded property
			// is read.
			if (id <= 0)
				throw new ArgumentException("Is not defined", "id");

			this.id = id;
		}
		#endregion

		#region -- Data --
		bool isLoaded;
		bool exists;
		int id;
		string name = string.Empty;
		string providerName = string.Empty;
		bool isApproved;
		/// <summary>
		/// Starts true so a user that is missing or not yet loaded reads as locked out and not
		/// approved.
		/// </summary>
		bool isLockedOut = true;
		string roleXml = string.Empty;
		string[] roleNames;
		#endregion

		/// <summary>
		/// Ensures data is loaded
		/// </summary>
		void EnsureLoaded()
		{
			if (isLoaded)
				return;

			// Set before the query, so the lookup runs at most once per instance, even when no row
			// is found.
			isLoaded = true;
			var cmd = new BXSqlCommand("UserInfo_SelectById", CommandType.StoredProcedure);
			cmd.AddParameter("@Id", SqlDbType.Int, id);
			using (cmd)
			using (BXSqlDataReader reader = cmd.ExecuteReader())
			// When no row is returned, the defaults above are kept. Columns 1 to 5 are read by
			// position.
			if (this.exists = reader.Read())
			{
				this.name = reader.GetStringRaw(1);
				this.providerName = reader.GetStringRaw(2);
				this.isApproved = reader.GetBoolean(3);
				this.isLockedOut = reader.GetBoolean(4);
				this.roleXml = reader.GetStringRaw(5);
			}
		}

		/// <summary>
		/// Gets a value indicating whether this user exists
		/// </summary>
		public bool Exists
		{
			get { EnsureLoaded(); return this.exists; }
		}

		/// <summary>
		/// Gets the user identifier
		/// </summary>
		public int Id
		{
			get { return this.id; }
		}

		/// <summary>
		/// Gets the username
		/// </summary>
		public string Name
		{
			get { EnsureLoaded(); return this.name; }
		}

		/// <summary>
		/// Gets the provider name
		/// </summary>
		public string ProviderName
		{
			get { EnsureLoaded(); return this.providerName; }
		}

		/// <summary>
		/// Gets a value indicating whether the user is approved
		/// </summary>
		public bool IsApproved
		{
			get { EnsureLoaded(); return this.isApproved; }
		}

		/// <summary>
		/// Gets a value indicating whether the user is locked out
		/// </summary>
		public bool IsLockedOut
		{
			get { EnsureLoaded(); return this.isLockedOut; }
		}

		/// <summary>
		/// Gets a value indicating whether the user belongs to the specified role
		/// </summary>
		/// <param name="roleName">The name of the role</param>
		/// <returns>True if the user belongs to the specified role, otherwise false</returns>
		public bool BelongsToRole(string roleName)
		{
			// A null or empty role name throws rather than returning false.
			if (string.IsNullOrEmpty(roleName))
				throw new ArgumentException("Is not defined", "roleName");

			var roles = this.RoleNames;
			for (int i = 0; i < roles.Length; i++)
			{
				// Role names are matched case-insensitively.
				if (string.Equals(roleName, roles[i], System.StringComparison.OrdinalIgnoreCase))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Gets the role names this user belongs to.
		/// </summary>
		public string[] RoleNames
		{
			get 
			{ 
				// Parsed once per instance. The same array is returned on every later call.
				if (this.roleNames != null)
					return this.roleNames;

				EnsureLoaded();

				if (string.IsNullOrEmpty(this.roleXml))
					return this.roleNames = new string[0];

				using (StringReader sr = new StringReader(this.roleXml))
				{
					XmlReaderSettings xSets = new XmlReaderSettings();
					xSets.CloseInput = false;
					// Fragment mode allows several top-level elements, e.g. <role name="A"/><role
					// name="B"/> gives ["A", "B"].
					xSets.ConformanceLevel = ConformanceLevel.Fragment;
					xSets.IgnoreComments = true;
					xSets.IgnoreWhitespace = true;
					xSets.ValidationType = ValidationType.None;
					xSets.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;
					using (var xr = XmlReader.Create(sr, xSets))
					{
						var roles = new List<string>();
						while (xr.Read())
						{
							// Role elements without a name attribute are skipped.
							if ((xr.NodeType == XmlNodeType.Element) && string.Equals(xr.Name, "role", StringComparison.Ordinal) && xr.MoveToAttribute("name"))
								roles.Add(xr.Value);
						}

						return this.roleNames = roles.ToArray();
					}
				}

			}
		}
	}
}
