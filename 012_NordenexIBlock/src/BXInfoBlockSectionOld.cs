/*
 * Holds one section of an information block: its identifiers, dates, position in the section tree,
 * display text and two counts that are loaded on demand. The serialization constructor and
 * GetObjectData must use the same key names, because each one calls the base first and then
 * handles every field. Name, Code and XmlId return HTML-encoded text, while their Raw twins return
 * the stored value. Description encodes only when its type is Text. ElementsCount and
 * SectionsCount each query the database on their first read and then cache the result. Update
 * passes the whole object to BXInfoBlockSectionManagerOld.Update.
 */
namespace Nordenex.IBlock
{
	using System;
	using System.Data;
	using System.Runtime.Serialization;

	using Nordenex.DataLayer;
	using Nordenex.Services.Text;
	using Nordenex.IO;

	/// <summary>
	/// Because of the Obsolete attribute, every use of this class compiles with a warning that
	/// names BXIBlockSection.
	/// </summary>
	[Obsolete("use BXIBlockSection instead")]
	public class BXInfoBlockSectionOld
		: BXInfoBlockCommonElementOld
	{
		/// <summary>
		/// код раздела
		/// </summary>
		private int sectionId;

		/// <summary>
		/// время последнего обновления записи
		/// </summary>
		private DateTime updateDate;

		/// <summary>
		/// дата создания
		/// </summary>
		private DateTime createDate;

		/// <summary>
		/// код информационного блока
		/// </summary>
		private int iblockId;

		/// <summary>
		/// код родительского раздела
		/// </summary>
		private int parentSectionId;

		/// <summary>
		/// активность
		/// </summary>
		private bool active;

		/// <summary>
		/// глобальная активность
		/// </summary>
		private bool activeGlobal;

		/// <summary>
		/// индекс сортировки
		/// </summary>
		private int sort;

		/// <summary>
		/// название
		/// </summary>
		private string name;

		/// <summary>
		/// код изображения
		/// </summary>
		private int imageId;

		/// <summary>
		/// код детального изображения
		/// </summary>
		private int detailImageId;

		/// <summary>
		/// левый ключ вложенного множества
		/// </summary>
		private int leftMargin;

		/// <summary>
		/// правый ключ вложенного множества
		/// </summary>
		private int rightMargin;

		/// <summary>
		/// глубина вложенности в дереве разделов
		/// </summary>
		private int depthLevel;

		/// <summary>
		/// описание
		/// </summary>
		private string description;

		/// <summary>
		/// код типа описания
		/// </summary>
		private BXTextType descriptionType;

		/// <summary>
		/// символьный код
		/// </summary>
		private string code;

		/// <summary>
		/// внешний код (используется при импорте)
		/// </summary>
		private string xmlId;

		/// <summary>
		/// количество элементов в текущем разделе
		/// </summary>
		private int elementsCount = -1;

		/// <summary>
		/// количество вложенных подразделов
		/// </summary>
		private int sectionsCount = -1;


		#region Constructors
		/// <summary>
		/// Reads back each key that GetObjectData writes, so a missing key makes the matching Get
		/// call throw. The count fields start at -1 from their initializers and are then
		/// overwritten with the stored values. An object serialized before its counts were read
		/// still holds -1 and will query again.
		/// </summary>
		public BXInfoBlockSectionOld(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			this.sectionId = info.GetInt32("sectionId");
			this.updateDate = (DateTime)info.GetValue("updateDate", typeof(DateTime));
			this.createDate = (DateTime)info.GetValue("createDate", typeof(DateTime));
			this.iblockId = info.GetInt32("iblockId");
			this.parentSectionId = info.GetInt32("parentSectionId");
			this.active = info.GetBoolean("active");
			this.activeGlobal = info.GetBoolean("activeGlobal");
			this.sort = info.GetInt32("sort");
			this.name = info.GetString("name");
			this.imageId = info.GetInt32("imageId");
			this.detailImageId = info.GetInt32("detailImageId");
			this.leftMargin = info.GetInt32("leftMargin");
			this.rightMargin = info.GetInt32("rightMargin");
			this.depthLevel = info.GetInt32("depthLevel");
			this.description = info.GetString("description");
			// The enum is read with GetValue and cast back, matching the typed AddValue on the
			// writing side.
			this.descriptionType = (BXTextType)info.GetValue("descriptionType", typeof(BXTextType));
			this.code = info.GetString("code");
			this.xmlId = info.GetString("xmlId");
			this.elementsCount = info.GetInt32("elementsCount");
			this.sectionsCount = info.GetInt32("sectionsCount");
		}

		/// <summary>
		/// Adding a field means adding its key here and in the serialization constructor; if the
		/// names differ, deserialization fails.
		/// </summary>
		protected override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("sectionId", this.sectionId);
			info.AddValue("updateDate", this.updateDate, typeof(DateTime));
			info.AddValue("createDate", this.createDate, typeof(DateTime));
			info.AddValue("iblockId", this.iblockId);
			info.AddValue("parentSectionId", this.parentSectionId);
			info.AddValue("active", this.active);
			info.AddValue("activeGlobal", this.activeGlobal);
			info.AddValue("sort", this.sort);
			info.AddValue("name", this.name);
			info.AddValue("imageId", this.imageId);
			info.AddValue("detailImageId", this.detailImageId);
			info.AddValue("leftMargin", this.leftMargin);
			info.AddValue("rightMargin", this.rightMargin);
			info.AddValue("depthLevel", this.depthLevel);
			info.AddValue("description", this.description);
			// Reads the DescriptionType property rather than the field, but the getter returns the
			// field unchanged, so the stored value is the same.
			info.AddValue("descriptionType", this.DescriptionType, typeof(BXTextType));
			info.AddValue("code", this.code);
			info.AddValue("xmlId", this.xmlId);
			// Counts are stored as they stand, so an unread count (-1) stays unread after a
			// round-trip.
			info.AddValue("elementsCount", this.elementsCount);
			info.AddValue("sectionsCount", this.sectionsCount);
		}
		#endregion

