using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Text;
using Nordenex.Services;
using Nordenex.UI;
using Nordenex;
using Nordenex.IO;

namespace Nordenex.IBlock
{
    #region class BXIBlockSection : BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>
    /// <summary>
    /// Раздел инфоблока.
    /// </summary>
    public class BXIBlockSection : BXEntity<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>
    {
        #region Поля
        private bool updateDateSet;
        private BXFile image;
        private BXFile detailImage;
        private BXUser createdByUser;
        private BXUser modifiedByUser;
        private int elementsCount = -1;
        private int sectionsCount = -1;
        #endregion

        #region Свойства

        /// <summary>
        /// Идентификатор модуля.
        /// </summary>
        public override string ModuleId
        {
            get { return "iblock"; }
        }

        /// <summary>
        /// Идентификатор сущности.
        /// </summary>
        public override string EntityId
        {
            get { return "IBlockSection"; }
        }

        /// <summary>
        /// Идентификатор раздела.
        /// </summary>
        public int Id
        {
            get { return GetValue<int>("ID"); }
            set { SetValue("ID", value); }
        }

        /// <summary>
        /// Дата изменения.
        /// </summary>
        public DateTime UpdateDate
        {
            get { return GetValue<DateTime>("UpdateDate"); }
            set
            {
                SetValue("UpdateDate", value);
                updateDateSet = true;
            }
        }

        /// <summary>
        /// Дата создания.
        /// </summary>
        public DateTime CreateDate
        {
            get { return GetValue<DateTime>("CreateDate"); }
            set { SetValue("CreateDate", value); }
        }

        /// <summary>
        /// Идентификатор инфоблока.
        /// </summary>
        public int IBlockId
        {
            get { return GetValue<int>("IBlockId"); }
            set { SetValue("IBlockId", value); }
        }

        /// <summary>
        /// Инфоблок.
        /// </summary>
        public BXIBlock IBlock
        {
            get { return GetJoinedEntity<BXIBlock, BXIBlockCollection, BXIBlock.Scheme>("IBlock", "IBlock", "IBlockId"); }
        }

        /// <summary>
        /// Идентификатор родительского раздела.
        /// </summary>
        public int SectionId
        {
            get { return GetValue<int>("SectionId"); }
            // Zero is stored as NULL, meaning a root section; reading it back gives 0 again.
            set { SetValue("SectionId", value != 0 ? (object)value : null); }
        }

        /// <summary>
        /// Активность раздела.
        /// </summary>
        public bool Active
        {
            get { return "Y".Equals(GetValue<string>("Active"), StringComparison.InvariantCultureIgnoreCase); }
            set { SetValue("Active", value ? "Y" : "N"); }
        }

        /// <summary>
        /// Активность раздела с учетом родительских разделов.
        /// </summary>
        public bool ActiveGlobal
        {
            get { return "Y".Equals(GetValue<string>("ActiveGlobal"), StringComparison.InvariantCultureIgnoreCase); }
        }

        /// <summary>
        /// Сортировка.
        /// </summary>
        public int Sort
        {
            get { return GetValue<int>("Sort"); }
            set { SetValue("Sort", value); }
        }

        /// <summary>
        /// Название.
        /// </summary>
        public string Name
        {
            get { return TextEncoder.Encode(GetValue<string>("Name")); }
            set { SetValue("Name", value); }
        }

        /// <summary>
        /// Идентификатор изображения.
        /// </summary>
        public int ImageId
        {
            get { return GetValue<int>("ImageId"); }
            set
            {
                // Dropping the cached file when the id changes keeps Image from returning the old
                // file.
                if (value != ImageId) image = null;
                SetValue("ImageId", value);
            }
        }

        /// <summary>
        /// Изображение.
        /// </summary>
        public BXFile Image
        {
            get
            {
                if (image == null && ImageId > 0) image = BXFile.GetById(ImageId, TextEncoder);
                return image;
            }
        }

        /// <summary>
        /// Идентификатор детального изображения.
        /// </summary>
        public int DetailImageId
        {
            get { return GetValue<int>("DetailImageId"); }
            set
            {
                // Dropping the cached file when the id changes keeps DetailImage from returning
                // the old file.
                if (value != DetailImageId) detailImage = null;
                SetValue("DetailImageId", value);
            }
        }

        /// <summary>
        /// Детальное изображение.
        /// </summary>
        public BXFile DetailImage
        {
            get
            {
                if (detailImage == null && DetailImageId > 0) detailImage = BXFile.GetById(DetailImageId, TextEncoder);
                return detailImage;
            }
        }

        /// <summary>
        /// Левая граница в дереве.
        /// </summary>
        public int LeftMargin
        {
            get { return GetValue<int>("LeftMargin"); }
        }

