/*
 * A serializable element record that keeps all of its values in private fields and fills them
 * through its constructors. The serialization constructor restores values through the property
 * setters, and GetObjectData writes the raw field values under the same key names. Most text
 * values have a property pair: the plain one returns HTML-encoded text, while the Raw one reads
 * and writes the same field unchanged. The linked users, the section ids and the custom properties
 * are loaded on first access and then cached, while images are fetched on every access. Update
 * hands the whole object to BXInfoBlockElementManagerOld.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Text;
using Nordenex.IO;

namespace Nordenex.IBlock
{
	[Serializable]
	[Obsolete("use BXIBlockElement instead")]
	public class BXInfoBlockElementOld : BXInfoBlockCommonElementOld
	{
		private int elementId;
		private DateTime updateDate;
		private DateTime createDate;
		
		private int modifiedBy;
		private int createdBy;
		
		private int iblockId;
		private bool active;
		
		private DateTime activeFromDate;
		private DateTime activeToDate;
		
		private int sort;
		private string name;
		
		private int previewImageId;
		private string previewText;
		private BXTextType previewTextType;
		
		private int detailImageId;
		private string detailText;
		private BXTextType detailTextType;
		
		private string xmlId;
		private string code;
		
		/// <summary>
		/// A null value in these caches means the data has not been loaded yet; the matching
		/// property fills the cache on first read.
		/// </summary>
		private List<int> sections = null;
		private BXUser modifiedByUser = null;
		private BXUser createdByUser = null;
		private BXCustomPropertyCollection properties = null;

		#region Serialization

		/// <summary>
		/// The keys read here must match those written in GetObjectData. The users and custom
		/// properties are not serialized, so after deserialization they load again on demand.
		/// </summary>
		public BXInfoBlockElementOld(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			this.ElementId = info.GetInt32("elementId");
			this.UpdateDate = (DateTime)info.GetValue("updateDate", typeof(DateTime));
			this.CreateDate = (DateTime)info.GetValue("createDate", typeof(DateTime));
			
			this.ModifiedBy = info.GetInt32("modifiedBy");
			this.CreatedBy = info.GetInt32("createdBy");
			
			this.IBlockId = info.GetInt32("iblockId");
			this.Active = info.GetBoolean("active");
			
			this.ActiveFromDate = (DateTime)info.GetValue("activeFromDate", typeof(DateTime));
			this.ActiveToDate = (DateTime)info.GetValue("activeToDate", typeof(DateTime));
			
			this.Sort = info.GetInt32("sort");
			this.Name = info.GetString("name");
			
			this.PreviewImageId = info.GetInt32("previewImageId");
			this.PreviewText = info.GetString("previewText");
			this.PreviewTextType = (BXTextType)info.GetValue("previewTextType", typeof(BXTextType));
			
			this.DetailImageId = info.GetInt32("detailImageId");
			this.DetailText = info.GetString("detailText");
			this.DetailTextType = (BXTextType)info.GetValue("detailTextType", typeof(BXTextType));
			
			this.XmlId = info.GetString("xmlId");
			this.Code = info.GetString("code");

			// Restores the section list straight into the cache. A list that was never loaded
			// comes back null, and the first Sections read then queries the database.
			this.sections = (List<int>)info.GetValue("sections", typeof(List<int>));
		}

		/// <summary>
		/// Writes the fields rather than the properties, so strings are stored raw, not
		/// HTML-encoded.
		/// </summary>
		protected override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);

			info.AddValue("elementId", this.elementId);
			info.AddValue("updateDate", this.updateDate);
			info.AddValue("createDate", this.createDate);

			info.AddValue("modifiedBy", this.modifiedBy);
			info.AddValue("createdBy", this.createdBy);

			info.AddValue("iblockId", this.iblockId);
			info.AddValue("active", this.active);

			info.AddValue("activeFromDate", this.activeFromDate);
			info.AddValue("activeToDate", this.activeToDate);

			info.AddValue("sort", this.sort);
			info.AddValue("name", this.name);

			info.AddValue("previewImageId", this.previewImageId);
			info.AddValue("previewText", this.previewText);
			info.AddValue("previewTextType", this.previewTextType);

			info.AddValue("detailImageId", this.detailImageId);
			info.AddValue("detailText", this.detailText);
			info.AddValue("detailTextType", this.detailTextType);

			info.AddValue("xmlId", this.xmlId);
			info.AddValue("code", this.code);

			// The declared type is passed so a null list is stored with its List<int> type and can
			// be read back by the serialization constructor.
			info.AddValue("sections", this.sections, typeof(List<int>));
		}

		#endregion Serialization
		
		public int ElementId
		{
			get { return this.elementId; }
			set { this.elementId = value; }
		}
		
		public DateTime UpdateDate
		{
			get { return this.updateDate; }
			set { this.updateDate = value; }
		}

		public DateTime CreateDate
		{
			get { return this.createDate; }
			set { this.createDate = value; }
		}
		
		public int ModifiedBy
		{
			get { return this.modifiedBy; }
			set { this.modifiedBy = value; }
		}

		/// <summary>
		/// The user is looked up only when ModifiedBy is greater than 0. Otherwise it returns null
		/// without a query. A lookup that returns null is not cached, so the next read tries again.
		/// </summary>
		public BXUser ModifiedByUser
		{
			get
			{
				if (this.modifiedByUser == null)
				{
					if (this.ModifiedBy > 0)
					{
						this.modifiedByUser = BXUserManager.GetById(this.ModifiedBy, false);
					}
				}

				return this.modifiedByUser;
			}
		}

		public int CreatedBy
		{
			get { return this.createdBy; }
			set { this.createdBy = value; }
		}

		/// <summary>
		/// Same lazy lookup as ModifiedByUser, keyed by CreatedBy.
		/// </summary>
		public BXUser CreatedByUser
		{
			get
			{
				if (this.createdByUser == null)
				{
					if (this.CreatedBy > 0)
					{
						this.createdByUser = BXUserManager.GetById(this.CreatedBy, false);
					}
				}

				return this.createdByUser;
			}
		}
		
		public int IBlockId
		{
			get { return this.iblockId; }
			set { this.iblockId = value; }
		}

		public bool Active
		{
			get { return this.active; }
			set { this.active = value; }
		}

		public DateTime ActiveFromDate
		{
			get { return this.activeFromDate; }
			set { this.activeFromDate = value; }
		}

		public DateTime ActiveToDate
		{
			get { return this.activeToDate; }
			set { this.activeToDate = value; }
		}
		
		public int Sort
		{
			get { return this.sort; }
			set { this.sort = value; }
		}
		
		/// <summary>
		/// Returns the HTML-encoded name, while NameRaw reads the same field unchanged. Both
		/// setters store the value as given.
		/// </summary>
		public string Name
		{
			get { return BXStringUtility.HtmlEncodeEx(this.name); }
			set { this.name = value; }
		}

		public string NameRaw
		{
			get { return this.name; }
			set { this.name = value; }
		}

		public int PreviewImageId
		{
			get { return this.previewImageId; }
			set { this.previewImageId = value; }
		}

		/// <summary>
		/// Looked up again on every read, with no caching. An id of 0 or less returns null.
		/// </summary>
		public BXFile PreviewImage
		{
			get { return this.PreviewImageId > 0 ? BXFile.GetById(this.PreviewImageId) : null; }
		}

		/// <summary>
		/// Encodes only when the text type is Text. Any other type is treated as markup and
		/// returned as stored. For example, "a&lt;b" with type Text comes back encoded, while with
		/// another type it comes back unchanged.
		/// </summary>
		public string PreviewText
		{
			get { return (this.previewTextType != BXTextType.Text) ? this.previewText : BXStringUtility.HtmlEncodeEx(this.previewText); }
			set { this.previewText = value; }
		}

		public string PreviewTextRaw
		{
			get { return this.previewText; }
			set { this.previewText = value; }
		}

		public BXTextType PreviewTextType
		{
			get { return this.previewTextType; }
			set { this.previewTextType = value; }
		}

		public int DetailImageId
		{
			get { return this.detailImageId; }
			set { this.detailImageId = value; }
		}

		/// <summary>
		/// Same as PreviewImage: fetched on each read, and null when DetailImageId is 0 or less.
		/// </summary>
		public BXFile DetailImage
		{
			get { return this.DetailImageId > 0 ? BXFile.GetById(this.DetailImageId) : null; }
		}

		/// <summary>
		/// Same rule as PreviewText, based on detailTextType.
		/// </summary>
		public string DetailText
		{
			get { return (this.detailTextType != BXTextType.Text) ? this.detailText : BXStringUtility.HtmlEncodeEx(this.detailText); }
			set { this.detailText = value; }
		}

		public string DetailTextRaw
		{
			get { return this.detailText; }
			set { this.detailText = value; }
		}

		public BXTextType DetailTextType
		{
			get { return this.detailTextType; }
			set { this.detailTextType = value; }
		}
		
		public string XmlId
		{
			get { return BXStringUtility.HtmlEncodeEx(this.xmlId); }
			set { this.xmlId = value; }
		}

		public string XmlIdRaw
		{
			get { return this.xmlId; }
			set { this.xmlId = value; }
		}

		public string Code
		{
			get { return BXStringUtility.HtmlEncodeEx(this.code); }
			set { this.code = value; }
		}

		public string CodeRaw
		{
			get { return this.code; }
			set { this.code = value; }
		}
		
		/// <summary>
		/// Loads the list once through GetSectionsId and then returns the cached instance, so a
		/// caller that changes the returned list changes the cache too.
		/// </summary>
		public List<int> Sections
		{
			get
			{
				if (this.sections == null)
				{
					this.sections = this.GetSectionsId();
				}

				return this.sections;
			}
		}

		/// <summary>
		/// Loads once through GetProperties unless the constructor already supplied a collection.
		/// </summary>
		public BXCustomPropertyCollection Properties
		{
			get
			{
				if (this.properties == null)
				{
					this.properties = this.GetProperties();
				}

				return this.properties;
			}
		}
		
		/// <summary>
		/// Assigns the fields directly, marks the item as an Element in the common element type,
		/// and leaves properties null so they load on demand.
		/// </summary>
		public BXInfoBlockElementOld(int elementId, DateTime updateDate, DateTime createDate, int modifiedBy, int createdBy, int iblockId, bool active, DateTime activeFromDate, DateTime activeToDate, int sort, string name, int previewImageId, string previewText, BXTextType previewTextType, int detailImageId, string detailText, BXTextType detailTextType, string xmlId, string code)
		{
			this.elementId = elementId;
			this.updateDate = updateDate;
			this.createDate = createDate;
			
			this.modifiedBy = modifiedBy;
			this.createdBy = createdBy;
			
			this.iblockId = iblockId;
			this.active = active;
			
			this.activeFromDate = activeFromDate;
			this.activeToDate = activeToDate;
			
			this.sort = sort;
			this.name = name;
			
			this.previewImageId = previewImageId;
			this.previewText = previewText;
			this.previewTextType = previewTextType;
			
			this.detailImageId = detailImageId;
			this.detailText = detailText;
			this.detailTextType = detailTextType;
			
			this.xmlId = xmlId;
			this.code = code;
			
			this.CommonElementType = BXInfoBlockCommonElementTypeOld.Element;
			this.properties = null;
		}
		
		/// <summary>
		/// Chains to the main constructor and then stores the supplied collection. It must assign
		/// after the chained call, because that constructor resets properties to null.
		/// </summary>
		public BXInfoBlockElementOld(int elementId, DateTime updateDate, DateTime createDate, int modifiedBy, int createdBy, int iblockId, bool active, DateTime activeFromDate, DateTime activeToDate, int sort, string name, int previewImageId, string previewText, BXTextType previewTextType, int detailImageId, string detailText, BXTextType detailTextType, string xmlId, string code, BXCustomPropertyCollection properties)
			: this(elementId, updateDate, createDate, modifiedBy, createdBy, iblockId, active, activeFromDate, activeToDate, sort, name, previewImageId, previewText, previewTextType, detailImageId, detailText, detailTextType, xmlId, code)
		{
			this.properties = properties;
		}
		
		public void Update()
		{
			BXInfoBlockElementManagerOld.Update(this);
		}
			
		/// <summary>
		/// Reads every section id linked to this element from b_IBlockElementInSection, passing
		/// ElementId as a parameter. It returns an empty list when there are no links.
		/// </summary>
		private List<int> GetSectionsId()
		{
			List<int> result = new List<int>();
			
			using (BXSqlCommand command = new BXSqlCommand())
			{
				command.CommandText = "SELECT es.SectionId FROM b_IBlockElementInSection es WHERE es.ElementId = @ElementId";
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementId", System.Data.SqlDbType.Int, this.ElementId));
				
				using (BXSqlDataReader sqlDataReader = command.ExecuteReader())
				{
					while(sqlDataReader.Read())
					{
						result.Add(sqlDataReader.Value<int>(0));
					}
				}
			}
			
			return result;
		}

		/// <summary>
		/// Custom properties are keyed by "IBlock_" plus the iblock id and by the element id; for
		/// example, iblockId 5 gives "IBlock_5".
		/// </summary>
		private BXCustomPropertyCollection GetProperties()
		{
			return BXCustomEntityManager.GetProperties(String.Format("IBlock_{0}", this.iblockId), this.elementId);
		}
	}
}
