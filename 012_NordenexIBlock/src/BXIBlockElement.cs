/*
 * Maps an infoblock element onto named values read and written by typed properties: flags become
 * Y/N and T/H codes, non-positive user ids and open dates become nulls, and stored text goes
 * through the entity's text encoder on read. Lists and counts are built as SQL text from the
 * select, filter and order objects, with the element condition builder attached before the WHERE
 * text is rendered. After a successful create or update the element is sent to the search module
 * through IndexContent, and a delete sends a search removal command. VerifyEntry stamps UpdateDate
 * before each save unless the caller set it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Web;
using Nordenex.DataLayer;
using Nordenex.Services.Text;
using Nordenex.Security;
using Nordenex.IO;
using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.Modules;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Описывает элемент инфоблока.
	/// </summary>
	public partial class BXIBlockElement : BXEntity<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>
	{
		#region Module identification

		/// <summary>
		/// Возвращает строку-идентификатор модуля.
		/// </summary>
		/// <value>Строка-идентификатор модуля.</value>
		/// <remarks>Свойство предназначено для служебного использования.</remarks>
		public override string ModuleId
		{
			get { return "iblock"; }
		}

		/// <summary>
		/// Возвращает строку-идентификатор типа сущности (функционала внутри модуля).
		/// </summary>
		/// <value>Строка-идентификатор типа сущности (функционала внутри модуля).</value>
		/// <remarks>Свойство предназначено для служебного использования.</remarks>
		public override string EntityId
		{
			get { return "IBlockElement"; }
		}

		#endregion

		/// <summary>
		/// Becomes true through the UpdateDate setter and is never reset on this instance; while it
		/// is false, VerifyEntry overwrites UpdateDate with the current local time on each save.
		/// </summary>
		private bool updateDateSet = false;

		#region Constructor

		public BXIBlockElement()
		{
		}

		public BXIBlockElement(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
		}

		public BXIBlockElement(int iblockId, string name)
			: this()
		{
			IBlockId = iblockId;
			Name = name;
		}

		public BXIBlockElement(int iblockId, string name, IBXTextEncoder textEncoder)
			: this(textEncoder)
		{
			IBlockId = iblockId;
			Name = name;
		}

		#endregion Constructor

		#region Public properties

		/// <summary>
		/// Уникальный идентификатор элемента.
		/// </summary>
		public int Id
		{
			get { return GetValue<int>("ID"); }
			set { SetValue("ID", value); }
		}


		/// <summary>
		/// Дата последней модификации элемента (не включая просмотры).
		/// </summary>
		public DateTime UpdateDate
		{
			get { return GetValue<DateTime>("UpdateDate"); }
			set
			{
				SetValue("UpdateDate", value);
				this.updateDateSet = true;
			}
		}

		/// <summary>
		/// Дата создания элемента.
		/// </summary>
		public DateTime CreateDate
		{
			get { return GetValue<DateTime>("CreateDate"); }
			set { SetValue("CreateDate", value); }
		}

		/// <summary>
		/// Filled on the first ModifiedByUser read that finds a user, then returned on later reads.
		/// </summary>
		private BXUser modifiedByUser = null;

		/// <summary>
		/// Уникальный идентификатор пользователя, модифицировавшего элемент в последний раз.
		/// </summary>
		public int ModifiedBy
		{
			get { return GetValue<int>("ModifiedBy"); }
			// Zero or negative ids are stored as null rather than as a number.
			set { SetValue("ModifiedBy", value <= 0 ? null : (object)value); }
		}

		/// <summary>
		/// Пользователь, модифицировавший элемент в последний раз. Может быть <c>null</c>, если пользователь не был определен.
		/// </summary>
		public BXUser ModifiedByUser
		{
			get
			{
				// Looks up only when nothing is cached and the id is positive; a null lookup
				// result leaves the cache empty, so the next read queries again.
				if (modifiedByUser == null && this.ModifiedBy > 0)
					modifiedByUser = BXUserManager.GetById(this.ModifiedBy, false);
				return modifiedByUser;
			}
		}

		private BXUser createdByUser = null;

		/// <summary>
		/// Уникальный идентификатор пользователя, создавшего элемент.
		/// </summary>
		public int CreatedBy
		{
			get { return GetValue<int>("CreatedBy"); }
			// Same rule as ModifiedBy: zero or negative ids are stored as null, and CreatedByUser
			// only looks up positive ids.
			set { SetValue("CreatedBy", value <= 0 ? null : (object)value); }
		}

		/// <summary>
		/// Пользователь, создавший элемент. Может быть <c>null</c>, если пользователь не был определен.
		/// </summary>
		public BXUser CreatedByUser
		{
			get
			{
				if (createdByUser == null && this.CreatedBy > 0)
					createdByUser = BXUserManager.GetById(this.CreatedBy, false);
				return createdByUser;
			}
		}

		/// <summary>
		/// Ссылка на идентификатор информационного блока.
		/// </summary>
		/// <remarks>
		/// Изменение значения свойства приведет к обнулению свойства <see cref="IBlock">IBlock</see>.
		/// </remarks>
		public int IBlockId
		{
			get { return GetValue<int>("IBlockId"); }
			set
			{
				SetValue("IBlockId", value);
				// Removes any block already joined under the IBlock key, so a block fetched for
				// the old id is not kept in Values after the id changes.
				this.Values.Remove("IBlock");
			}
		}

		/// <summary>
		/// Информационный блок, которому принадлежит данный элемент.
		/// </summary>
		public BXIBlock IBlock
		{
			get { return GetJoinedEntity<BXIBlock, BXIBlockCollection, BXIBlock.Scheme>("IBlock", "IBlock", "IBlockId"); }
		}

		/// <summary>
		/// Признак активности элемента.
		/// </summary>
		public bool Active
		{
			// Only Y in any letter case reads as true; N, null or any other stored value reads as
			// false.
			get { return "Y".Equals(GetValue<string>("Active"), StringComparison.InvariantCultureIgnoreCase); }
			set { SetValue("Active", value ? "Y" : "N"); }
		}

		/// <summary>
		/// Начало периода действия элемента.
		/// </summary>
		/// <remarks>
		/// Если свойство не задано - <see cref="DateTime.MinValue">DateTime.MinValue</see>, проверка по данному условию происходить не будет .
		/// </remarks>
		public DateTime ActiveFromDate
		{
			get { return GetValue<DateTime>("ActiveFromDate"); }
			// MinValue is stored as null, which the remarks above describe as no start limit.
			set { SetValue("ActiveFromDate", value == DateTime.MinValue ? null : (object)value); }
		}

		/// <summary>
		/// Конец периода действия элемента.
		/// </summary>
		/// <remarks>
		/// Если свойство не задано - <see cref="DateTime.MaxValue">DateTime.MaxValue</see>, проверка по данному условию происходить не будет .
		/// </remarks>
		public DateTime ActiveToDate
		{
			get { return GetValue<DateTime>("ActiveToDate"); }
			// Both MinValue and MaxValue are stored as null, so either one clears the end limit.
			set { SetValue("ActiveToDate", value == DateTime.MinValue || value == DateTime.MaxValue ? null : (object)value); }
		}

		/// <summary>
		/// Порядок сортировки.
		/// </summary>
		public int Sort
		{
			get { return GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
		}

		/// <summary>
		/// Название элемента.
		/// </summary>
		public string Name
		{
			// The stored value stays raw and is encoded on every read; IndexContent therefore
			// takes Name and the texts straight from Values, and Tags is decoded again before it
			// is split.
			get { return TextEncoder.Encode(GetValue<string>("Name")); }
			set { SetValue("Name", value); }
		}

		/// <summary>
		/// Уникальный идентификатор файла - картинки анонса.
		/// </summary>
		public int PreviewImageId
		{
			get { return GetValue<int>("PreviewImageId"); }
			set { SetValue("PreviewImageId", value); }
		}

		/// <summary>
		/// Картинка анонса.
		/// </summary>
		public BXFile PreviewImage
		{
			get { return GetJoinedEntity<BXFile, BXFileCollection, BXFile.Scheme>("PreviewImage", "PreviewImage", "PreviewImageId"); }
		}

		/// <summary>
		/// Текст анонса.
		/// </summary>
		public string PreviewText
		{
			// Encoding depends on PreviewTextType, so changing the type changes what this getter
			// returns for the same stored text.
			get { return TextEncoder.Encode(GetValue<string>("PreviewText"), this.PreviewTextType); }
			set { SetValue("PreviewText", value); }
		}

		/// <summary>
		/// Тип текста анонса.
		/// </summary>
		public BXTextType PreviewTextType
		{
			get
			{
				// Only T in any letter case means plain text; H, null or any other value is
				// treated as HTML.
				if ("T".Equals(GetValue<string>("PreviewTextType"), StringComparison.InvariantCultureIgnoreCase))
					return BXTextType.Text;
				return BXTextType.Html;
			}
			set { SetValue("PreviewTextType", value == BXTextType.Text ? "T" : "H"); }
		}

		/// <summary>
		/// Уникальный идентификатор файла - картинки подробного текста.
		/// </summary>
		public int DetailImageId
		{
			get { return GetValue<int>("DetailImageId"); }
			set { SetValue("DetailImageId", value); }
		}

		/// <summary>
		/// Картинка подробного текста.
		/// </summary>
		public BXFile DetailImage
		{
			get { return GetJoinedEntity<BXFile, BXFileCollection, BXFile.Scheme>("DetailImage", "DetailImage", "DetailImageId"); }
		}

		/// <summary>
		/// Текст описания.
		/// </summary>
		public string DetailText
		{
			get { return TextEncoder.Encode(GetValue<string>("DetailText"), this.DetailTextType); }
			set { SetValue("DetailText", value); }
		}

		/// <summary>
		/// Тип текста описания.
		/// </summary>
		public BXTextType DetailTextType
		{
			get
			{
				if ("T".Equals(GetValue<string>("DetailTextType"), StringComparison.InvariantCultureIgnoreCase))
					return BXTextType.Text;
				return BXTextType.Html;
			}
			set { SetValue("DetailTextType", value == BXTextType.Text ? "T" : "H"); }
		}

		/// <summary>
		/// Внешний код элемента.
		/// </summary>
		public string XmlId
		{
			get { return TextEncoder.Encode(GetValue<string>("XmlId")); }
			set { SetValue("XmlId", value); }
		}

		/// <summary>
		/// Символьный идентификатор (мнемонический код).
		/// </summary>
		public string Code
		{
			get { return TextEncoder.Encode(GetValue<string>("Code")); }
			set { SetValue("Code", value); }
		}

		/// <summary>
		/// Метки (теги) элемента, через запятую.
		/// </summary>
		public string Tags
		{
			get { return TextEncoder.Encode(GetValue<string>("Tags")); }
			set { SetValue("Tags", value); }
		}

		/// <summary>
		/// Число показов элемента.
		/// </summary>
		public int ViewsCount
		{
			get { return GetValue<int>("ViewsCount"); }
			set { SetValue("ViewsCount", value); }
		}

		/// <summary>
		/// Коллекция разделов инфоблока, в которых расположен данный элемент.
		/// </summary>
		public BXInfoBlockElementSectionCollection Sections
		{
			get
			{
				return
				    GetJoinedEntityCollection
						<BXInfoBlockElementSection, BXInfoBlockElementSectionCollection, BXInfoBlockElementSection.Scheme>("Sections", "Sections");
			}
		}

		/// <summary>
		/// Returns full section entities rather than link rows: the path Sections/Section follows
		/// the Section joined field declared in the link scheme, matched through SectionId, and the
		/// first argument is the key these entities are kept under.
		/// </summary>
		public BXIBlockSectionCollection GetSections()
		{
			return
				GetJoinedEntityCollection
					<
						BXIBlockSection,
						BXIBlockSectionCollection,
						BXIBlockSection.Scheme,
						BXInfoBlockElementSection,
						BXInfoBlockElementSectionCollection,
						BXInfoBlockElementSection.Scheme
					>
					("_joinedSectionEntities", "Sections/Section", "SectionId");
		}

		/// <summary>
		/// Список значений свойств.
		/// </summary>
		/// <remarks>
		/// Доступно только для чтения.
		/// </remarks>
		public BXCustomPropertyCollection Properties
		{
			get { return CustomValues; }
		}

		/// <summary>
		/// Custom fields are grouped per infoblock: an element of block 5 uses the key IBlock_5,
		/// and an element with no positive block id gets null.
		/// </summary>
		protected override string CustomFieldsKey
		{
			get
			{
				if (this.IBlockId > 0)
					return String.Format("IBlock_{0}", this.IBlockId);
				return null;
			}
		}

		protected override string GetCustomFieldsKeyInternal(string id)
		{
			// Builds the same key format from a string id: 12 gives IBlock_12, while null, empty
			// or 0 give null.
			if (!String.IsNullOrEmpty(id) && !"0".Equals(id, StringComparison.InvariantCultureIgnoreCase))
				return String.Format("IBlock_{0}", id);
			else
				return null;
		}

		#endregion Public properties

		#region Public methods

		protected override BXIBlockElementCollection GetListInternal(BXFilter filter, BXOrderBy orderBy, BXSelect select, BXQueryParams queryParams, IBXTextEncoder textEncoder)
		{
			// select is passed by ref so this helper can hand back a different object; every step
			// below uses whatever it leaves in select.
			PrepareSelectForGetList(ref select);

			int topRecordsCount = 0;
			// With paging, TOP limits the result to the rows up to the end of the requested page:
			// start 20 and count 10 give TOP 30. queryParams is also passed on to ExecuteSql.
			if (queryParams != null && queryParams.AllowPaging)
				topRecordsCount = queryParams.PagingStartIndex + queryParams.PagingRecordCount;

			StringBuilder query = new StringBuilder();
			query.Append("SELECT ");
			if (topRecordsCount > 0)
				query.Append(String.Format("TOP {0} ", topRecordsCount));
			// Points the select at the element scheme and allows multiple joined entity fields
			// before its text is taken for the SELECT clause.
			select.RootScheme = BXIBlockElement.Fields;
			select.EnableMultipleJoinedEntityFieldsContainerization = true;
			query.AppendLine(select.SelectString);
			query.Append(PrepareFromForGetList(String.Empty, BXIBlockElement.Fields, filter, orderBy, select));

			if (filter != null)
			{
				// Attaches the element condition builder before the condition text is rendered; an
				// empty condition adds no WHERE clause at all.
				filter.SetCustomConditionBuilder(BXIBlockElementDataLayerHelper.BuildCustomConditionsForList);
				String conditionString = filter.GetConditionString();
				if (!String.IsNullOrEmpty(conditionString))
					query.AppendLine(String.Format("WHERE {0}", conditionString));
			}
			if (orderBy != null && !String.IsNullOrEmpty(orderBy.OrderByString))
				query.AppendLine(String.Format("ORDER BY {0}", orderBy.OrderByString));

			// Create query parameters.
			SqlParameter[] parameter = PrepareParametersForGetList(filter, orderBy, select);

			// Execute the query.
			BXIBlockElementCollection returnValue =
				ExecuteSql(query.ToString(), parameter, queryParams, textEncoder, null, select.ValueMap);

			// Puts the same map object on every returned element, which the joined entity getters
			// on those elements then share.
			if (select.JoinedEntityMap != null)
			{
				foreach (BXIBlockElement item in returnValue)
					item.JoinedEntityMap = select.JoinedEntityMap;
			}

			// For tag caching.
			if (BXTagCachingManager.IsTagCachingEnabled())
			{
				// Tags are registered only when tag caching is enabled and there is a current
				// scope; otherwise the list comes back without tagging.
				BXTagCachingScope scope = BXTagCachingManager.GetCurrentCachingScope();
				if (scope != null)
					PrepareForTagCaching(scope, filter);
			}
			
			return returnValue;
		}

		protected override int CountInternal(BXFilter filter)
		{
			StringBuilder query = new StringBuilder();

			// Uses the same FROM building, condition builder and parameters as GetListInternal but
			// no order or select, so the count follows the same filter as the list.
			query.AppendLine("SELECT COUNT('x')");
			query.Append(PrepareFromForGetList(String.Empty, BXIBlockElement.Fields, filter, null, null));

			if (filter != null)
			{
				filter.SetCustomConditionBuilder(BXIBlockElementDataLayerHelper.BuildCustomConditionsForList);
				String conditionString = filter.GetConditionString();
				if (!String.IsNullOrEmpty(conditionString))
					query.AppendLine(String.Format("WHERE {0}", conditionString));
			}

			// Create query parameters.
			SqlParameter[] parameter = PrepareParametersForGetList(filter, null, null);

			// Execute the query.
			return ExecuteSqlScalar(query.ToString(), parameter);
		}

		/// <summary>
		/// Индексирует содержимое элемента.
		/// </summary>
		/// <param name="element">Индексируемый элемент.</param>
		/// <param name="cache">Индексационный кэш.</param>
		/// <returns>Результат выполнения команды.</returns>
		/// <remarks>Содержитмое индексируется для того, чтобы по нему можно было найти страницы, на которых расположен 
		/// данный элемент.</remarks>
		internal static BXCommandResult IndexContent(BXIBlockElement element, BXIBlockElementIndexingCache cache,
			int? updateSessionId)
		{
			// Returns Success, Stop when the block is missing, inactive or not set to index
			// content, or Error with the exception and its message when any step throws; no
			// exception leaves this method.
			BXCommandResult returnValue = new BXCommandResult(BXCommandResultType.Success);
			try
			{
				// With no cache a new one is built for this call, which is what CreateAfterSuccess
				// and UpdateAfterSuccess get by passing null.
				if (cache == null)
					cache = new BXIBlockElementIndexingCache(null);

				// Проверяем, нужно ли индексировать содержимое у данного информационного блока.
				BXIBlock iblock = cache.GetBlock(element.IBlockId);
				if (iblock == null || !iblock.Active || !iblock.IndexContent)
				{
					returnValue.CommandResult = BXCommandResultType.Stop;
					return returnValue;
				}

				// Анонс
				object obj;
                // Reads the raw stored text from Values instead of the PreviewText property, so
                // the text encoder is skipped; a missing or null value becomes an empty string.
                string previewText = (element.Values.TryGetValue("PreviewText", out obj) ? (string)obj : null) ?? String.Empty;
				if (element.PreviewTextType == BXTextType.Html)
				{
					previewText = BXStringUtility.StripOffScriptTag(previewText);
					previewText = BXStringUtility.StripOffStyleTag(previewText);
					previewText = BXStringUtility.StripOffSimpleTags(previewText);
					previewText = HttpUtility.HtmlDecode(previewText);
				}
				previewText = previewText.Trim();

				// Детальный текст
                string detailText = (element.Values.TryGetValue("DetailText", out obj) ? (string)obj : null) ?? String.Empty;
				if (element.DetailTextType == BXTextType.Html)
				{
					detailText = BXStringUtility.StripOffScriptTag(detailText);
					detailText = BXStringUtility.StripOffStyleTag(detailText);
					detailText = BXStringUtility.StripOffSimpleTags(detailText);
					detailText = HttpUtility.HtmlDecode(detailText);
				}
				detailText = detailText.Trim();

				BXCommand command = new BXCommand("Nordenex.Search.IndexContent");
				command.Parameters.Add("title", element.Values["Name"] ?? String.Empty);

				// Тело сообщения
				String body = previewText;
				// Joins the two texts with ' ... ' only when both are non-empty: preview A and
				// detail B give 'A ... B', an empty preview gives just 'B', and both empty give an
				// empty body.
				if (!String.IsNullOrEmpty(detailText))
				{
					if (!String.IsNullOrEmpty(body))
						body += " ... ";
					body += detailText;
				}

				// Дополнительные пользовательские свойства, по которым будет выполняться индексирование
				String additionalContent = null;
				// Only searchable custom fields contribute; each one's HTML value is appended on
				// its own line and stripped like the HTML texts. With no searchable fields
				// additionalContent stays null and that parameter is left out of the command.
				List<BXCustomField> searchableFields = element.CustomFields.FindAll(delegate(BXCustomField input) { return input.IsSearchable; });
				if (searchableFields.Count > 0)
				{
					StringBuilder addContentBuilder = new StringBuilder();
					foreach (BXCustomField customField in searchableFields)
						addContentBuilder.AppendLine(element.CustomPublicValues.GetHtml(customField.Name));
					if (addContentBuilder.Length > 0)
					{
						additionalContent = addContentBuilder.ToString();
						additionalContent = BXStringUtility.StripOffScriptTag(additionalContent);
						additionalContent = BXStringUtility.StripOffStyleTag(additionalContent);
						additionalContent = BXStringUtility.StripOffSimpleTags(additionalContent);
						additionalContent = HttpUtility.HtmlDecode(additionalContent);
						addContentBuilder.Length = 0;
					}
				}

				// Дата модификации элемента
				DateTime lastModified = element.UpdateDate;
				// Falls back from the update date to the create date and then to the current time,
				// each step taken when the previous value is MinValue.
				if (lastModified == DateTime.MinValue)
					lastModified = element.CreateDate;
				if (lastModified == DateTime.MinValue)
					lastModified = DateTime.Now;
				command.Parameters.Add("body", body);
				command.Parameters.Add("contentDate", lastModified);
				command.Parameters.Add("moduleId", "iblock");
				command.Parameters.Add("itemGroup", element.IBlockId);
				command.Parameters.Add("itemId", element.Id);
				command.Parameters.Add("param1", iblock.TypeId);
				command.Parameters.Add("sites", iblock.Sites.ToList());
				// An inactive element is indexed with SqlDateTime.MaxValue as its start date, a
				// start no real date reaches; an active element uses its own ActiveFromDate.
				command.Parameters.Add("dateFrom", element.Active ? element.ActiveFromDate : SqlDateTime.MaxValue.Value);
				command.Parameters.Add("dateTo", element.ActiveToDate);
				if (additionalContent != null)
					command.Parameters.Add("additionalContent", additionalContent);
				// Tags is encoded on read, so it is decoded back before splitting on commas. Empty
				// parts are dropped but spaces are kept: 'a,,b' gives a and b, 'a, b' gives a and
				// ' b', and a blank value gives an empty array.
				string tags = element.TextEncoder.Decode(element.Tags);
				command.Parameters.Add("tags",
					!BXStringUtility.IsNullOrTrimEmpty(tags) ? tags.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries) : new string[] {});
				// Names the IBlockRead operation on this element's infoblock and sends it with the
				// command as the operationPermission parameter.
				BXParamsBag<object> operationPermission = new BXParamsBag<object>();
				operationPermission.Add("operationName", "IBlockRead");
				operationPermission.Add("moduleId", "iblock");
				operationPermission.Add("externalId", element.IBlockId);
				command.Parameters.Add("operationPermission", operationPermission);
				if (cache.StemCache != null)
					command.Parameters.Add("stemCache", cache.StemCache);
				if (updateSessionId != null)
					command.Parameters.Add("updateSessionId", updateSessionId.Value);

				command.Send();
			}
			catch (Exception e)
			{
				returnValue.CommandResult = BXCommandResultType.Error;
				returnValue.Exception = e;
				returnValue.Result = e.Message;
			}
			return returnValue;
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// Uses local time, and only when the UpdateDate setter was not called on this
			// instance; an explicit value set by the caller is saved as given.
			if (!updateDateSet)
				SetValue("UpdateDate", DateTime.Now);
			return base.VerifyEntry();
		}

		protected override void CreateAfterSuccess()
		{
			// The result is ignored; because IndexContent catches its own exceptions, indexing
			// problems do not throw out of the save.
			IndexContent(this, null, null);
		}

		protected override void UpdateAfterSuccess()
		{
			IndexContent(this, null, null);
		}

		protected override void DeleteAfterSuccess()
		{
			// Removes the search entry by module and element id only, so Id must still hold the
			// deleted element's id when this runs.
			BXCommand command = new BXCommand("Nordenex.Search.DeleteContent");
			command.AddP("moduleId", "iblock");
			command.AddP("itemId", this.Id);
			command.Send();
		}

        /// <summary>
        /// Clears both user references to the given user with two separate updates; an id of zero
        /// or less throws before any SQL runs.
        /// </summary>
        internal static void OnDeleteUser(int userId)
        {
            if (userId <= 0)
                throw new ArgumentOutOfRangeException("userId");

            using (BXSqlCommand cmd = new BXSqlCommand("UPDATE b_IBlockElement SET ModifiedBy = NULL WHERE ModifiedBy = @UserId"))
            {
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@UserId", SqlDbType.Int, userId));
                cmd.ExecuteNonQuery();
            }
            using (BXSqlCommand cmd = new BXSqlCommand("UPDATE b_IBlockElement SET CreatedBy = NULL WHERE CreatedBy = @UserId"))
            {
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@UserId", SqlDbType.Int, userId));
                cmd.ExecuteNonQuery();
            }
        }

		/// <summary>
		/// Увеличивает число показов элемента.
		/// </summary>
		/// <param name="inc">Величина приращения.</param>
		/// <param name="trans">Транзакция, в которой выполняется команда.</param>
		public void IncViewsCount(int inc, BXSqlTransaction trans)
		{
			// Runs the stored procedure inside trans when one is given, and the one-argument
			// overload passes null. The ViewsCount value held by this object is not changed.
			using (BXSqlCommand cmd = new BXSqlCommand().InTransaction(trans))
			{
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = "IBlockElement_IncViewsCount";
				cmd.PushParam("@elementId", SqlDbType.Int, this.Id);
				cmd.PushParam("@inc", SqlDbType.Int, inc);
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Увеличивает число показов элемента.
		/// </summary>
		/// <param name="inc">Величина приращения.</param>
		public void IncViewsCount(int inc)
		{
			IncViewsCount(inc, null);
		}
        #endregion Public methods

        #region Custom fields support

        private static object createCustomFieldLock = new object();
		/// <summary>
		/// Double-checked creation: the first lookup skips the lock when the field already exists,
		/// and the second lookup inside the lock stops two threads from both creating and saving
		/// the same field. The lock is static, so it is shared across all blocks.
		/// </summary>
		public static BXCustomField CreateCustomFieldIfNeed(int blockId, string name, string typeId)
		{
			if (blockId <= 0)
				throw new ArgumentException("Is not valid", "blockId");

			if (String.IsNullOrEmpty(name))
				throw new ArgumentException("Is not defined", "name");

			if (String.IsNullOrEmpty(typeId))
				throw new ArgumentException("Is not defined", "typeId");

			string customFieldsKey = GetCustomFieldsKey(blockId);
			BXCustomField customField;
			if (BXCustomField.GetEntityFields(customFieldsKey).TryGetValue(name, out customField))
				return customField;

			lock (createCustomFieldLock)
			{
				if (!BXCustomField.GetEntityFields(customFieldsKey).TryGetValue(name, out customField))
				{
					customField = new BXCustomField(customFieldsKey, name, typeId);
					customField.Save();
				}
				return customField;
			}
		}

		#endregion Custom fields support

		#region Tag caching support

		protected override void PrepareForTagCaching(BXTagCachingScope scope, BXFilter filter)
		{
			BXTagCachingHelper.PrepareForTagCaching(scope, filter);
		}

		/// <summary>
		/// Подготавливает объект для кэширования по тегам.
		/// </summary>
		/// <param name="scope">Скоуп кэширования.</param>
		/// <remarks>Метод добавляет теги для сброса кэша.</remarks>
		public override void PrepareForTagCaching(BXTagCachingScope scope)
		{
			// Adds the tags for a Create operation on this element; a null scope is ignored.
			if (scope != null)
				scope.AddTags(BXTagCachingHelper.CreateTagsForOperation(BaseOperation.Create, this));
		}

		protected override IEnumerable<string> CreateTagsForOperation(BaseOperation operation)
		{
			return BXTagCachingHelper.CreateTagsForOperation(operation, this);
		}

		#endregion Tag caching support
	}
}