        /// <summary>
        /// Правая граница в дереве.
        /// </summary>
        public int RightMargin
        {
            get { return GetValue<int>("RightMargin"); }
        }

        /// <summary>
        /// Уровень вложенности.
        /// </summary>
        public int DepthLevel
        {
            get { return GetValue<int>("DepthLevel"); }
        }

        /// <summary>
        /// Описание.
        /// </summary>
        public string Description
        {
            get { return TextEncoder.Encode(GetValue<string>("Description"), DescriptionType); }
            set { SetValue("Description", value); }
        }

        /// <summary>
        /// Тип описания.
        /// </summary>
        public BXTextType DescriptionType
        {
            get
            {
                // Any value other than "T", including null, is treated as HTML.
                if (!"T".Equals(GetValue<string>("DescriptionType"), StringComparison.InvariantCultureIgnoreCase)) return BXTextType.Html;
                return BXTextType.Text;
            }
            set { SetValue("DescriptionType", value == BXTextType.Text ? "T" : "H"); }
        }

        /// <summary>
        /// Внешний идентификатор.
        /// </summary>
        public string XmlId
        {
            get { return TextEncoder.Encode(GetValue<string>("XmlId")); }
            set { SetValue("XmlId", value); }
        }

        /// <summary>
        /// Символьный код.
        /// </summary>
        public string Code
        {
            get { return TextEncoder.Encode(GetValue<string>("Code")); }
            set { SetValue("Code", value); }
        }

        /// <summary>
        /// Идентификатор создавшего пользователя.
        /// </summary>
        public int CreatedBy
        {
            get { return GetValue<int>("CreatedBy"); }
            set { SetValue("CreatedBy", value); }
        }

        /// <summary>
        /// Создавший пользователь.
        /// </summary>
        public BXUser CreatedByUser
        {
            get
            {
                if (createdByUser == null && CreatedBy > 0) createdByUser = BXUserManager.GetById(CreatedBy, false);
                return createdByUser;
            }
        }

        /// <summary>
        /// Изменивший пользователь.
        /// </summary>
        public BXUser ModifiedByUser
        {
            get
            {
                if (modifiedByUser == null && ModifiedBy > 0) modifiedByUser = BXUserManager.GetById(ModifiedBy, false);
                return modifiedByUser;
            }
        }

        /// <summary>
        /// Идентификатор изменившего пользователя.
        /// </summary>
        public int ModifiedBy
        {
            get { return GetValue<int>("ModifiedBy"); }
            set { SetValue("ModifiedBy", value); }
        }