		#region Properties
		public int SectionId
		{
			get
			{
				return sectionId;
			}
			set
			{
				this.sectionId = value;
			}
		}

		public DateTime UpdateDate
		{
			get
			{
				return updateDate;
			}
			set
			{
				this.updateDate = value;
			}
		}

		public DateTime CreateDate
		{
			get
			{
				return createDate;
			}
			set
			{
				this.createDate = value;
			}
		}

		public int IBlockId
		{
			get
			{
				return iblockId;
			}
			set
			{
				this.iblockId = value;
			}
		}

		public int ParentSectionId
		{
			get
			{
				return parentSectionId;
			}
			set
			{
				this.parentSectionId = value;
			}
		}

		public bool Active
		{
			get
			{
				return this.active;
			}
			set
			{
				this.active = value;
			}
		}

		public bool ActiveGlobal
		{
			get
			{
				return this.activeGlobal;
			}
			set
			{
				this.activeGlobal = value;
			}
		}

		public int Sort
		{
			get
			{
				return sort;
			}
			set
			{
				this.sort = value;
			}
		}

		/// <summary>
		/// Reading Name and assigning the result back would store the encoded text, so round-trips
		/// should go through NameRaw.
		/// </summary>
		public string Name
		{
			get
			{
				return BXStringUtility.HtmlEncodeEx(this.name);
			}
			set
			{
				this.name = value;
			}
		}

