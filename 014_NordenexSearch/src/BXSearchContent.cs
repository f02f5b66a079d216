using System;
using System.Collections.Generic;
using System.Linq;

using Nordenex.Modules;
using Nordenex.DataTypes;
using Nordenex.DataLayer;
using Nordenex.Services.Text;
using System.Data.SqlTypes;
using System.Collections.ObjectModel;

namespace Nordenex.Search
{
	/// <summary>
	/// An indexed content record whose column values live in a name-keyed bag; the properties read
	/// and write that bag.
	/// </summary>
	public class BXSearchContent
	{
		internal const int CustomParamCount = 2;

		#region Storage
		internal List<string> sites;
		internal BXParamsBag<object> fields = new BXParamsBag<object>();

		private BXOperationPermission operationPermission;
		private List<string> tags = new List<string>();

		internal bool tagsDirty;
		internal bool filePermissonDirty;

		internal Dictionary<string, BXParamsBag<string>> stemCache;
		#endregion
		#region BXSearchContent members
		#region Properties / initialization
		private BXSearchContent()
		{
			this.operationPermission = new BXOperationPermission(this);
		}
		internal BXSearchContent(int id)
			: this()
		{
			fields.Add("id", id);
		}
		internal BXSearchContent(BXSqlDataReader data)
			: this()
		{
            for (int i = 0; i < data.FieldCount; i++)
			{
                // Only columns named in the manager's schema are kept, so extra columns in the
                // reader are ignored.
                if (BXSearchContentManager.schema.ContainsKey(data.GetName(i)))
				{
					fields.Add(data.GetName(i), data.GetValue(i));
				}
			}
		}
		/// <summary>
		/// Gets the ID of this search content.
		/// </summary>
		public int Id
		{
			get
			{
				return (int)fields["id"];
			}
		}
		/// <summary>
		/// Gets and sets the upload time of this search content.
		/// </summary>
		public DateTime ContentDate
		{
			get
			{
				return fields.Get<DateTime>("contentDate");
			}
			// MinValue and MaxValue are stored as null, meaning no date.
			set { fields["contentDate"] = (value == DateTime.MinValue || value == DateTime.MaxValue ? null : (object)value); }
		}
		/// <summary>
		/// Gets and sets the id of the module that owns this search content.
		/// </summary>
		public string ModuleId
		{
			get { return fields.Get<string>("moduleId"); }
			set { fields["moduleId"] = value; }
		}
		/// <summary>
		/// Gets and sets the item group of the module that owns this search content.
		/// </summary>
		public string ItemGroup
		{
			get { return fields.Get<string>("itemGroup"); }
			set { fields["itemGroup"] = value; }
		}
		/// <summary>
		/// Gets and sets the id of the module-owned item.
		/// </summary>
		public string ItemId
		{
			get { return fields.Get<string>("itemId"); }
			set { fields["itemId"] = value; }
		}
		/// <summary>
		/// Gets and sets the title of the search content.
		/// </summary>
		public string Title
		{
			get { return fields.Get<string>("title"); }
			set { fields["title"] = value; }
		}
		/// <summary>
		/// Gets and sets the body of the search content.
		/// </summary>
		public string Body
		{
			get { return fields.Get<string>("body"); }
			set { fields["body"] = value; }
		}
		/// <summary>
		/// Gets the content in an uppercase unprocessed format, for substring matching searches. To be used only by search
		/// query engines.
		/// </summary>
		public string SearchableContent
		{
			get { return fields.Get<string>("searchableContent"); }
		}
		/// <summary>
		/// Gets and sets a start date of content visibility.
		/// </summary>
		public DateTime DateFrom
		{
			get
			{
				return fields.Get<DateTime>("dateFrom", DateTime.MinValue);
			}
			set
			{
                // The .NET and SQL Server date limits are all stored as null; the getter then
                // returns DateTime.MinValue, meaning no lower bound.
                fields["dateFrom"] = (value == DateTime.MinValue || value == DateTime.MaxValue || value == SqlDateTime.MinValue.Value || value == SqlDateTime.MaxValue.Value ? null : (object)value);
			}
		}
		/// <summary>
		/// Gets and sets an end date of content visibility.
		/// </summary>
		public DateTime DateTo
		{
			get
			{
				return fields.Get<DateTime>("dateTo", DateTime.MaxValue);
			}
			set
			{
                // Stored as null for the same limits; the getter then returns DateTime.MaxValue,
                // meaning no upper bound.
                fields["dateTo"] = (value == DateTime.MinValue || value == DateTime.MaxValue || value == SqlDateTime.MinValue.Value || value == SqlDateTime.MaxValue.Value ? null : (object)value);
			}
		}
		/// <summary>
		/// Gets the list of sites unising which this search content is accessed (that is, the search content is duplicated).
		/// The list is loaded from the database on first access.
		/// </summary>
		public List<string> Sites
		{
			get
			{
				if (this.sites == null)
				{
					// Loaded by Id on first access, so a content without an "id" field throws
					// here.
					this.sites = BXSearchContentManager.LoadSites(this.Id);
				}
				return sites;
			}
		}
		/// <summary>
		/// Gets an object that stores the required permissions to view the content of this search content.
		/// </summary>
		public BXOperationPermission OperationPermission
		{
			get { return operationPermission; }
		}
		public string FilePermission
		{
			get { return fields.Get<string>("filePermission"); }
			set
			{
                object orig;
				// The dirty flag is set only when the value really changes, or when none was
				// stored before.
				if (!fields.TryGetValue("filePermission", out orig) || !String.Equals((string)orig, value))
				{
					filePermissonDirty = true;
				}
				fields["filePermission"] = value;
			}
		}
		/// <summary>
		/// Gets and sets a custom parameter of the content. The parameter is associated with the item group, and a value must be
		/// set if any other item in the item group has a value set. Therefore, sometimes the value must be set to the default value
		/// of the module's choice. It is recommended to use either no custom parameters, or all custom parameters (that is to
		/// supply the same number of parameters to all items in an item group).
		/// </summary>
		public string Param1
		{
			get { return fields.Get<string>("param1"); }
			set { fields["param1"] = value; }
		}
		/// <summary>
		/// Gets and sets a custom parameter of the content. The parameter is associated with the item group, and a value must be
		/// set if any other item in the item group has a value set. Therefore, sometimes the value must be set to the default value
		/// of the module's choice. It is recommended to use either no custom parameters, or all custom parameters (that is to
		/// supply the same number of parameters to all items in an item group).
		/// </summary>
		public string Param2
		{
			get { return fields.Get<string>("param2"); }
			set { fields["param2"] = value; }
		}