        /// <summary>
        /// Количество элементов в разделе.
        /// </summary>
        public int ElementsCount
        {
            // Counted once and cached in elementsCount; -1 marks a value not yet loaded. A new,
            // unsaved section reports 0 without querying.
            get
            {
                if (elementsCount < 0)
                {
                    elementsCount = 0;
                    if (!IsNew)
                    {
                        using (BXSqlCommand cmd = new BXSqlCommand())
                        {
                            cmd.CommandText = "SELECT COUNT(e.ID) as CNT FROM b_IBlockElement e, b_IBlockElementInSection eis WHERE e.IBlockId = @IBlockId \tAND e.ID = eis.ElementId \tAND eis.SectionId = @SectionId";
                            cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, IBlockId));
                            cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionId", SqlDbType.Int, Id));
                            using (BXSqlDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.Read()) elementsCount = reader.GetInt32(0);
                            }
                        }
                    }
                }
                return elementsCount;
            }
        }

        /// <summary>
        /// Количество подразделов в разделе.
        /// </summary>
        public int SectionsCount
        {
            // Counts only the direct children, not the whole subtree. The result is cached in
            // sectionsCount with the same -1 and new-entity rules as ElementsCount.
            get
            {
                if (sectionsCount < 0)
                {
                    sectionsCount = 0;
                    if (!IsNew)
                    {
                        using (BXSqlCommand cmd = new BXSqlCommand())
                        {
                            cmd.CommandText = "SELECT COUNT(*) as CNT FROM b_IBlockSection WHERE IBlockId = @IBlockId \tAND SectionId = @SectionId";
                            cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, IBlockId));
                            cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionId", SqlDbType.Int, Id));
                            using (BXSqlDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.Read()) sectionsCount = reader.GetInt32(0);
                            }
                        }
                    }
                }
                return sectionsCount;
            }
        }
        #endregion

        #region Конструкторы

        /// <summary>
        /// Конструктор для класса BXIBlockSection 
        /// </summary>
        public BXIBlockSection() { }

        /// <summary>
        /// Конструктор для класса BXIBlockSection.
        /// </summary>
        /// <param name="textEncoder">Кодировщик текста по умолчанию.</param>
        public BXIBlockSection(IBXTextEncoder textEncoder)
            : base(textEncoder)
        {
        }

        /// <summary>
        /// Создает новый раздел.
        /// </summary>
        /// <param name="iblockId">Родительский инфоблок.</param>
        /// <param name="sectionId">Родительский раздел.</param>
        /// <param name="name">Название.</param>
        public BXIBlockSection(int iblockId, int sectionId, string name)
            : this()
        {
            this.IBlockId = iblockId;
            this.Name = name;
            // Values of zero or below leave SectionId unset, which makes the new section a root
            // section.
            if (sectionId > 0) this.SectionId = sectionId;
        }

        /// <summary>
        /// Создает новый раздел.
        /// </summary>
        /// <param name="iblockId">Родительский инфоблок.</param>
        /// <param name="sectionId">Родительский раздел.</param>
        /// <param name="name">Название.</param>
        /// <param name="textEncoder">Кодировщик текста.</param>
        public BXIBlockSection(int iblockId, int sectionId, string name, IBXTextEncoder textEncoder)
            : this(textEncoder)
        {
            this.IBlockId = iblockId;
            this.Name = name;
            // Values of zero or below leave SectionId unset, which makes the new section a root
            // section.
            if (sectionId > 0) this.SectionId = sectionId;
        }
        #endregion

        #region Сохранение и удаление

        /// <summary>
        /// Проверяет запись перед сохранением.
        /// </summary>
        protected override BXModifyStatus VerifyEntry()
        {
            // UpdateDate is stamped with the current time on every save unless the caller set it
            // explicitly through the property.
            if (!updateDateSet) SetValue("UpdateDate", DateTime.Now);
            return base.VerifyEntry();
        }

        /// <summary>
        /// Удаляет связанные с разделом элементы и подразделы.
        /// </summary>
        /// <param name="conn">Соединение.</param>
        /// <param name="trans">Транзакция.</param>
        protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
        {
            BXIBlockElementCollection elements = BXIBlockElement.GetList(
                new BXFilter(
                    new BXFilterItem(BXIBlockElement.Fields.Sections.Section.ID, BXSqlFilterOperators.Equal, Id),
                    new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.Equal, IBlockId)),
                null,
                new BXSelect(BXIBlockElement.Fields.ID),
                null);
            foreach (BXIBlockElement element in elements)
            {
                // Only elements linked to this section alone, or to none, are deleted; elements
                // that also belong to other sections are kept, and only their link to this section
                // goes away with the DELETE below.
                if (element.Sections.Count <= 1) element.Delete();
            }

            BXFilter subsectionsFilter = new BXFilter(new BXFilterItem(Fields.SectionId, BXSqlFilterOperators.Equal, Id));
            // Subsections are deleted one by one through Delete, so each of them in turn removes
            // its own elements and subsections.
            BXIBlockSectionCollection subsections = GetList(subsectionsFilter, null, null, null);
            foreach (BXIBlockSection subsection in subsections)
                subsection.Delete();

            BXSqlCommand cmd = conn.CreateCommand();
            cmd.Connection = conn;
            cmd.Transaction = trans;
            cmd.CommandType = CommandType.Text;
            // Runs last, inside the caller's transaction, and clears the links still left from
            // elements that were kept because they belong to other sections.
            cmd.CommandText = "DELETE FROM b_IBlockElementInSection WHERE SectionId = @SectionId";
            cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionId", SqlDbType.Int, Id));
            cmd.ExecuteNonQuery();
        }
        #endregion

        #region Произвольные поля

        /// <summary>
        /// Ключ произвольных полей раздела.
        /// </summary>
        protected override string CustomFieldsKey
        {
            get
            {
                // Without an infoblock id there is no custom field key, so custom fields are not
                // attached.
                if (IBlockId > 0) return string.Format("IBlock_S_{0}", IBlockId);
                return null;
            }
        }

        /// <summary>
        /// Возвращает ключ произвольных полей по идентификатору.
        /// </summary>
        /// <param name="id">Идентификатор инфоблока.</param>
        protected override string GetCustomFieldsKeyInternal(string id)
        {
            // Empty and "0" ids give no key, matching the IBlockId > 0 rule in CustomFieldsKey.
            if (!string.IsNullOrEmpty(id) && !"0".Equals(id, StringComparison.InvariantCultureIgnoreCase))
                return string.Format("IBlock_S_{0}", id);
            return null;
        }
        #endregion

        #region class Scheme : BXScheme<Scheme>
        public class Scheme : BXScheme<Scheme>
        {
            #region Конструктор
            static Scheme()
            {
                SetTable("b_IBlockSection", "ibs");
                AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
                AddField("UpdateDate", new BXTableField("UpdateDate", SqlDbType.DateTime, true));
                AddField("CreateDate", new BXTableField("CreateDate", SqlDbType.DateTime, true));
                AddField("IBlockId", new BXTableField("IBlockId", SqlDbType.Int, false));
                AddField("SectionId", new BXTableField("SectionId", SqlDbType.Int, true));
                AddField("Active", new BXTableField("Active", SqlDbType.Char, 1, false, "Y"));
                AddField("ActiveGlobal", new BXTableField("ActiveGlobal", SqlDbType.Char, 1, false, "Y"));
                AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 50));
                AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));
                AddField("ImageId", new BXTableField("ImageId", SqlDbType.Int, true));
                AddField("DetailImageId", new BXTableField("DetailImageId", SqlDbType.Int, true));
                AddField("LeftMargin", new BXTableField("LeftMargin", SqlDbType.Int, true));
                AddField("RightMargin", new BXTableField("RightMargin", SqlDbType.Int, true));
                AddField("DepthLevel", new BXTableField("DepthLevel", SqlDbType.Int, true));
                AddField("Description", new BXTableField("Description", SqlDbType.NVarChar, true));
                AddField("DescriptionType", new BXTableField("DescriptionType", SqlDbType.Char, 1, false, "T"));
                AddField("Code", new BXTableField("Code", SqlDbType.NVarChar, 255, true));
                AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 255, true));
                AddField("CreatedBy", new BXTableField("CreatedBy", SqlDbType.Int, true));
                AddField("ModifiedBy", new BXTableField("ModifiedBy", SqlDbType.Int, true));
                AddField("IBlock", new BXSchemeField("IBlock", typeof(BXIBlock), new BXSchemeField.BXAssignField(SelectField("IBlockID"), "ID", "sb", false)));
                // Permission filtering is handed off to BXIBlock using this section's IBlockId
                // field, so section access follows the rights on its infoblock.
                AddField("CheckPermissions", new BXCalculatedField<Scheme>("CheckPermissions", null, (field, operation, value) =>
                {
                    return BXIBlock.GetCheckPermissionsFilter(field.Scheme.GetField("IBlockId"), operation, value);
                }, null, null));
            }
            #endregion

            #region Импорт

            /// <summary>
            /// Ссылка на поле ID.
            /// </summary>
            public BXSchemeFieldBase ID { get { return GetField("ID"); } }

            /// <summary>
            /// Ссылка на поле UpdateDate.
            /// </summary>
            public BXSchemeFieldBase UpdateDate { get { return GetField("UpdateDate"); } }

            /// <summary>
            /// Ссылка на поле CreateDate.
            /// </summary>
            public BXSchemeFieldBase CreateDate { get { return GetField("CreateDate"); } }

            /// <summary>
            /// Ссылка на поле SectionId.
            /// </summary>
            public BXSchemeFieldBase SectionId { get { return GetField("SectionId"); } }

            /// <summary>
            /// Ссылка на поле Active.
            /// </summary>
            public BXSchemeFieldBase Active { get { return GetField("Active"); } }
            /// <summary>
            /// Ссылка на поле ActiveGlobal.
            /// </summary>
            public BXSchemeFieldBase ActiveGlobal { get { return GetField("ActiveGlobal"); } }

            /// <summary>
            /// Ссылка на поле Sort.
            /// </summary>
            public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }

            /// <summary>
            /// Ссылка на поле Name.
            /// </summary>
            public BXSchemeFieldBase Name { get { return GetField("Name"); } }

            /// <summary>
            /// Ссылка на поле ImageId.
            /// </summary>
            public BXSchemeFieldBase ImageId { get { return GetField("ImageId"); } }
            /// <summary>
            /// Ссылка на поле DetailImageId.
            /// </summary>
            public BXSchemeFieldBase DetailImageId { get { return GetField("DetailImageId"); } }

            /// <summary>
            /// Ссылка на поле LeftMargin.
            /// </summary>
            public BXSchemeFieldBase LeftMargin { get { return GetField("LeftMargin"); } }

            /// <summary>
            /// Ссылка на поле RightMargin.
            /// </summary>
            public BXSchemeFieldBase RightMargin { get { return GetField("RightMargin"); } }

            /// <summary>
            /// Ссылка на поле DepthLevel.
            /// </summary>
            public BXSchemeFieldBase DepthLevel { get { return GetField("DepthLevel"); } }

            /// <summary>
            /// Ссылка на поле Description.
            /// </summary>
            public BXSchemeFieldBase Description { get { return GetField("Description"); } }

            /// <summary>
            /// Ссылка на поле DescriptionType.
            /// </summary>
            public BXSchemeFieldBase DescriptionType { get { return GetField("DescriptionType"); } }

            /// <summary>
            /// Ссылка на поле Code.
            /// </summary>
            public BXSchemeFieldBase Code { get { return GetField("Code"); } }

            /// <summary>
            /// Ссылка на поле XmlId.
            /// </summary>
            public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }

            /// <summary>
            /// Ссылка на значение поля связи IBlock.
            /// </summary>
            public BXIBlock.Scheme IBlock
            {
                get
                {
                    var @field = ((BXSchemeField)GetField("IBlock"));
                    // Returns null when the joined scheme is not an infoblock scheme, so callers
                    // have to check for null.
                    if (@field.Scheme != null && @field.Scheme is BXIBlock.Scheme) return (BXIBlock.Scheme)@field.Scheme;
                    return null;
                }
            }

            /// <summary>
            /// Ссылка на поле CheckPermissions.
            /// </summary>
            public BXSchemeFieldBase CheckPermissions { get { return GetField("CheckPermissions"); } }

            /// <summary>
            /// Создает ссылку на произвольное поле.
            /// </summary>
            /// <param name="iblockId">Ссылка на ID инфоблока.</param>
            /// <param name="fieldName">Название поля.</param>
            /// <returns>Ссылка на поле.</returns>
            public BXSchemeCustomField GetCustomField(int iblockId, string fieldName)
            {
                return new BXSchemeCustomField(GetCustomFieldsKey(iblockId), fieldName, Fields.ID);
            }

            /// <summary>
            /// Создаёт объект BXSchemeCustomFieldSet для работы с произвольными полями.
            /// </summary>
            /// <returns>Объект BXSchemeCustomFieldSet.</returns>
            protected override BXSchemeCustomFieldSet CreateCustomFieldSet()
            {
                return new SchemeCustomFieldSet(this);
            }
            #endregion
        }
        #endregion

        #region class BXIBlockSection.SchemeCustomFieldSet : BXSchemeCustomFieldSet
        public class SchemeCustomFieldSet : BXSchemeCustomFieldSet
        {
            #region Конструктор
            /// <summary>
            /// Конструктор для класса BXIBlockSection.SchemeCustomFieldSet.
            /// </summary>
            /// <param name="ownerScheme">Схема, для которой создается данный объект.</param>
            public SchemeCustomFieldSet(BXSchemeBase ownerScheme)
                : base(ownerScheme)
            {
            }
            #endregion

            #region Protected
            /// <summary>
            /// Данный метод преобразует идентификатор родительской сущности.
            /// </summary>
            /// <param name="sourceOwnerEntityId">Ожидаемое значение <see cref="BXSchemeCustomField.OwnerEntityId" />.</param>
            protected override string PrepareOwnerEntityId(string sourceOwnerEntityId)
            {
                if (string.IsNullOrEmpty(sourceOwnerEntityId)) return string.Empty;
                // Ids that already carry the prefix, in any letter case, are returned unchanged so
                // the prefix is never doubled.
                if (sourceOwnerEntityId.ToUpperInvariant().StartsWith("IBLOCK_S_", StringComparison.InvariantCulture)) return sourceOwnerEntityId;
                return "IBlock_S_" + sourceOwnerEntityId;
            }

            private static BXSchemeFieldBase[] ownerEntityRelatedFilds = null;
            private static object ownerEntityRelatedFildsLock = new object();

            /// <summary>
            /// Данный метод возвращает одно или несколько полей схемы родительской сущности, по которым 
            /// производится фильтрация произвольных полей.
            /// </summary>
            public override BXSchemeFieldBase[] OwnerEntityRelatedFields
            {
                get
                {
                    // Double-checked initialisation: the array is built once under the lock, and
                    // later reads skip the lock.
                    if (ownerEntityRelatedFilds != null) return ownerEntityRelatedFilds;
                    lock (ownerEntityRelatedFildsLock)
                    {
                        return ownerEntityRelatedFilds ?? (ownerEntityRelatedFilds = new[] { BXIBlockSection.Fields.IBlock.ID });
                    }
                }
            }
            #endregion
        }
        #endregion

        #region Статические члены

        #region Получение списка
        /// <summary>
        /// Тэг элемента в xml.
        /// </summary>
        public static string XmlTagName { get { return "Section"; } }

        /// <summary>
        /// Получает список подразделов в разделе.
        /// </summary>
        /// <param name="iblockId">Инфоблок, для которого получается дерево.</param>
        /// <returns>Дерево разделов инфоблока.</returns>
        /// <exception cref="ArgumentNullException">иblockId не может быть пустым.</exception>
        public static BXIBlockSectionCollection GetTree(int iblockId)
        {
            return GetTree(iblockId, 0);
        }

        /// <summary>
        /// Получает список подразделов в разделе.
        /// </summary>
        /// <param name="iblockId">Инфоблок, для которого получается дерево.</param>
        /// <param name="depthLevel">Глубина получения вложенных элементов (0 - все).</param>
        /// <returns>Дерево разделов инфоблока.</returns>
        /// <exception cref="ArgumentNullException">Параметр iblockId не может быть пустым.</exception>
        public static BXIBlockSectionCollection GetTree(int iblockId, int depthLevel)
        {
            return GetTree(iblockId, depthLevel, false);
        }

        /// <summary>
        /// Получает список подразделов в разделе.
        /// </summary>
        /// <param name="iblockId">Инфоблок, для которого получается дерево.</param>
        /// <param name="depthLevel">Глубина получения вложенных элементов (0 - все).</param>
        /// <param name="activeGlobalOnly">Возвращать ли только доступные для выборки разделы.</param>
        /// <returns>Дерево разделов инфоблока.</returns>
        /// <exception cref="ArgumentNullException">Параметр iblockId не может быть пустым.</exception>
        public static BXIBlockSectionCollection GetTree(int iblockId, int depthLevel, bool activeGlobalOnly)
        {
            return GetTree(iblockId, depthLevel, activeGlobalOnly, null);
        }

        /// <summary>
        /// Получает список подразделов в разделе.
        /// </summary>
        /// <param name="iblockId">Инфоблок, для которого получается дерево.</param>
        /// <param name="depthLevel">Глубина получения вложенных элементов (0 - все).</param>
        /// <param name="activeGlobalOnly">Возвращать ли только доступные для выборки разделы.</param>
        /// <param name="textEncoder">Кодировщик строк.</param>
        /// <returns>Дерево разделов инфоблока.</returns>
        /// <exception cref="ArgumentNullException">Параметр iblockId не может быть пустым.</exception>
        public static BXIBlockSectionCollection GetTree(int iblockId, int depthLevel, bool activeGlobalOnly, IBXTextEncoder textEncoder)
        {
            // The method throws ArgumentOutOfRangeException for ids of zero or below, not the
            // ArgumentNullException named in the docs.
            if (iblockId <= 0) throw new ArgumentOutOfRangeException("iblockId");
            var filter = new BXFilter(new BXFilterItem(Fields.IBlock.ID, BXSqlFilterOperators.Equal, iblockId));
            // A depthLevel of 0 or below puts no depth limit on the result.
            if (depthLevel > 0) filter.Add(new BXFilterItem(Fields.DepthLevel, BXSqlFilterOperators.LessOrEqual, depthLevel));
            if (activeGlobalOnly) filter.Add(new BXFilterItem(Fields.ActiveGlobal, BXSqlFilterOperators.Equal, "Y"));
            // Ordering by LeftMargin gives a depth-first, pre-order listing, so each parent comes
            // right before its subsections.
            return GetList(filter, new BXOrderBy(new BXOrderByPair(Fields.LeftMargin, BXOrderByDirection.Asc)), null, null, textEncoder);
        }

        /// <summary>
        /// Возвращает навигационную цепочку текущего раздела.
        /// </summary>
        /// <param name="sectionId">ID текущего раздела.</param>
        /// <returns>Навигационная цепочка текущего раздела.</returns>
        public static BXIBlockSectionCollection GetNavChain(int sectionId)
        {
            return GetNavChain(sectionId, null);
        }

        /// <summary>
        /// Возвращает навигационную цепочку текущего раздела.
        /// </summary>
        /// <param name="sectionId">ID текущего раздела.</param>
        /// <param name="textEncoder">Кодировщик текста.</param>
        /// <returns>Навигационная цепочка текущего раздела.</returns>
        public static BXIBlockSectionCollection GetNavChain(int sectionId, IBXTextEncoder textEncoder)
        {
            // Only positive ids are accepted, because a root section has no chain to follow.
            if (sectionId <= 0) throw new ArgumentOutOfRangeException("sectionId");
            BXIBlockSectionCollection result = new BXIBlockSectionCollection();
            using (BXSqlCommand cmd = new BXSqlCommand())
            {
                // Nested set lookup: the ancestors of a section are the sections of the same
                // infoblock whose left and right margins enclose its own. Ordering by LeftMargin
                // yields the path from the root down to the section itself, which is included.
                cmd.CommandText = @"SELECT s.ID, s.UpdateDate, s.CreateDate, s.IBlockId, s.SectionId, 
	s.Active, s.ActiveGlobal, s.Sort, s.Name, s.ImageId, s.DetailImageId, s.LeftMargin, 
	s.RightMargin, s.DepthLevel, s.Description, s.DescriptionType, s.Code, s.XmlId FROM b_IBlockSection s, b_IBlockSection s1, b_IBlock b WHERE s1.ID = @SectionId 
	AND s1.IBlockId = b.ID 
	AND s1.IBlockId = s.IBlockId 
	AND b.ID = s.IBlockId 
	AND s1.LeftMargin >= s.LeftMargin 
	AND s1.RightMargin <= s.RightMargin ORDER BY s.LeftMargin";
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionId", SqlDbType.Int, sectionId));
                using (BXSqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        BXIBlockSection section = new BXIBlockSection(textEncoder);
                        section.InitializeFromReader(reader);
                        result.Add(section);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Получает смешанный список элементов (подразделов и элементов) для одного раздела.
        /// </summary>
        /// <param name="filter">Фильтр.</param>
        /// <param name="sortOrder">Сортировка.</param>
        /// <returns>Смешанный список элемнтов (BXIBlockSection и BXIBlockElement).</returns>
        public static BXIBlockCommonCollection GetMixedList(BXFormFilter filter, string sortOrder)
        {
            return GetMixedList(filter, sortOrder, null);
        }

        /// <summary>
        /// Получает смешанный список элементов (подразделов и элементов) для одного раздела.
        /// </summary>
        /// <param name="filter">Фильтр.</param>
        /// <param name="sortOrder">Сортировка.</param>
        /// <param name="queryParams">Параметры запроса.</param>
        /// <returns>Смешанный список элемнтов (BXIBlockSection и BXIBlockElement).</returns>
        public static BXIBlockCommonCollection GetMixedList(BXFormFilter filter, string sortOrder, BXQueryParams queryParams)
        {
            return GetMixedList(filter, sortOrder, queryParams, null);
        }

        /// <summary>
        /// Получает смешанный список элементов (подразделов и элементов) для одного раздела.
        /// </summary>
        /// <param name="filter">Фильтр.</param>
        /// <param name="sortOrder">Сортировка.</param>
        /// <param name="queryParams">Параметры запроса.</param>
        /// <param name="textEncoder">Кодировщик текста.</param>
        /// <returns>Смешанный список элемнтов (BXIBlockSection и BXIBlockElement).</returns>
        public static BXIBlockCommonCollection GetMixedList(BXFormFilter filter, string sortOrder, BXQueryParams queryParams, BXTextEncoder textEncoder)
        {
            var result = new BXIBlockCommonCollection();

            var filter1 = new BXFormFilter();
            foreach (var param in filter)
            {
                // Filter names starting with "@" are skipped for sections but still passed through
                // to the element query below.
                if (!param.filterName.StartsWith("@"))
                {
                    switch (param.filterName.ToLowerInvariant())
                    {
                        case "sectionid":
                            // A section id of "0" means the root, which is stored as NULL in
                            // SectionId, so the filter compares against null rather than zero.
                            if ("0".Equals(param.filterValue.ToString()))
                                filter1.Add(new BXFormFilterItem(param.filterName, null, param.filterOperator));
                            else
                                filter1.Add(new BXFormFilterItem(param.filterName, param.filterValue, param.filterOperator));
                            break;
                        default: filter1.Add(new BXFormFilterItem(param.filterName, param.filterValue, param.filterOperator)); break;
                    }
                }
            }

            BXQueryParams queryParams1 = null;
            if (queryParams != null && queryParams.AllowPaging)
            {
                queryParams1 = new BXQueryParams(new BXPagingOptions(queryParams.PagingStartIndex, queryParams.PagingRecordCount));
            }

            // Sections are always listed before elements, so a mixed page reads as sections first,
            // then elements. A sort order starting with "@" is left out for sections.
            var sections = BXIBlockSection.GetList(new BXFilter(filter1, BXIBlockSection.Fields), !string.IsNullOrEmpty(sortOrder) && !sortOrder.Trim().StartsWith("@") ? new BXOrderBy(BXIBlockSection.Fields, sortOrder) : null, null, queryParams1, textEncoder);
            if (sections.Count > 0) result.AddRange(sections.ToArray());

            BXQueryParams queryParams2 = null;
            if (queryParams != null && queryParams.AllowPaging)
            {
                // When sections filled part of the page, elements start at offset 0 and fill only
                // the rest of the page; when no sections were returned, the element offset is the
                // page start minus the total section count. Example: page start 30, size 10, 25
                // matching sections gives elements from offset 5, 10 records.
                queryParams2 = new BXQueryParams(new BXPagingOptions(result.Count > 0 ? 0 : (queryParams.PagingStartIndex - BXIBlockSection.Count(new BXFilter(filter1, BXIBlockSection.Fields))),
                    queryParams.PagingRecordCount - result.Count));
            }

            // Without query parameters both sections and elements are fetched in full; with
            // paging, elements are fetched only while the page still has free room. Query
            // parameters that do not allow paging leave queryParams2 null, and all elements are
            // fetched.
            if (queryParams == null || !queryParams.AllowPaging || queryParams2.PagingRecordCount > 0)
            {
                var filter2 = new BXFormFilter();
                foreach (var param in filter)
                {
                    switch (param.filterName.ToLowerInvariant())
                    {
                        case "sectionid":
                            // For elements the root is expressed through the InRootSection flag,
                            // and any other section id is matched through the Sections.SectionId
                            // relation, since elements may belong to several sections.
                            if ("0".Equals(param.filterValue.ToString()))
                                filter2.Add(new BXFormFilterItem("InRootSection", true, BXSqlFilterOperators.Equal));
                            else
                                filter2.Add(new BXFormFilterItem("Sections.SectionId", param.filterValue, param.filterOperator));
                            break;
                        default: filter2.Add(new BXFormFilterItem(param.filterName, param.filterValue, param.filterOperator)); break;
                    }
                }

                var elements = BXIBlockElement.GetList(new BXFilter(filter2, BXIBlockElement.Fields), new BXOrderBy(BXIBlockElement.Fields, sortOrder), null, queryParams2, textEncoder);
                if (elements.Count > 0) result.AddRange(elements.ToArray());
            }

            return result;
        }

        /// <summary>
        /// Возвращает общее количество элементов смешанного списка.
        /// </summary>
        /// <param name="filter">Фильтр.</param>
        /// <returns>Общее количество элементов смешанного списка.</returns>
        public static int CountMixed(BXFormFilter filter)
        {
            int result = 0;
            var filter1 = new BXFormFilter();
            foreach (var param in filter)
            {
                switch (param.filterName.ToLowerInvariant())
                {
                    case "sectionid":
                        if ("0".Equals(param.filterValue.ToString()))
                            filter1.Add(new BXFormFilterItem(param.filterName, null, param.filterOperator));
                        else
                            filter1.Add(new BXFormFilterItem(param.filterName, param.filterValue, param.filterOperator));
                        break;
                    default: filter1.Add(new BXFormFilterItem(param.filterName, param.filterValue, param.filterOperator)); break;
                }
            }
            result = BXIBlockSection.Count(new BXFilter(filter1, BXIBlockSection.Fields));

            // filter2 starts empty and the loop appends the converted items, matching the element
            // filter of GetMixedList.
            var filter2 = new BXFormFilter();
            foreach (var param in filter)
            {
                switch (param.filterName.ToLowerInvariant())
                {
                    case "sectionid":
                        if ("0".Equals(param.filterValue.ToString()))
                            filter2.Add(new BXFormFilterItem("InRootSection", true, BXSqlFilterOperators.Equal));
                        else
                            filter2.Add(new BXFormFilterItem("Sections.SectionId", param.filterValue, param.filterOperator));
                        break;
                    default: filter2.Add(new BXFormFilterItem(param.filterName, param.filterValue, param.filterOperator)); break;
                }
            }
            // The mixed total is the section count plus the element count under the same filter,
            // matching the sections-then-elements order of GetMixedList.
            result += BXIBlockElement.Count(new BXFilter(filter2, BXIBlockElement.Fields));

            return result;
        }
        #endregion
        #endregion

        #region Кеширование тегов

        /// <summary>
        /// Строит набор тегов кеширования для фильтра при переопределении в классе-потомке.
        /// </summary>
        /// <param name="scope">Область кеширования, куда добавляются теги.</param>
        /// <param name="filter">Фильтр, для которого строится набор тегов.</param>
        /// <seealso cref="BXTagCachingHelper" />
        protected override void PrepareForTagCaching(BXTagCachingScope scope, BXFilter filter)
        {
            BXTagCachingHelper.PrepareForTagCaching(scope, filter);
        }

        /// <summary>
        /// Строит набор тегов кеширования для текущей сущности для заданной области действия при переопределении
        /// в классах-потомках.
        /// </summary>
        /// <param name="scope">Область кеширования.</param>
        /// <seealso cref="BXTagCachingHelper" />
        public override void PrepareForTagCaching(BXTagCachingScope scope)
        {
            // A null scope is ignored. Tags are built as for a Refresh of this section.
            if (scope != null) scope.AddTags(BXTagCachingHelper.CreateTagsForOperation(BaseOperation.Refresh, this));
        }

        /// <summary>
        /// Создает теги кеширования для сущности.
        /// </summary>
        /// <param name="operation">Выполняемая операция.</param>
        protected override IEnumerable<string> CreateTagsForOperation(BXEntity.BaseOperation operation)
        {
            return BXTagCachingHelper.CreateTagsForOperation(operation, this);
        }
        #endregion
    }
    #endregion
}
