using System;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Services.Location;
using Nordenex.Services.Text;
using Nordenex.UI;
using Nordenex.Security;
using Nordenex.Components;


namespace Nordenex.Services.Location
{
	/// <summary>
	/// This class represents a business logic entity Location group.
	/// </summary>
	[Serializable]
	public partial class BXLocationGroup : BXEntity<BXLocationGroup, BXLocationGroupCollection, BXLocationGroup.Scheme>
	{		
		/// <include file="Doc/LocationGroup.xml" path="//Entity[@name='GetModuleId']/*" />
		public override string ModuleId
		{
			get { return "Main"; }
		}
		
		/// <include file="Doc/LocationGroup.xml" path="//Entity[@name='GetEntityId']/*" />
		public override string EntityId
		{
			get { return "LocationGroup"; }
		}
		
		/// <include file="Doc/LocationGroup.xml" path="//Entity[@name='CustomFieldsKey']/Key[@name='get']/*" />
		protected override string CustomFieldsKey
		{
			get { return "LocationGroup"; }
		}

		/// <include file="Doc/LocationGroup.xml" path="//Entity[@name='GetCustomFieldsKeyInternal(string)']/*" />
		/// <param name="id"><include file="Doc/LocationGroup.xml" path="//Entity[@name='GetCustomFieldsKeyInternal(string)']/Params/Param[@name='id']/*" /></param>
		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return "LocationGroup";
		}

        /// <include file="Doc/LocationGroup.xml" path="//Entity[@name='VerifyEntry()']/*" />
		protected override BXModifyStatus VerifyEntry()
		{
			// Every save stamps LastUpdatedUtc before base verification runs. A new record gets a
			// CreatedUtc equal to that same instant. Both setters are private, so these are the
			// only writes.
			LastUpdatedUtc = DateTime.UtcNow;
			if (IsNew)
				CreatedUtc = LastUpdatedUtc;

			return base.VerifyEntry();
		}

        /// <summary>
        /// <para>A column which is the primary key which determines the unique identity of the current object.</para>
        /// <para>[DataType: System.Int32]</para>
        /// </summary>
        /// <value>
        /// <para>The Int32 value which represents a integer value.</para>
        /// </value>
		public int Id
		{
			// An unsaved record reads 0.
			get { return GetValueOrDefault<int>("Id", default(int)); }
			set { SetValue("Id", value); }
		}

        /// <summary>
        /// <para>The column stored the name of the group.</para>
        /// <para>[DataType: System.String]</para>
        /// </summary>
        /// <value>
        /// <para>The string value which represents a string of limited length.</para>
        /// </value>
        /// <remarks>
        /// <para>Max length: 512.</para>
        /// </remarks>
		public string Name
		{
			get { return GetValueOrDefault<string>("Name", string.Empty); }
			// Null is stored as an empty string, so the getter and the non-null Name column never
			// see null.
			set { SetValue("Name", value ?? string.Empty); }
		}

		public DateTime CreatedUtc
		{
			get { return GetDateTime("CreatedUtc", DateTimeKind.Utc); }
			private set { SetValue("CreatedUtc", value); }
		}

		public DateTime LastUpdatedUtc
		{
			get { return GetDateTime("LastUpdatedUtc", DateTimeKind.Utc); }
			private set { SetValue("LastUpdatedUtc", value); }
		}

        /// <remarks>
        /// <para>Max length: 256.</para>
        /// </remarks>
		public string XmlId
		{
			// The getter returns the encoded form, and the setter stores the value exactly as
			// passed.
			get { return TextEncoder.Encode(GetValue<string>("XmlId")); }
			set { SetValue("XmlId", value); }
		}
	}

	/// <summary>
	/// This class contains a collection of the items of business logic
	/// entity Location group.
	/// </summary>
	[Serializable]
	public partial class BXLocationGroupCollection : BXEntityCollection<BXLocationGroup, BXLocationGroupCollection, BXLocationGroup.Scheme>
	{
	
	}
}
