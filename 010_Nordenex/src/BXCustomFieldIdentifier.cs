using System;
namespace Nordenex
{
	///<summary>Represents identifier of the owner entity field.</summary>
	class BXCustomFieldIdentifier
	{
		#region Constructors
		///<summary>Initializes new instance of BXCustomFieldIdentifier class.</summary>
		/// <param name="ownerEntityId">Custom field owner identifier</param>
		/// <param name="name">Custom field name</param>
		public BXCustomFieldIdentifier(string ownerEntityId, string name)
		{
			// The parameter name reported is "ownerId", not "ownerEntityId".
			if (String.IsNullOrEmpty(ownerEntityId))
			{
				throw (new ArgumentException("Is not defined!", "ownerId"));
			}
			if (string.IsNullOrEmpty(name))
			{
				throw (new ArgumentException("Is not defined!", "name"));
			}

			this.ownerEntityId = ownerEntityId;
			this.name = name;
		}

		///<summary>Initializes new instance of BXCustomFieldIdentifier class.</summary>
		///<param name="ownerEntityId">Custom field owner identifier</param>
		///<param name="name">Custom field name</param>
		public BXCustomFieldIdentifier(int ownerEntityId, string name)
		{
			// Any integer is accepted, e.g. 0 becomes the key "0".
			if (string.IsNullOrEmpty(name))
			{
				throw (new ArgumentException("Is not defined!", "name"));
			}

			this.ownerEntityId = ownerEntityId.ToString();
			this.name = name;
		}

		///<summary>Initializes new instance of BXCustomFieldIdentifier class.</summary>
		///<param name="ownerEntityId">Custom field owner identifier</param>
		///<param name="name">Custom field name</param>
		public BXCustomFieldIdentifier(object ownerEntityId, string name)
		{
			if (ownerEntityId == null)
			{
				throw (new ArgumentException("Is not defined!", "ownerId"));
			}

			// The owner key is the object's string form; an empty result is rejected.
			string ownerEntityIdStr = ownerEntityId.ToString();
			if (string.IsNullOrEmpty(ownerEntityIdStr))
			{
				throw (new ArgumentException("Is empty!", "ownerId"));
			}

			if (string.IsNullOrEmpty(name))
			{
				throw (new ArgumentException("Is not defined!", "name"));
			}

			this.ownerEntityId = ownerEntityIdStr;
			this.name = name;
		}
		#endregion

		#region public string OwnerEntityId { get; }
		///<summary>Retrieves custom field owner identifier</summary>
		private string ownerEntityId = string.Empty;

		///<summary>Retrieves custom field owner identifier</summary>
		public string OwnerEntityId
		{
			get
			{
				return ownerEntityId;
			}
		}
		#endregion

		#region public string Name { get; }
		///<summary>Retrieves custom field name</summary>
		private string name = string.Empty;

		///<summary>Retrieves custom field name</summary>
		public string Name
		{
			get
			{
				return name;
			}
		}
		#endregion

		#region public override string ToString()
		/// <summary>
		/// Both parts are set only in the constructors, so the text is built once and reused.
		/// </summary>
		private string toString = null;

		public override string ToString()
		{
			// Example: owner "5" and name "X" give {ownerEntityId:"5", name:"X"}.
			return toString ?? (toString = ("{ownerEntityId:\"" + this.OwnerEntityId + "\", name:\"" + this.name + "\"}"));
		}
		#endregion
	}
}