		public string NameRaw
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}

		public int ImageId
		{
			get
			{
				return imageId;
			}
			set
			{
				this.imageId = value;
			}
		}

		/// <summary>
		/// Calls BXFile.GetById on every read, with no caching. An id of zero or less means there
		/// is no image, and the getter returns null.
		/// </summary>
		public BXFile Image
		{
			get
			{
				if (this.ImageId > 0)
				{
					return BXFile.GetById(this.ImageId);
				}
				return null;
			}
		}

		public int DetailImageId
		{
			get
			{
				return detailImageId;
			}
			set
			{
				this.detailImageId = value;
			}
		}

		/// <summary>
		/// Behaves the same way as Image, but uses DetailImageId.
		/// </summary>
		public BXFile DetailImage
		{
			get
			{
				if (this.DetailImageId > 0)
				{
					return BXFile.GetById(this.DetailImageId);
				}
				return null;
			}
		}

		/// <summary>
		/// The LeftMargin, RightMargin and DepthLevel setters only store values. Nothing in this
		/// class keeps them consistent with each other or with the tree.
		/// </summary>
		public int LeftMargin
		{
			get
			{
				return leftMargin;
			}
			set
			{
				this.leftMargin = value;
			}
		}

		public int RightMargin
		{
			get
			{
				return rightMargin;
			}
			set
			{
				this.rightMargin = value;
			}
		}

		public int DepthLevel
		{
			get
			{
				return depthLevel;
			}
			set
			{
				this.depthLevel = value;
			}
		}

		public string DescriptionRaw
		{
			get
			{
				return this.description;
			}
			set
			{
				this.description = value;
			}
		}

		/// <summary>
		/// Returns the stored text unchanged for any DescriptionType other than Text, and
		/// HTML-encodes it only for Text. The setter stores raw text, just as DescriptionRaw does.
		/// </summary>
		public string Description
		{
			get
			{
				if (this.descriptionType != BXTextType.Text)
				{
					return this.description;
				}
				else
				{
					return BXStringUtility.HtmlEncodeEx(this.description);
				}
			}
			set
			{
				this.description = value;
			}
		}

		/// <summary>
		/// Changing this value changes what the Description getter returns for the same stored
		/// text.
		/// </summary>
		public BXTextType DescriptionType
		{
			get
			{
				return descriptionType;
			}
			set
			{
				this.descriptionType = value;
			}
		}

		/// <summary>
		/// Encoded on read and stored raw on write, like Name. CodeRaw bypasses the encoding.
		/// </summary>
		public string Code
		{
			get
			{
				return BXStringUtility.HtmlEncodeEx(this.code);
			}
			set
			{
				this.code = value;
			}
		}

		public string CodeRaw
		{
			get
			{
				return this.code;
			}
			set
			{
				this.code = value;
			}
		}

		/// <summary>
		/// Encoded on read, like Code. XmlIdRaw gives the stored value.
		/// </summary>
		public string XmlId
		{
			get
			{
				return BXStringUtility.HtmlEncodeEx(this.xmlId);
			}
			set
			{
				this.xmlId = value;
			}
		}

		public string XmlIdRaw
		{
			get
			{
				return xmlId;
			}
			set
			{
				this.xmlId = value;
			}
		}

		/// <summary>
		/// возвращает количество элементов в текущем разделе
		/// </summary>
		public int ElementsCount
		{
			// Any negative value triggers the query, and the result is cached, including zero.
			// Example: a new object holds -1, the query returns 5 and stores it, and later reads
			// return 5 without querying, even if the database changes.
			get
			{
				if (this.elementsCount < 0)
				{
					this.elementsCount = this.CountNumberOfElements();
				}

				return this.elementsCount;
			}
		}

		/// <summary>
		/// возвращает количество вложенных подразделов
		/// </summary>
		public int SectionsCount
		{
			// Uses the same lazy pattern as ElementsCount, backed by CountNumberOfSections.
			get
			{
				if (this.sectionsCount < 0)
				{
					this.sectionsCount = this.CountNumberOfSections();
				}

				return this.sectionsCount;
			}
		}

		/// <summary>
		/// производит подсчет количества вложенных элементов в текущем разделе
		/// </summary>
		private int CountNumberOfElements()
		{
			// Stays 0 if the reader returns no row.
			int result = 0;

			using (BXSqlCommand cmd = new BXSqlCommand())
			{
				// Joins elements to the element-to-section link table. It counts only elements in
				// this block that have a link row for this SectionId; child sections are not
				// walked.
				cmd.CommandText = "SELECT COUNT(e.ID) as CNT " +
					"FROM b_IBlockElement e, b_IBlockElementInSection eis " +
					"WHERE e.IBlockId = @IBlockId " +
					"\tAND e.ID = eis.ElementId " +
					"\tAND eis.SectionId = @SectionId";

				// IBlockId and SectionId are bound as typed Int parameters, not concatenated into
				// the SQL.
				cmd.Parameters.Add(
					BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, this.IBlockId));
				cmd.Parameters.Add(
					BXDatabaseHelper.CreateInputParam("@SectionId", SqlDbType.Int, this.SectionId));

				// Disposing the reader and then the command closes them in reverse order of
				// creation.
				using (BXSqlDataReader dr = cmd.ExecuteReader())
				{
					if (dr.Read())
					{
						result = dr.GetInt32(0);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// производит подсчет количества вложенных разделов в текущем разделе
		/// </summary>
		private int CountNumberOfSections()
		{
			int result = 0;

			using (BXSqlCommand cmd = new BXSqlCommand())
			{
				// Counts rows of b_IBlockSection in the same block whose SectionId column equals
				// this section's SectionId. The nested-set margins are not used.
				cmd.CommandText = "SELECT COUNT(*) as CNT " +
					"FROM b_IBlockSection " +
					"WHERE IBlockId = @IBlockId " +
					"\tAND SectionId = @SectionId";

				cmd.Parameters.Add(
					BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, this.IBlockId));

				cmd.Parameters.Add(
					BXDatabaseHelper.CreateInputParam("@SectionId", SqlDbType.Int, this.SectionId));

				using (BXSqlDataReader dr = cmd.ExecuteReader())
				{
					if (dr.Read())
					{
						result = dr.GetInt32(0);
					}
				}
			}

			return result;
		}
		#endregion

		#region Constructors
		/// <summary>
		/// Leaves both counts at -1, so each is queried on its first read.
		/// </summary>
		public BXInfoBlockSectionOld(
			int sectionId,
			DateTime updateDate,
			DateTime createDate,
			int iblockId,
			int parentSectionId,
			bool active,
			bool activeGlobal,
			int sort,
			string name,
			int imageId,
			int detailImageId,
			int leftMargin,
			int rightMargin,
			int depthLevel,
			string description,
			Nordenex.Services.Text.BXTextType descriptionType,
			string code,
			string xmlId)
		{
			this.sectionId = sectionId;
			this.updateDate = updateDate;
			this.createDate = createDate;
			this.iblockId = iblockId;
			this.parentSectionId = parentSectionId;
			this.active = active;
			this.activeGlobal = activeGlobal;
			this.sort = sort;
			this.name = name;
			this.imageId = imageId;
			this.detailImageId = detailImageId;
			this.leftMargin = leftMargin;
			this.rightMargin = rightMargin;
			this.depthLevel = depthLevel;
			this.description = description;
			this.descriptionType = descriptionType;
			this.code = code;
			this.xmlId = xmlId;

			// Records in the base object that this instance is a section.
			this.CommonElementType = BXInfoBlockCommonElementTypeOld.Section;
		}
		#endregion

		#region Methods
		/// <summary>
		/// обновляет информацию об этом разделе
		/// </summary>
		public void Update()
		{
			// Persistence is left entirely to the manager. The cached counts are not reset, so
			// they may stay stale after an update.
			BXInfoBlockSectionManagerOld.Update(this);
		}
		#endregion
	}
}
