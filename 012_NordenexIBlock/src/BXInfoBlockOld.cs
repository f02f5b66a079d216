/*
 * Wraps one info block record: the constructor takes every stored column, plain properties hand
 * them back, and paired properties return either the raw value or an HTML-encoded one. Sites,
 * element and section counts and custom fields are not passed in but fetched by id on first access
 * and cached in the instance, so the instance does not see later database changes. Saving and the
 * section tree go through the older manager classes, and a static helper lists blocks that own no
 * sections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.IO;
using Nordenex.Security;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Marked obsolete, so every use compiles with a warning pointing to BXIBlock.
	/// </summary>
	[Obsolete("use BXIBlock entity")]
	public class BXInfoBlockOld
	{
		private int iblockId;
		private int typeId;
		private DateTime updateDate;
		private DateTime createDate;
		private string code;
		private string name;
		private bool active;
		private int sort;
		private int imageId;
		private string description;
		private BXTextType descriptionType;
		private string xmlId;
		private string sectionsName;
		private string sectionName;
		private string elementsName;
		private string elementName;
		private bool indexContent;
		private List<string> sites;
		private BXCustomFieldCollection customFields;

		public int IBlockId
		{
			get { return iblockId; }
			set { iblockId = value; }
		}

		public int TypeId
		{
			get { return typeId; }
			set { typeId = value; }
		}

		public DateTime UpdateDate
		{
			get { return updateDate; }
			set { updateDate = value; }
		}

		public DateTime CreateDate
		{
			get { return createDate; }
			set { createDate = value; }
		}

		public string Code
		{
			// Non-Raw properties pass the stored value through HtmlEncodeEx, while the Raw twin
			// returns the same field unchanged; both setters write one shared field, so setting
			// either changes both.
			get { return BXStringUtility.HtmlEncodeEx(this.code); }
			set { code = value; }
		}

		public string CodeRaw
		{
			get { return code; }
			set { code = value; }
		}

		public string Name
		{
			get { return BXStringUtility.HtmlEncodeEx(name); }
			set { name = value; }
		}

		public string NameRaw
		{
			get { return name; }
			set { name = value; }
		}

		public bool Active
		{
			get { return active; }
			set { active = value; }
		}

		public int Sort
		{
			get { return sort; }
			set { sort = value; }
		}

		public int ImageId
		{
			get { return imageId; }
			set { imageId = value; }
		}

		public BXFile Image
		{
			// Ids of zero or below mean no image and give null; otherwise the file is fetched by
			// id on each read, without caching.
			get { if (ImageId > 0) return BXFile.GetById(ImageId); else return null; }
		}

		public string Description
		{
			// Only plain-text descriptions are encoded; any other description type is returned
			// exactly as stored.
			get { if (descriptionType != BXTextType.Text) return description; else return BXStringUtility.HtmlEncodeEx(description); }
			set { description = value; }
		}

		public string DescriptionRaw
		{
			get { return description; }
			set { description = value; }
		}

		public BXTextType DescriptionType
		{
			get { return descriptionType; }
			set { descriptionType = value; }
		}

		public string XmlId
		{
			get { return BXStringUtility.HtmlEncodeEx(xmlId); }
			set { xmlId = value; }
		}

		public string XmlIdRaw
		{
			get { return xmlId; }
			set { xmlId = value; }
		}

		public string SectionsName
		{
			get { return BXStringUtility.HtmlEncodeEx(sectionsName); }
			set { sectionsName = value; }
		}

		public string SectionsNameRaw
		{
			get { return sectionsName; }
			set { sectionsName = value; }
		}

		public string SectionName
		{
			get { return BXStringUtility.HtmlEncodeEx(sectionName); }
			set { sectionName = value; }
		}

		public string SectionNameRaw
		{
			get { return sectionName; }
			set { sectionName = value; }
		}

		public string ElementsName
		{
			get { return BXStringUtility.HtmlEncodeEx(elementsName); }
			set { elementsName = value; }
		}

		public string ElementsNameRaw
		{
			get { return elementsName; }
			set { elementsName = value; }
		}

		public string ElementName
		{
			get { return BXStringUtility.HtmlEncodeEx(elementName); }
			set { elementName = value; }
		}

		public string ElementNameRaw
		{
			get { return elementName; }
			set { elementName = value; }
		}

		public bool IndexContent
		{
			get { return indexContent; }
			set { indexContent = value; }
		}

		public List<string> Sites
		{
			get
			{
				// Filled from b_IBlockInSite on first read, and the same list object is returned
				// afterwards, so callers that change it change the cached copy.
				if (sites == null)
					sites = GetSitesList();
				return this.sites;
			}
		}

		public int ElementsCount
		{
			get
			{
				// -1 marks not counted yet; COUNT(*) is never negative, so the query runs at most
				// once per instance.
				if (elementsCount < 0)
					elementsCount = CountNumberOfElements();
				return elementsCount;
			}
		}

		public int SectionsCount
		{
			get
			{
				if (sectionsCount < 0)
					sectionsCount = CountNumberOfSections();
				return sectionsCount;
			}
		}

		public BXCustomFieldCollection CustomFields
		{
			get
			{
				if (customFields == null)
					customFields = GetCustomFields();
				return customFields;
			}
		}

		private BXCustomFieldCollection GetCustomFields()
		{
			// Custom fields are keyed by the block id; for example, id 7 gives "IBlock_7".
			return BXCustomEntityManager.GetFields
				(String.Format("IBlock_{0}", this.iblockId));
		}

		private int CountNumberOfElements()
		{
			int count = 0;
			using (BXSqlCommand command = new BXSqlCommand())
			{
				command.CommandText = "SELECT COUNT(*) as CNT FROM b_IBlockElement WHERE IBlockId = @IBlockId";
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, this.IBlockId));

				// COUNT(*) comes back as an int scalar, which the direct cast relies on.
				count = (int)command.ExecuteScalar();
			}

			return count;
		}

		private int CountNumberOfSections()
		{
			int count = 0;
			using (BXSqlCommand command = new BXSqlCommand())
			{
				command.CommandText = "SELECT COUNT(*) as CNT FROM b_IBlockSection WHERE IBlockId = @IBlockId";
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, this.IBlockId));

				count = (int)command.ExecuteScalar();
			}

			return count;
		}

		/// <summary>
		/// Both counts start at -1 so the count properties query on first access.
		/// </summary>
		private int elementsCount = -1;


		private int sectionsCount = -1;

		public BXInfoBlockOld(int iblockId,
							  int typeId,
							  DateTime updateDate,
							  DateTime createDate,
							  string code,
							  string name,
							  bool active,
							  int sort,
							  int imageId,
							  string description,
							  BXTextType descriptionType,
							  string xmlId,
							  string sectionsName,
							  string sectionName,
							  string elementsName,
							  string elementName,
							  bool indexContent)
		{
			this.iblockId = iblockId;
			this.typeId = typeId;
			this.updateDate = updateDate;
			this.createDate = createDate;
			this.code = code;
			this.name = name;
			this.active = active;
			this.sort = sort;
			this.imageId = imageId;
			this.description = description;
			this.descriptionType = descriptionType;
			this.xmlId = xmlId;
			this.sectionsName = sectionsName;
			this.sectionName = sectionName;
			this.elementsName = elementsName;
			this.elementName = elementName;
			this.indexContent = indexContent;
			// Sites and counts also stay unloaded here and are fetched lazily.
			this.customFields = null;
		}

		public bool IsUserCanOperate(string operation)
		{
			// Needs a current HTTP request whose user is a BXPrincipal; the check passes "iblock"
			// and this block's id as a string.
			BXPrincipal principal = HttpContext.Current.User as BXPrincipal;
			return principal.IsCanOperate(operation, "iblock", IBlockId.ToString());
		}

		public void Update()
		{
			// Persists through the old manager; the cached sites, counts and custom fields on this
			// instance are not refreshed.
			BXInfoBlockManagerOld.Update(this);
		}

		private List<string> GetSitesList()
		{
			List<string> list = new List<string>();
			using (BXSqlCommand command = new BXSqlCommand())
			{
				command.CommandText = @"SELECT bs.SiteId
										FROM b_IBlockInSite bs
										WHERE bs.IBlockId = @IBlockId";
				command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, this.IBlockId));

				using (BXSqlDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
						list.Add(reader.Value<string>(0));
				}
			}

			return list;
		}

		public BXInfoBlockSectionCollectionOld GetTree(int depthLevel)
		{
			// depthLevel is passed to the section manager unchanged.
			return BXInfoBlockSectionManagerOld.GetTree(this.IBlockId, depthLevel);
		}

		internal static IList<int> GetIBlocksWithoutSections()
		{
			List<int> list = new List<int>();
			using (BXSqlCommand command = new BXSqlCommand())
			{
				// The left outer join keeps every block; a block with no section gets a null
				// bs.ID, so the filter leaves only those blocks, each once.
				command.CommandText = "select b.id from b_IBlock b left outer join b_IBlockSection bs on bs.IBlockId = b.ID where bs.ID is null";
				using (BXSqlDataReader reader = command.ExecuteReader())
				{
					while (reader.Read())
						list.Add(reader.Value<int>(0));
					// The list is returned from inside the using blocks; the reader and command
					// are still disposed on exit.
					return list;
				}
			}
		}
	}
}