		/// <summary>
		/// Gets the tags that are associated with this search content and are stored in the search index.
		/// </summary>
		public ReadOnlyCollection<string> Tags
		{
            // Read-only wrapper; callers change tags only through SetTags, which also marks them
            // dirty.
            get { return tags.AsReadOnly(); }
		}

		/// <summary>
		/// Gets and sets an ID of an update session with which this content is associated.
		/// </summary>
		public int UpdateSessionId
		{
			get { return fields.GetInt("updateSessionId"); }
			set { fields["updateSessionId"] = value; }
		}
		#endregion
		#region Methods
		/// <summary>
		/// Persists the data of this search content to the database.
		/// </summary>
		public void Update()
		{
			BXSearchContentManager.Update(this);
		}

		/// <summary>
		/// Sets the searchable content of this document. Non-empty text is stored with compacted whitespace, trimmed and in uppercase.
		/// </summary>
		public void SetSearchableContent(string text)
		{
			if (!String.IsNullOrEmpty(text))
			{
				text = BXStringUtility.CompactWhitespace(text);
				text = text.Trim();
				text = text.ToUpperInvariant();
			}
			fields["searchableContent"] = text;
		}

		/// <summary>
		/// Replaces the whole tag list and marks it for saving, even when the new list is the same.
		/// </summary>
		public void SetTags(IEnumerable<string> tags)
		{
			ProcessTags(tags, this.tags);
            this.tagsDirty = true;
		}
		internal static void ProcessTags(IEnumerable<string> tags, List<string> tagList)
		{
			// The list is cleared first, so null or empty input leaves no tags.
			tagList.Clear();
			if (tags == null)
			{
				return;
			}
			foreach (string tag in tags)
			{
				string tagKey = BXContentTag.NormalizeTag(tag);
				if (tagKey != null)
				{
					// Keeps the list sorted and without duplicates by inserting at the
					// binary-search complement. Tags that normalize to null are dropped.
					int tagIndex = tagList.BinarySearch(tagKey);
					if (tagIndex < 0)
					{
						tagList.Insert(~tagIndex, tagKey);
					}
				}
			}
		}

		#endregion
		#endregion
		#region BXOperationPermission
		/// <summary>
		/// Represents a combination of an operation execution permission on a module from/to which a search content
		/// is copied.
		/// </summary>
		public class BXOperationPermission
		{
			#region Storage
			BXSearchContent owner;
			#endregion
			#region BXOperationPermission methods
			#region Properties / initialization
			/// <summary>
			/// Gets or sets the name of the operation which is a pre-requisite for viewing content in this search content.
			/// </summary>
			public string OperationName
			{
				get { return owner.fields.Get<string>("operationLoweredName"); }
				set { owner.fields["operationLoweredName"] = (value == null ? null : value.ToLowerInvariant()); }
			}
			/// <summary>
			/// Gets or sets the module which defines the operation used to access search content.
			/// </summary>
			public string ModuleId
			{
				get { return owner.fields.Get<string>("operationModuleId", String.Empty); }
				set { owner.fields["operationModuleId"] = (value ?? String.Empty); }
			}
			/// <summary>
			/// Gets or sets the external ID of the permission that governs access to this search content.
			/// </summary>
			public string ExternalId
			{
				get { return owner.fields.Get<string>("operationExternalId", String.Empty); }
				set { owner.fields["operationExternalId"] = (value ?? String.Empty); }
			}
			public BXOperationPermission(BXSearchContent owner)
			{
				this.owner = owner;
			}
			#endregion
			#endregion
		}
		#endregion
	}
}
