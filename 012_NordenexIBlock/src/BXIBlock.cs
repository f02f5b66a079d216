/*
 * Maps an information-block record in table b_IBlock to an entity with typed accessors, a link
 * table b_IBlockInSite for its sites, and a join to its block type. Permission filtering goes from
 * the CheckPermissions calculated field through GetCheckPermissionsFilter to
 * GetAllowedIBlocksList, which resolves the block IDs the user may use for given operations.
 * Before saving, VerifyEntry stamps UpdateDate and serializes CaptionsInfo back to XML. After an
 * update or delete, a scheduler agent is queued for IndexSynchronizer, which later removes or
 * builds search content for the block in batches of 50. GetById keeps per-id lookups, misses
 * included, in the application memory cache, and they are invalidated by the block's tag.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Web;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.Security;
using Nordenex.UI;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Данный класс представляет собой информационный блок, который имеет некоторый тип,
	/// может содержать произвольные разделы и элементы с пользовательскими полями.
	/// </summary>
	public class BXIBlock : BXEntity<BXIBlock, BXIBlockCollection, BXIBlock.Scheme>
	{
		/// <summary>
		/// Набор операций, доступных для данного модуля.
		/// </summary>
		public static class Operations
		{
			/// <summary>
			/// Permission checks compare these string values, not the constant names, and several
			/// values differ from their names (IBlockPublicRead is "IBlockRead", IBlockAdminRead is
			/// "IBlockView"). Changing a value changes which stored grants match.
			/// </summary>
			public const string IBlockPublicRead = "IBlockRead";
			public const string IBlockAdminRead = "IBlockView";
			public const string IBlockModifyElements = "IBlockModifyElements";
			public const string IBlockModifySections = "IBlockModifyStructure";
			public const string IBlockManageAdmin = "IBlockAdmin";

			/// <summary>
			/// Builds a new array on every call, so a caller can change the result without
			/// affecting other callers.
			/// </summary>
			public static string[] GetNames()
			{
				return new string[] { IBlockPublicRead, IBlockAdminRead, IBlockModifyElements, IBlockModifySections, IBlockManageAdmin };
			}
		}

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_IBlock", "ib");
				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("TypeId", new BXTableField("TypeId", SqlDbType.Int, false));
				AddField("UpdateDate", new BXTableField("UpdateDate", SqlDbType.DateTime, true));
				AddField("CreateDate", new BXTableField("CreateDate", SqlDbType.DateTime, true));
				AddField("Code", new BXTableField("Code", SqlDbType.NVarChar, 128, true));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));
				AddField("Active", new BXTableField("Active", SqlDbType.Char, 1, false, "Y"));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 50));
				AddField("ImageId", new BXTableField("ImageId", SqlDbType.Int, true));
				AddField("Description", new BXTableField("Description", SqlDbType.NVarChar, true));
				AddField("DescriptionType", new BXTableField("DescriptionType", SqlDbType.Char, 1, false, "T"));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 255, true));
				AddField("SectionsName", new BXTableField("SectionsName", SqlDbType.NVarChar, 255, true));
				AddField("SectionName", new BXTableField("SectionName", SqlDbType.NVarChar, 255, true));
				AddField("ElementsName", new BXTableField("ElementsName", SqlDbType.NVarChar, 255, true));
				AddField("ElementName", new BXTableField("ElementName", SqlDbType.NVarChar, 255, true));
				AddField("IndexContent", new BXTableField("IndexContent", SqlDbType.Char, 1, true));
				AddField("XmlCaptionsInfo", new BXTableField("XmlCaptionsInfo", SqlDbType.Xml, true));

				// Links the block to its site rows: the block's ID column is matched against the
				// IBlockId column of BXInfoBlockSite's scheme.
				AddField("Sites", new BXLinkedField<BXInfoBlockSite, BXInfoBlockSiteCollection, BXInfoBlockSite.Scheme>("Sites", BXInfoBlockSite.Fields.InfoBlockId, "ID",
					new BXSchemeFieldBase.BXAssignField(SelectField("ID"), "IBlockId", "lng")));

				// Joins TypeId to the ID of BXIBlockType, which the Type property and filters
				// through Scheme.Type rely on.
				AddField("Type", new BXSchemeField("Type", typeof(BXIBlockType), new BXSchemeFieldBase.BXAssignField(SelectField("TypeId"), "ID", "tp")));

				// Has no table column. Only the filter delegate is supplied and the other slots
				// are null, so a filter on this field is turned into a restriction on the block ID
				// by GetCheckPermissionsFilter.
				AddField(
					"CheckPermissions",
					new BXCalculatedField<Scheme>(
						"CheckPermissions",
						null,
						delegate(BXCalculatedField<Scheme> field, BXSqlFilterOperators operation, object value)
						{
							return GetCheckPermissionsFilter(field.Scheme.ID, operation, value);
						},
						null,
						null));
			}

			public BXSchemeFieldBase ID { get { return GetField("ID"); } }
			public BXSchemeFieldBase UpdateDate { get { return GetField("UpdateDate"); } }
			public BXSchemeFieldBase CreateDate { get { return GetField("CreateDate"); } }
			public BXSchemeFieldBase Code { get { return GetField("Code"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
			public BXSchemeFieldBase ImageId { get { return GetField("ImageId"); } }
			public BXSchemeFieldBase Description { get { return GetField("Description"); } }
			public BXSchemeFieldBase DescriptionType { get { return GetField("DescriptionType"); } }
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
			public BXSchemeFieldBase SectionsName { get { return GetField("SectionsName"); } }
			public BXSchemeFieldBase SectionName { get { return GetField("SectionName"); } }
			public BXSchemeFieldBase ElementsName { get { return GetField("ElementsName"); } }
			public BXSchemeFieldBase ElementName { get { return GetField("ElementName"); } }
			public BXSchemeFieldBase IndexContent { get { return GetField("IndexContent"); } }
			/// <summary>
			/// The property is named XmlCaptionInfo, but it looks up the registered field
			/// "XmlCaptionsInfo". Lookups go by that string.
			/// </summary>
			public BXSchemeFieldBase XmlCaptionInfo { get { return GetField("XmlCaptionsInfo"); } }

			public BXInfoBlockSite.Scheme Sites
			{
				// Exposes the linked site scheme so that filters and selects can reach site
				// columns through the block's scheme.
				get { return ((BXLinkedField)GetField("Sites")).Scheme as BXInfoBlockSite.Scheme; }
			}

			public BXIBlockType.Scheme Type
			{
				get { return ((BXSchemeField)GetField("Type")).Scheme as BXIBlockType.Scheme; }
			}

			public BXSchemeFieldBase CheckPermissions { get { return GetField("CheckPermissions"); } }
		}

		/// <summary>
		/// Builds the SQL fragment for the CheckPermissions field for the current web user, and
		/// ignores the operation argument. When every block is allowed, filter and parameters stay
		/// null and nothing is restricted. When some blocks are allowed, the result is an IN over
		/// their IDs: allowed {3, 7} gives iblockId IN (3, 7). When none are allowed, the result is
		/// a condition that matches no rows.
		/// </summary>
		internal static BXCalculatedFieldFilterResult GetCheckPermissionsFilter(BXSchemeFieldBase iblockId, BXSqlFilterOperators operation, object value)
		{
			string filter = null;
			SqlParameter[] parameters = null;

			int checkUserId = 0;
			// Reads the identity of the current HTTP request, so this needs a web context.
			// Anonymous users are checked as user ID 0.
			BXIdentity identity = HttpContext.Current.User.Identity as BXIdentity;

			if (identity.IsAuthenticated)
			{
				checkUserId = identity.Id;
			}

			string[] operationNames = new string[] { Operations.IBlockPublicRead };

			// Only a string[] value replaces the default of public read. Any other value,
			// including a single string, falls back to IBlockPublicRead.
			if (value != null && value is string[])
			{
				operationNames = (string[]) value;
			}

			bool allIBlocks;
			int[] allowedIBlockIds = GetAllowedIBlocksList(checkUserId, operationNames, out allIBlocks);

			if (!allIBlocks)
			{
				if (allowedIBlockIds.Length > 0)
				{
					BXFilterItem query = new BXFilterItem(iblockId, BXSqlFilterOperators.In, allowedIBlockIds);
					// Takes the rendered SQL text and its SqlParameters from the filter item, so
					// the IDs are passed as parameters.
					filter = query.FilterString[""];
					parameters = query.FilterParameter;
				}
				else
				{
					// This condition is always false, so no rows pass when the user may use no
					// block for these operations.
					filter = "1 = 2";
				}
			}

			return new BXCalculatedFieldFilterResult()
				   	{
				   		FilterString = filter,
				   		SqlParameters = parameters
				   	};
		}

		#region Class members
		public override string ModuleId
		{
			get { return "iblock"; }
		}

		public override string EntityId
		{
			get { return "InfoBlock"; }
		}

		/// <summary>
		/// Идентификатор информационного блока
		/// </summary>
		public int Id
		{
			get
			{
				return GetValue<int>("ID");
			}
			set
			{
				SetValue("ID", value);
			}
		}

		/// <summary>
		/// Идентификатор типа информационного блока
		/// </summary>
		public int TypeId
		{
			get
			{
				return GetValue<int>("TypeId");
			}
			set
			{
				SetValue("TypeId", value);
				// Drops any joined Type already held in values, so the next read of Type loads the
				// type for the new TypeId and not the old one.
				values.Remove("Type");
			}
		}

		/// <summary>
		/// Подгружаемое значение - указывает на тип, с которым ассоциирован информационный блок
		/// </summary>
		public BXIBlockType Type
		{
			get { return GetJoinedEntity<BXIBlockType, BXIBlockTypeCollection, BXIBlockType.Scheme>("Type", "Type", "TypeId"); }
		}

		/// <summary>
		/// Дата последнего обновления информации в блоке.
		/// </summary>
		public DateTime UpdateDate
		{
			get
			{
				return GetValue<DateTime>("UpdateDate");
			}
			set
			{
				SetValue("UpdateDate", value);
				// Marks the date as set by the caller, so VerifyEntry keeps it and does not stamp
				// DateTime.Now.
				updateDateSet = true;
			}
		}

		/// <summary>
		/// Дата создания блока.
		/// </summary>
		public DateTime CreateDate
		{
			get
			{
				return GetValue<DateTime>("CreateDate");
			}
			set
			{
				SetValue("CreateDate", value);
			}
		}

		/// <summary>
		/// Произвольный код инфоблока.
		/// </summary>
		public string Code
		{
			get
			{
				// String getters return the stored value passed through TextEncoder.Encode, while
				// setters store the value as given.
				return TextEncoder.Encode(GetValue<string>("Code"));
			}
			set
			{
				SetValue("Code", value);
			}
		}

		/// <summary>
		/// Название блока.
		/// </summary>
		public string Name
		{
			get
			{
				return TextEncoder.Encode(GetValue<string>("Name"));
			}
			set
			{
				SetValue("Name", value);
			}
		}

		/// <summary>
		/// Флаг активности блока.
		/// </summary>
		public bool Active
		{
			get
			{
				// Compares case-insensitively, so "Y" and "y" read as true. Null, "N" or any other
				// value reads as false. The setter writes only "Y" or "N".
				return "Y".Equals(GetValue<string>("Active"), StringComparison.InvariantCultureIgnoreCase);
			}
			set
			{
				SetValue("Active", value ? "Y" : "N");
			}
		}

		/// <summary>
		/// Сортировочный индекс.
		/// </summary>
		public int Sort
		{
			get
			{
				return GetValue<int>("Sort");
			}
			set
			{
				SetValue("Sort", value);
			}
		}

		/// <summary>
		/// Holds the file loaded by Image. The ImageId setter clears it when the id changes.
		/// </summary>
		private BXFile image;

		/// <summary>
		/// Идентификатор графического файла-логотипа.
		/// </summary>
		public int ImageId
		{
			get
			{
				return GetValue<int>("ImageId");
			}
			set
			{
				// Compares with the current id before storing it. The loaded file is dropped only
				// on a real change, so setting the same id keeps it.
				if (value != ImageId)
				{
					image = null;
				}
				SetValue("ImageId", value);
			}
		}

		/// <summary>
		/// Подгружаемое значение - изображение.
		/// </summary>
		public BXFile Image
		{
			get
			{
				// An id of zero or below means there is no image, and null is returned without a
				// query.
				if (ImageId <= 0)
				{
					return null;
				}

				// Loads the file once and reuses it. If GetById returns null, image stays null and
				// the next read queries again.
				if (image == null)
				{
					image = BXFile.GetById(ImageId, TextEncoder);
				}

				return image;
			}
		}

		/// <summary>
		/// Краткое описание блока.
		/// </summary>
		public string Description
		{
			get
			{
				// The description is encoded according to DescriptionType, so Text and Html
				// descriptions are treated differently by the encoder.
				return TextEncoder.Encode(GetValue<string>("Description"), DescriptionType);
			}
			set
			{
				SetValue("Description", value);
			}
		}

		/// <summary>
		/// Тип описания блока (текст или html).
		/// </summary>
		public BXTextType DescriptionType
		{
			get
			{
				// The comparison is exact and case-sensitive: only "T" reads as Text, while null,
				// "t" or "H" all read as Html.
				return "T" == GetValue<string>("DescriptionType") ? BXTextType.Text : BXTextType.Html;
			}
			set
			{
				// Writes "T" for Text and "H" for every other BXTextType value.
				SetValue("DescriptionType", value == BXTextType.Text ? "T" : "H");
			}
		}

		/// <summary>
		/// Идентификатор элемента информационного блока из источника данных.
		/// </summary>
		public string XmlId
		{
			get
			{
				return TextEncoder.Encode(GetValue<string>("XmlId"));
			}
			set
			{
				SetValue("XmlId", value);
			}
		}

		/// <summary>
		/// Склоняемые названия разделов в информационном блоке.
		/// </summary>
		public string SectionsName
		{
			get
			{
				return TextEncoder.Encode(GetValue<string>("SectionsName"));
			}
			set
			{
				SetValue("SectionsName", value);
			}
		}

		/// <summary>
		/// Склоняемые названия разделов в информационном блоке.
		/// </summary>
		public string SectionName
		{
			get
			{
				return TextEncoder.Encode(GetValue<string>("SectionName"));
			}
			set
			{
				SetValue("SectionName", value);
			}
		}

		/// <summary>
		/// Склоняемые названия элементов информационного блока.
		/// </summary>
		public string ElementsName
		{
			get
			{
				return TextEncoder.Encode(GetValue<string>("ElementsName"));
			}
			set
			{
				SetValue("ElementsName", value);
			}
		}

		/// <summary>
		/// Склоняемые названия элементов информационного блока.
		/// </summary>
		public string ElementName
		{
			get
			{
				return TextEncoder.Encode(GetValue<string>("ElementName"));
			}
			set
			{
				SetValue("ElementName", value);
			}
		}

		/// <summary>
		/// Индексировать информационный блок для веб-поиска.
		/// </summary>
		public bool IndexContent
		{
			get
			{
				// Reads the same way as Active. The column allows null, and null reads as false.
				// IndexSynchronizer uses this value together with Active to decide whether the
				// block belongs in the search index.
				return "Y".Equals(GetValue<string>("IndexContent"), StringComparison.InvariantCultureIgnoreCase);
			}
			set
			{
				SetValue("IndexContent", value ? "Y" : "N");
			}
		}

		/// <summary>
		/// Collection of sites, which use this information block.
		/// </summary>
		public BXInfoBlockSiteCollection Sites
		{
			get
			{
				// Joined: a list that selects Sites without ID (the indexing cache) gets them from
				// the query's own columns.
				return GetJoinedEntityCollection<BXInfoBlockSite, BXInfoBlockSiteCollection, BXInfoBlockSite.Scheme>("Sites", "Sites");
			}
		}

		/// <summary>
		/// Устанавливает для инфоблока значения указанных сайтов
		/// </summary>
		/// <param name="siteIds">Идентификаторы сайтов</param>
		public void SetSiteIds(string[] siteIds)
		{
			// A null argument throws. An empty array leaves the block with no sites.
			if (siteIds == null)
			{
				throw new ArgumentNullException("siteIds");
			}

			// If no collection is loaded, a new one is stored under "Sites" in values, so later
			// reads of Sites return it and the save sees it.
			BXInfoBlockSiteCollection col = Sites;
			if (col == null)
			{
				col = new BXInfoBlockSiteCollection();
				values["Sites"] = col;
			}
			else
			{
				// Clears the existing entries so that the collection holds exactly the given IDs
				// afterwards. Duplicates in siteIds are not filtered here.
				col.Clear();
			}

			foreach (string id in siteIds)
			{
				col.Add(id);
			}

			// Marks the entity as changed so the new site list is saved. It also drops the site
			// entities cached by GetSites, which would otherwise still describe the old IDs.
			IsDirty = true;
			values.Remove("_joinedSiteEntities");
		}

		public BXSiteCollection GetSites()
		{
			// Loads full BXSite entities through the Sites/Site join, matched on SiteId. The
			// result is kept under "_joinedSiteEntities", which SetSiteIds removes.
			return GetJoinedEntityCollection<BXSite, BXSiteCollection, BXSite.Scheme, BXInfoBlockSite, BXInfoBlockSiteCollection, BXInfoBlockSite.Scheme>(
				"_joinedSiteEntities",
				"Sites/Site",
				"SiteId");
		}
		#endregion

		#region Инициализация
		public BXIBlock()
			: base()
		{
		}

		public BXIBlock(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
		}

		/// <summary>
		/// Sets the type through the TypeId setter, so any cached Type is dropped, and stores the
		/// name raw.
		/// </summary>
		public BXIBlock(int typeId, string name)
			: this()
		{
			TypeId = typeId;
			Name = name;
		}

		public BXIBlock(int typeId, string name, IBXTextEncoder textEncoder)
			: this(textEncoder)
		{
			TypeId = typeId;
			Name = name;
		}
		#endregion

		#region Прочее
		/// <summary>
		/// A value of -1 means not counted yet. The count is taken once for each instance and is
		/// not refreshed when elements change afterwards.
		/// </summary>
		private int elementsCount = -1;

		public int ElementsCount
		{
			get
			{
				// An unsaved block (IsNew) skips the query and returns -1. A saved block is
				// counted with one COUNT(*) query on b_IBlockElement.
				if (elementsCount < 0 && !IsNew)
				{
					// The value is set to 0 before the query. If the query throws, the field stays
					// 0, so later reads return 0 and do not query again.
					elementsCount = 0;
					using (BXSqlCommand cmd = new BXSqlCommand())
					{
						cmd.CommandText = "SELECT COUNT(*) as CNT FROM b_IBlockElement WHERE IBlockId = @IBlockId";
						cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, Id));
						elementsCount = (int)cmd.ExecuteScalar();
					}
				}

				return elementsCount;
			}
		}

		/// <summary>
		/// Works the same way as elementsCount, but counts rows of b_IBlockSection with this
		/// IBlockId.
		/// </summary>
		private int sectionsCount = -1;

		public int SectionsCount
		{
			get
			{
				if (sectionsCount < 0 && !IsNew)
				{
					sectionsCount = 0;
					using (BXSqlCommand cmd = new BXSqlCommand())
					{
						cmd.CommandText = "SELECT COUNT(*) as CNT FROM b_IBlockSection WHERE IBlockId = @IBlockId";
						cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, Id));
						sectionsCount = (int)cmd.ExecuteScalar();
					}
				}

				return sectionsCount;
			}
		}


		/// <summary>
		/// Loaded on first read with the key "IBlock_{Id}", the same format as CustomFieldsKey, and
		/// kept for the life of the instance.
		/// </summary>
		private BXCustomFieldCollection customFields;

		/// <summary>
		/// Информация о пользовательских полях
		/// </summary>
		public BXCustomFieldCollection CustomFields
		{
			get
			{
				if (customFields == null)
				{
					customFields = BXCustomEntityManager.GetFields(string.Format("IBlock_{0}", Id));
				}

				return customFields;
			}
		}

		/// <summary>
		/// Allowes to get custom fields meta information for elements in the specific iblock.
		/// </summary>
		/// <param name="iblockId">IBlock Id</param>
		/// <returns>Collection of BXCustomFields</returns>
		public static BXCustomFieldCollection GetCustomFields(int iblockId)
		{
			// Uses the element key from BXIBlockElement.GetCustomFieldsKey, so the result
			// describes the fields of elements in that block.
			return BXCustomEntityManager.GetFields(BXIBlockElement.GetCustomFieldsKey(iblockId));
		}

		/// <summary>
		/// Allowes to get custom fields meta information for sections in the specific iblock.
		/// </summary>
		/// <param name="iblockId">IBlock Id</param>
		/// <returns>Collection of BXCustomFields</returns>
		public static BXCustomFieldCollection GetSectionCustomFields(int iblockId)
		{
			// Uses the section key from BXIBlockSection.GetCustomFieldsKey, the same key that
			// GetSectionsCustomKey returns.
			return BXCustomEntityManager.GetFields(BXIBlockSection.GetCustomFieldsKey(iblockId));
		}

		/// <summary>
		/// Resolves custom-field keys for an id to the element key of that block.
		/// </summary>
		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return BXIBlockElement.GetCustomFieldsKey(id);
		}

		public static string GetSectionsCustomKey(int id)
		{
			return BXIBlockSection.GetCustomFieldsKey(id);
		}

		/// <summary>
		/// Returns false when the current user is not a BXPrincipal. Otherwise the operation is
		/// checked for module "iblock" against this block's Id.
		/// </summary>
		public bool IsUserCanOperate(string operation)
		{
			BXPrincipal cprincipal = HttpContext.Current.User as BXPrincipal;
			if (cprincipal != null)
			{
				return cprincipal.IsCanOperate(operation, "iblock", Id);
			}

			return false;
		}

		/// <summary>
		/// Same check as the instance method, for a block given only by its id.
		/// </summary>
		public static bool IsUserCanOperate(int iblockId, string operation)
		{
			BXPrincipal cprincipal = HttpContext.Current.User as BXPrincipal;
			if (cprincipal != null)
			{
				return cprincipal.IsCanOperate(operation, "iblock", iblockId);
			}

			return false;
		}

		/// <summary>
		/// Returns array of information block ids that user is allowed to operate.
		/// </summary>
		/// <param name="checkPermissionsUserId">
		///		User id that permissions belong to.
		/// </param>
		/// <param name="operationNames">List of operations.</param>
		/// <param name="allIBlocks">If true, then all information blocks in system are allowed</param>
		/// <returns>Array of ids of IBlocks</returns>
		internal static int[] GetAllowedIBlocksList(int checkPermissionsUserId, string[] operationNames, out bool allIBlocks)
		{
			#region Input parameters validation
			// A negative user id throws. The value 0 stands for the anonymous user.
			if (checkPermissionsUserId < 0)
			{
				throw new ArgumentOutOfRangeException("checkPermissionsUserId");
			}

			if (operationNames == null)
			{
				throw new ArgumentNullException("operationNames");
			}
			#endregion

			List<int> iblockIds = new List<int>();

			allIBlocks = false;

			BXPrincipal principal = HttpContext.Current.User as BXPrincipal;

			if (principal == null)
			{
				return iblockIds.ToArray();
			}

			BXIdentity identity = principal.Identity as BXIdentity;

			if (identity == null)
			{
				return iblockIds.ToArray();
			}


			if ((!identity.IsAuthenticated && checkPermissionsUserId == 0)
				|| (identity.IsAuthenticated && checkPermissionsUserId == identity.Id))
			{
				string[] externalIds = principal.GetOperatableExternalIds(operationNames);
				// Only a list made of the single entry "0" means every block. If "0" appears next
				// to other IDs, it is parsed as block 0 like the rest.
				if (externalIds.Length == 1 && "0".Equals(externalIds[0], StringComparison.InvariantCultureIgnoreCase))
				{
					allIBlocks = true;
				}
				else
				{
					foreach (string id in externalIds)
					{
						if (int.TryParse(id, out var forumId))
						{
							iblockIds.Add(forumId);
						}
					}
				}
			}
			else
			{
				var picId = BXAuthorizationManager.GetUserOperationsList(checkPermissionsUserId, operationNames);
				foreach (var pair in picId)
				{
					// A grant with both module and external id empty covers every block, so the
					// loop stops. IDs collected before that point are still returned, but
					// allIBlocks tells callers to ignore them.
					if (string.IsNullOrEmpty(pair.WorkModuleId) && string.IsNullOrEmpty(pair.WorkExternalId))
					{
						allIBlocks = true;
						break;
					}

					if (int.TryParse(pair.WorkExternalId, out var forumId))
					{
						iblockIds.Add(forumId);
					}
				}
			}

			return iblockIds.ToArray();
		}

		/// <summary>
		/// Passes this block's Id and the requested depth to BXIBlockSection.GetTree.
		/// </summary>
		public BXIBlockSectionCollection GetTree(int depthLevel)
		{
			return BXIBlockSection.GetTree(Id, depthLevel);
		}

		private bool updateDateSet;

		#endregion

		#region Перегрузка служебных методов
		/// <summary>
		/// Queues an IndexSynchronizer agent that runs now with Action "Auto". The "G" format
		/// writes the enum name, which the Action getter parses back. On Auto, the agent removes
		/// search content when the block is no longer active or indexed.
		/// </summary>
		protected override void UpdateAfterSuccess()
		{
			BXSchedulerAgent agent = new BXSchedulerAgent();
			agent.SetClassNameAndAssembly(typeof(IndexSynchronizer));
			agent.Parameters.Add("Action", IndexSynchronizerAction.Auto.ToString("G"));
			agent.Parameters.Add("IBlockId", Id);
			agent.StartTime = DateTime.Now;
			agent.Save();
		}

		/// <summary>
		/// Runs inside the delete's connection and transaction. Only sections at DepthLevel 1 are
		/// listed, and each is deleted through its own Delete. Then all elements of the block are
		/// deleted, then the operation and task grants for module "iblock" with this id as the
		/// external id, and last the custom-field entities for the element and section keys.
		/// </summary>
		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// Удаление секций.
			BXFilter filter = new BXFilter(
				new BXFilterItem(BXIBlockSection.Fields.IBlock.ID, BXSqlFilterOperators.Equal, Id),
				new BXFilterItem(BXIBlockSection.Fields.DepthLevel, BXSqlFilterOperators.Equal, 1));

			BXSelect select = new BXSelect(BXIBlockSection.Fields.ID);

			// Only the ID column is selected, because each loaded object is used just to call
			// Delete.
			BXIBlockSectionCollection sections = BXIBlockSection.GetList(filter, null, select, new BXQueryParams
																{Transaction = trans});

			foreach (BXIBlockSection s in sections)
			{
				s.Delete(conn, trans);
			}

			// Удаление элементов.
			filter = new BXFilter(new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, Id));

			select = new BXSelect(BXIBlockElement.Fields.ID);

			BXIBlockElementCollection elements =  BXIBlockElement.GetList(filter, null, select, new BXQueryParams
																{Transaction = trans});
			foreach (BXIBlockElement el in elements)
			{
				el.Delete(conn, trans);
			}

			// Удаление доступов на операции над инфоблоком


			BXRoleManager.RemoveRoleFromOperations(null, null, "iblock", Id.ToString(),
				trans);
			BXRoleManager.RemoveRoleFromTasks("iblock", Id.ToString());

			// Удаление доп. описаний
			BXCustomEntityManager.RemoveEntity(BXIBlockElement.GetCustomFieldsKey(Id), trans);
			BXCustomEntityManager.RemoveEntity(BXIBlockSection.GetCustomFieldsKey(Id), trans);
		}

		/// <summary>
		/// Queues a Remove action, not Auto. Auto ends without removing anything when the block can
		/// no longer be loaded, which is the case after a delete.
		/// </summary>
		protected override void DeleteAfterSuccess()
		{
			BXSchedulerAgent agent = new BXSchedulerAgent();
			agent.SetClassNameAndAssembly(typeof(IndexSynchronizer));
			agent.Parameters.Add("Action", IndexSynchronizerAction.Remove.ToString("G"));
			agent.Parameters.Add("IBlockId", Id);
			agent.StartTime = DateTime.Now;
			agent.Save();
		}
		#endregion

		#region Механизм кэширования записей
		/// <summary>
		/// Per-block cache keys take the form prefix + id + "_": id 15 gives "_BX_IBLOCK_15_".
		/// </summary>
		private static readonly string itemCacheKey = "_BX_IBLOCK_";
		/// <summary>
		/// One lock for all ids, so a cache miss for one block makes misses for other blocks wait.
		/// </summary>
		private static object itemSync = new object();

		private static string GetItemCacheKey(int id)
		{
			return itemCacheKey + id + "_";
		}

		/// <summary>
		/// Метод для получения информационного блока по идентификатору.
		/// </summary>
		/// <param name="id">Идентификатор инфоблока.</param>
		/// <returns>Интересующий экземпляр <see cref="BXIBlock"/> или null, если экземпляр не найден.</returns>
		public static BXIBlock GetById(int id)
		{
			// Ids of zero or below return null without a query, a cache entry or tag registration.
			// After the first unlocked read, the cache is read again inside the lock, so threads
			// that waited for the lock use the entry that the first thread inserted and do not
			// query again.
			if (id <= 0)
			{
				return null;
			}

			string cacheItemKey = GetItemCacheKey(id);
			BXIBlock item = BXCacheManager.MemoryCache.Application.Get(cacheItemKey) as BXIBlock;
			if (item == null)
			{
				lock (itemSync)
				{
					item = BXCacheManager.MemoryCache.Application.Get(cacheItemKey) as BXIBlock;
					if (item == null)
					{
						// Reads at most one row with the given ID.
						BXIBlockCollection coll = GetList(new BXFilter(new BXFilterItem(Fields.ID, BXSqlFilterOperators.Equal, id)), null, null, new BXQueryParams(BXPagingOptions.Top(1)));
						item = coll.Count > 0 ? coll[0] : null;
						// A miss is cached as a plain object, so the "as BXIBlock" cast above
						// turns it back into null without querying again. Invalidation depends
						// only on the block's tag "iblock:<id>".
						BXCacheManager.MemoryCache.Application.Insert(cacheItemKey, item ?? (object)new object(), new BXTagCachingDependency("iblock:" + id.ToString()), System.Web.Caching.Cache.NoAbsoluteExpiration,
							System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Low, null);
					}
				}
			}

			// Runs on both cache hits and misses, so any output cached in the current scope
			// depends on this block id.
			if (BXTagCachingManager.IsTagCachingEnabled())
			{
				BXTagCachingScope scope = BXTagCachingManager.GetCurrentCachingScope();
				if (scope != null)
				{
					BXTagCachingHelper.PrepareForTagCachingByIBlockId(scope, id);
				}
			}

			return item;
		}
		#endregion

		#region BXEntity members
		protected override string CustomFieldsKey
		{
			get
			{
				// Returns null for an unsaved block (Id 0). Id 12 gives "IBlock_12".
				return Id > 0 ? string.Format("IBlock_{0}", Id) : null;
			}
		}

		public override BXCustomPropertyCollection CustomValues
		{
			// Always null, so the block itself carries no custom property values.
			get { return null; }
		}

		protected override void PrepareForTagCaching(BXTagCachingScope scope, BXFilter filter)
		{
			BXTagCachingHelper.PrepareForTagCaching(scope, filter);
		}

		public override void PrepareForTagCaching(BXTagCachingScope scope)
		{
			if (scope != null)
			{
				// Adds the read tags for this block to the given scope. A null scope is ignored.
				scope.AddTags(BXTagCachingHelper.CreateTagsForOperation(BaseOperation.Read, this));
			}
		}

		protected override IEnumerable<string> CreateTagsForOperation(BaseOperation operation)
		{
			return BXTagCachingHelper.CreateTagsForOperation(operation, this);
		}
		#endregion

		/// <summary>
		/// Contains captions for creating / editing elements.
		/// </summary>
		public string XmlCaptionsInfo
		{
			get
			{
				// Unlike the other string getters, this returns the raw XML without TextEncoder,
				// because CaptionsInfo.Load parses it.
				return GetValue<string>("XmlCaptionsInfo");
			}
			set
			{
				SetValue("XmlCaptionsInfo", value);
			}
		}

		private BXIBlockCaptionsInfo captionsInfo;

		/// <summary>
		/// Contains captions for creating / editing elements.
		/// </summary>
		public BXIBlockCaptionsInfo CaptionsInfo
		{
			// The captions object is created on first use with this entity's TextEncoder. It is
			// loaded from XmlCaptionsInfo only while IsLoaded is false.
			get
			{
				if (captionsInfo == null)
				{
					captionsInfo = new BXIBlockCaptionsInfo(TextEncoder);
				}

				if (!captionsInfo.IsLoaded)
				{
					captionsInfo.Load(XmlCaptionsInfo);
				}

				return captionsInfo;
			}
		}

		/// <summary>
		/// Stamps UpdateDate with the current time unless the caller set it through the property.
		/// It then writes CaptionsInfo back to XmlCaptionsInfo before base.VerifyEntry, so edits
		/// made through CaptionsInfo are part of what is verified and saved. Reading CaptionsInfo
		/// here creates and loads it even if it was never used.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			if (!updateDateSet)
			{
				SetValue("UpdateDate", DateTime.Now);
			}
			XmlCaptionsInfo = CaptionsInfo.Save();
			return base.VerifyEntry();
		}

		public class BXInfoBlockSiteCollection : BXEntityCollection<BXInfoBlockSite, BXInfoBlockSiteCollection, BXInfoBlockSite.Scheme>
		{
			/// <summary>
			/// Returns the SiteId values in collection order, as returned by the SiteId getter.
			/// </summary>
			public List<string> ToList()
			{
				List<string> list = new List<string>();
				if (Count > 0)
				{
					foreach (BXInfoBlockSite site in this)
					{
						list.Add(site.SiteId);
					}
				}

				return list;
			}

			public void Add(string siteId)
			{
				// Wraps the id in a new BXInfoBlockSite. IBlockId is not set here.
				this.Add(new BXInfoBlockSite(siteId));
			}
		}

		public class BXInfoBlockSite : BXLinkedEntity<BXInfoBlockSite, BXInfoBlockSiteCollection, BXInfoBlockSite.Scheme>
		{
			public override string ModuleId
			{
				get { return "iblock"; }
			}

			public override string EntityId
			{
				get { return "InfoBlockSite"; }
			}

			#region BXEntity methods

			public int InfoBlockId
			{
				// Read-only here. The value comes from the IBlockId column when rows are loaded.
				get { return GetValue<int>("IBlockId"); }
			}

			public string SiteId
			{
				get
				{
					return TextEncoder.Encode(GetValue<string>("SiteId"));
				}
				set
				{
					SetValue("SiteId", value);
				}
			}

			#endregion

			public BXInfoBlockSite() : base()
			{
			}

			public BXInfoBlockSite(string siteId)
			{
				SiteId = siteId;
			}

			public class Scheme : BXScheme<Scheme>
			{
				static Scheme()
				{
					// Rows pair a block with a site id. The Site field joins SiteId to BXSite's
					// ID.
					SetTable("b_IBlockInSite", "ibis");
					AddField("IBlockId", new BXTableField("IBlockId", SqlDbType.Int, false));
					AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false));
					AddField("Site", new BXSchemeField("Site", typeof(BXSite), new BXSchemeFieldBase.BXAssignField(SelectField("SiteId"), "ID", "bss", true)));
				}

				public BXSchemeFieldBase InfoBlockId { get { return GetField("IBlockId"); } }
				public BXSchemeFieldBase SiteId { get { return GetField("SiteId"); } }

				public BXSite.Scheme Site
				{
					get { return ((BXSchemeField)GetField("Site")).Scheme as BXSite.Scheme; }
				}

			}
		}

		/// <summary>
		/// Actions of index synchronization.
		/// </summary>
		public enum IndexSynchronizerAction
		{
			/// <summary>
			/// Auto.
			/// </summary>
			Auto = 1,

			/// <summary>
			/// Build new index.
			/// </summary>
			Build,

			/// <summary>
			/// Remove index.
			/// </summary>
			Remove,

			/// <summary>
			/// Rebuild index.
			/// </summary>
			Rebuild,
		}

		/// <summary>
		/// Synchronizes index.
		/// </summary>
		public class IndexSynchronizer : IBXAgentExecutor
		{
			#region Constants

			/// <summary>
			/// The number of elements indexed in one agent run. A full batch means another run is
			/// scheduled.
			/// </summary>
			private const int KSelection = 50;

			#endregion

			#region Fields

			private BXSchedulerAgent _agent;
			private BXParamsBag<object> _parameters;
			/// <summary>
			/// The nullable fields are caches filled on first read from the agent parameters.
			/// _blockIsGot separates a block that has not been loaded from a block that was loaded
			/// and not found.
			/// </summary>
			private int? _blockId = null;
			private int? _elementId = null;
			private IndexSynchronizerAction? _action = null;
			private bool? _isContentPresenceResolved = null;
			private bool _hasContent = false;
			private BXIBlock _block;
			private bool _blockIsGot = false;

			#endregion

			#region Properties

			public BXSchedulerAgent Agent
			{
				get { return _agent; }
			}

			/// <summary>
			/// Returns 0 without caching while there are no parameters. After Execute assigns them,
			/// the first read reads "IBlockId" and caches it.
			/// </summary>
			public int BlockId
			{
				get
				{
					if (_blockId == null)
					{
						if (_parameters == null)
						{
							return 0;
						}

						_blockId = _parameters.GetInt("IBlockId", 0);
					}

					return (int) _blockId;
				}
			}

			/// <summary>
			/// Loads at most one row and selects only Active and IndexContent, which are all the
			/// checks below need. A missing block is cached as null too.
			/// </summary>
			public BXIBlock Block
			{
				get
				{
					if (_blockIsGot)
					{
						return _block;
					}

					if (BlockId <= 0)
					{
						_blockIsGot = true;
						return _block = null;
					}

					BXIBlockCollection blocks = GetList(new BXFilter(new BXFilterItem(Fields.ID, BXSqlFilterOperators.Equal, BlockId)), null,
						new BXSelect(BXSelectFieldPreparationMode.Normal, Fields.Active, Fields.IndexContent),
						new BXQueryParams(new BXPagingOptions(0, 1)));
					_blockIsGot = true;
					return _block = blocks.Count > 0 ? blocks[0] : null;
				}
			}

			public int ElementId
			{
				get
				{
					if (_elementId == null)
					{
						if (_parameters == null)
						{
							return 0;
						}

						_elementId = _parameters.GetInt("ElementId", 0);
					}

					return (int) _elementId;
				}
				// Writes only to the agent's parameters. _elementId keeps its cached value, so the
				// getter in this instance still returns the earlier value.
				set
				{
					if (_agent != null)
					{
						_agent.Parameters["ElementId"] = value;
					}
				}
			}

			public IndexSynchronizerAction Action
			{
				get
				{
					if (_action == null)
					{
						if (_parameters == null)
						{
							return IndexSynchronizerAction.Auto;
						}

						// Parses the stored name, "Auto" by default. An unknown name makes
						// Enum.Parse throw. A numeric string such as "2" parses to Build.
						_action = (IndexSynchronizerAction)Enum.Parse(typeof(IndexSynchronizerAction), _parameters.GetString("Action", IndexSynchronizerAction.Auto.ToString("G")));
					}
					return (IndexSynchronizerAction) _action;
				}
			}

			#endregion

			#region Methods

			#region Execute

			/// <summary>
			/// Returning true keeps the agent for another run. Every ending that calls Terminate
			/// deletes the agent and returns false. The block id is checked first, then whether the
			/// search side answered. Without an answer nothing is done, because every action
			/// depends on HasContent.
			/// </summary>
			public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
			{
				if (agent == null)
				{
					throw new ArgumentNullException("agent");
				}

				_agent = agent;
				_parameters = parameters;

				if (BlockId <= 0)
				{
					return Terminate();
				}

				ResolveContentPresence();

				if (!IsContentPresenceResolved)
				{
					return Terminate();
				}

				if (Action == IndexSynchronizerAction.Auto)
				{
					// && binds tighter than ||, so this reads as Block == null || (Active &&
					// IndexContent). An active block with IndexContent false goes on to removal.
					if (Block == null || Block.Active && Block.IndexContent)
					{
						return Terminate();
					}

					return RemoveIndex(true);
				}

				if (Action == IndexSynchronizerAction.Build)
				{
					return BuildIndex();
				}

				if (Action == IndexSynchronizerAction.Remove)
				{
					return RemoveIndex(true);
				}

				if (Action == IndexSynchronizerAction.Rebuild)
				{
					return RebuildIndex();
				}

				return Terminate();
			}

			/// <summary>
			/// Deletes the agent so it does not run again, and returns false to match.
			/// </summary>
			private bool Terminate()
			{
				if (_agent != null)
				{
					_agent.Delete();
				}

				return false;
			}

			public bool IsContentPresenceResolved
			{
				get
				{
					if (_isContentPresenceResolved == null)
					{
						return false;
					}

					return (bool) _isContentPresenceResolved;
				}
			}

			public bool HasContent
			{
				get
				{
					ResolveContentPresence();
					return _hasContent;
				}
			}

			/// <summary>
			/// Runs at most once per instance, because the flag becomes non-null on every path
			/// after the id check. It sends the HasContent command for this module and block id,
			/// and takes the bool from the first result marked Ok. If no result is Ok or the call
			/// throws, the presence counts as unresolved and HasContent as false.
			/// </summary>
			public void ResolveContentPresence()
			{
				if (_isContentPresenceResolved != null)
				{
					return;
				}

				if (BlockId <= 0)
				{
					return;
				}

				try
				{
					BXCommand command = new BXCommand("Nordenex.Search.HasContent")
						.AddP("moduleId", BXIBlockModuleConfiguration.ModuleId.ToLowerInvariant())
						.AddP("itemGroup", BlockId.ToString());

					BXCommand result = command.Send();

					foreach (BXCommandResult cr in result.CommandResultDictionary.Values)
					{
						if (cr.CommandResult == BXCommandResultType.Ok)
						{
							_hasContent = (bool)cr.Result;
							_isContentPresenceResolved = true;
							return;
						}
					}

					_hasContent = false;
					_isContentPresenceResolved = false;
				}
				catch (Exception)
				{
					_hasContent = false;
					_isContentPresenceResolved = false;
				}
			}

			#endregion

			#region BuildIndex

			/// <summary>
			/// Ends if the block is missing, inactive or not indexed. It also ends when content
			/// already exists and this is a first pass (ElementId 0 or below). Later passes
			/// continue although their own batches have added content. Elements are read by
			/// ascending ID after ElementId. With 120 active elements numbered 1 to 120, the runs
			/// index 1–50 and 51–100, and then 101–120, which is a short batch and ends the agent.
			/// An exact multiple of 50 costs one extra run that finds nothing.
			/// </summary>
			private bool BuildIndex()
			{
				if (Block == null || !Block.Active || !Block.IndexContent || (HasContent && ElementId <= 0))
				{
					return Terminate();
				}

				BXFilter filter = new BXFilter();
				filter.Add(new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, BlockId));

				if (ElementId > 0)
				{
					filter.Add(new BXFilterItem(BXIBlockElement.Fields.ID, BXSqlFilterOperators.Greater, ElementId));
				}

				filter.Add(new BXFilterItem(BXIBlockElement.Fields.Active, BXSqlFilterOperators.Equal, "Y"));

				BXIBlockElementCollection items =
					BXIBlockElement.GetList(filter, new BXOrderBy(new BXOrderByPair(BXIBlockElement.Fields.ID, BXOrderByDirection.Asc)),
						null, new BXQueryParams(new BXPagingOptions(0, KSelection)), BXTextEncoder.EmptyTextEncoder);

				// One indexing cache is shared by all elements of the batch.
				BXIBlockElementIndexingCache cache = new BXIBlockElementIndexingCache(null);

				foreach (BXIBlockElement item in items)
				{
					BXIBlockElement.IndexContent(item, cache, null);
				}

				if (items.Count == KSelection)
				{
					// Saves the last indexed ID as the resume point and schedules the next run for
					// now.
					ElementId = items[KSelection - 1].Id;
					Agent.StartTime = DateTime.Now;
					return true;
				}

				return Terminate();
			}

			#endregion

			#region RemoveIndex

			/// <summary>
			/// Sends DeleteContent only when the search side reports content, and ignores failures.
			/// With terminate false the agent is kept, which RebuildIndex relies on.
			/// </summary>
			private bool RemoveIndex(bool terminate)
			{
				if (HasContent)
				{
					try
					{
						new BXCommand("Nordenex.Search.DeleteContent")
							.AddP("moduleId", BXIBlockModuleConfiguration.ModuleId.ToLowerInvariant())
							.AddP("itemGroup", BlockId.ToString())
							.Send();
					}
					catch (Exception)
					{
					}
				}

				if (!terminate)
				{
					return true;
				}

				return Terminate();
			}

			#endregion

			#region RebuildIndex

			/// <summary>
			/// Removes the existing content but keeps the agent, then switches it to Build three
			/// seconds later. When that run starts, BuildIndex ends early if content is still
			/// reported and ElementId is not positive.
			/// </summary>
			private bool RebuildIndex()
			{
				RemoveIndex(false);
				Agent.StartTime = DateTime.Now.AddSeconds(3);
				Agent.Parameters["Action"] = IndexSynchronizerAction.Build.ToString("G");
				return true;
			}

			#endregion

			#endregion
		}
	}
}
