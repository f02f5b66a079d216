namespace Nordenex.Components
{
	/// <summary>
	/// Описывает те параметры, которыми может манипулировать пользователь
	/// из визуального редактора компонент или из файла описания компоненты,
	/// чтобы изменить поведение и данные, отображаемые компонентой.
	/// Довольно простой класс, описывающий сложные сценарии. Наследует поведение типа
	/// IDictionary&lt;string, BXParam&gt;, то есть может быть задействован всюду, где
	/// в .NET требуется объект типа “пары ключ-значение”. Использование
	/// BXParametersDefinition
	/// </summary>
	public class BXParametersDefinition : Nordenex.DataTypes.BXParamsBag<BXParam>
	{
		private Nordenex.DataTypes.BXParamsBag<BXCategory> categories = new Nordenex.DataTypes.BXParamsBag<BXCategory>();

		/// <summary>
		/// Возвращает набор категорий, которые используются в параметрах в этом объекте.
		/// </summary>
		public Nordenex.DataTypes.BXParamsBag<BXCategory> Categories
		{
			get { return categories; }
		}

		/// <summary>
		/// Сортированные по Sort категории
		/// </summary>
		public System.Collections.Generic.IList<BXCategory> SortedCategories
		{
			get
			{
				System.Collections.Generic.List<BXCategory> lst = new System.Collections.Generic.List<BXCategory>();
				foreach (BXCategory category in categories.Values)
				{
					lst.Add(category);
				}
				// Categories are sorted by Sort in ascending order, and equal Sort values fall
				// back to Title; the list is rebuilt on every read, so changing it does not affect
				// the Categories bag.
				lst.Sort(CompareCategory);
				return lst;
			}
		}

		/// <summary>
		/// Добавляет сразу несколько параметров из <b>BXParametersDefinition</b> в этот объект. 
		/// </summary>
		/// <param name="parameters">
		/// Параметры. Тип BXParametersDefinition.
		/// </param>
		public void Add(Nordenex.DataTypes.BXParamsBag<BXParam> parameters)
		{
			foreach (string key in parameters.Keys)
			{
				// The first category registered under a given Code wins; a later parameter
				// carrying a different BXCategory object with the same Code does not replace it,
				// while the parameter itself overwrites any earlier one with the same key.
				if(parameters[key].Category != null && !categories.ContainsKey(parameters[key].Category.Code)) {
					categories[parameters[key].Category.Code] = parameters[key].Category;
				}
				base[key] = parameters[key];
			}
		}

		/// <summary>
		/// Добавляет описание одного параметра.
		/// </summary>
		/// <param name="key">
		/// Название свойства, которое будет ассоциировано с этим параметром через атрибуты. Тип string.
		/// </param>
		/// <param name="value">
		/// Описание одного параметра. Тип BXParam.
		/// </param>
		public void Add(string key, BXParam value)
		{
			// Same rule as the bulk Add: the category is registered only when its Code is new, and
			// a parameter with no category is stored without touching Categories.
			if(value.Category != null && !categories.ContainsKey(value.Category.Code)) {
				categories[value.Category.Code] = value.Category;
			}
			base[key] = value;
		}

		private static int CompareCategory(BXCategory x, BXCategory y)
		{
			if (x.Sort < y.Sort)
			{
				return -1;
			}
			else if (x.Sort > y.Sort)
			{
				return 1;
			}
			else
			{
				// string.Compare is culture-sensitive here, so ties on Sort may order differently
				// under other cultures.
				return string.Compare(x.Title, y.Title);
			}
		}

		/// <summary>
		/// Устанавливает описание одного параметра.
		/// </summary>
		public new BXParam this[string key]
		{
			get
			{
				return base[key];
			}
			set
			{
				// Assigning through the indexer goes through Add, so categories are registered the
				// same way as with Add.
				Add(key, value);
			}
		}

		/// <summary>
		/// Возвращает объект, содержащий только те параметры, что принадлежат указанной категории.
		/// </summary>
		/// <param name="category">
		/// Категория. Тип BXCategory.
		///</param>
		public BXParametersDefinition GetByCategory(BXCategory category)
		{
			BXParametersDefinition result = new BXParametersDefinition();
			foreach (System.Collections.Generic.KeyValuePair<string, BXParam> pair in this)
			{
				// Matching is by Code rather than by reference, so categories built separately
				// with the same Code still match; parameters without a category are never
				// returned.
				if (pair.Value.Category != null && category.Code == pair.Value.Category.Code)
				{
					result.Add(pair.Key, pair.Value);
				}
			}
			return result;
		}

		/// <summary>
		/// Параметры САШ для компонент
		/// </summary>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> Sef
		{
			get
			{
				return new Nordenex.DataTypes.BXParamsBag<BXParam>()
				{
					{"EnableSEF", new BXParamYesNo(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.EnableFriendlyUrl.Title"), false, BXCategory.Sef) },
					{"SEFFolder", new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.FriendlyUrlPath.Title"), string.Empty, BXCategory.Sef) }
				};
			}
		}

		/// <summary>
		/// Параметр, включающий ajax для компонентов, поддерживающих ajax
		/// </summary>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> Ajax
		{
			get
			{
				return new Nordenex.DataTypes.BXParamsBag<BXParam>()
				{
					{"EnableAjax", new BXParamYesNo(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.EnableAjax.Title"), false, BXCategory.Ajax) },
				};
			}
		}

		/// <summary>
		/// Параметры, связанные с настройками кэширования компонент
		/// </summary>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> Cache
		{
			get
			{
				Nordenex.DataTypes.BXParamsBag<BXParam> values = new Nordenex.DataTypes.BXParamsBag<BXParam>();

				System.Collections.Generic.List<BXParamValue> list = new System.Collections.Generic.List<BXParamValue>();
				string[] names = System.Enum.GetNames(typeof(BXCacheMode));
				for (int i = 0; i < names.Length; i++)
				{
					// The choice value is the enum member name and the label its localised name;
					// parsing with ignoreCase is case-insensitive, so the loop gives one entry per
					// name.
					list.Add(new BXParamValue(BXCacheModeHelper.GetLocalizedName((BXCacheMode)System.Enum.Parse(typeof(BXCacheMode), names[i], true)), names[i]));
				}

				values["CacheMode"] = new BXParamSingleSelection(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.CachingType.Title"),
					BXCacheMode.Auto.ToString(), BXCategory.CacheSettings, list);
				// Duration in seconds as text: 31536000 is 365 × 24 × 3600, one year.
				values["CacheDuration"] = new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.CachingTimeSec.Title"), "31536000", BXCategory.CacheSettings);
				return values;
			}
		}

		/// <summary>
		/// Параметры, связанные с настройками rss
		/// </summary>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> Rss
		{
			get
			{
				Nordenex.DataTypes.BXParamsBag<BXParam> values = new Nordenex.DataTypes.BXParamsBag<BXParam>();

				System.Collections.Generic.List<BXParamValue> list = new System.Collections.Generic.List<BXParamValue>();
				string[] names = System.Enum.GetNames(typeof(BXCacheMode));
				for (int i = 0; i < names.Length; i++)
				{
					list.Add(new BXParamValue(BXCacheModeHelper.GetLocalizedName((BXCacheMode)System.Enum.Parse(typeof(BXCacheMode), names[i], true)), names[i]));
				}

				BXCategory category = BXCategory.Rss;
				values["EnableRss"] = new BXParamYesNo(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.EnableRss.Title"), true, category);
				// RSS caching defaults to None with a 30-second duration, unlike the one-year
				// default of component caching.
				values["RssCacheMode"] = new BXParamSingleSelection(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.CachingType.Title"), BXCacheMode.None.ToString("G"), category, list);
				values["RssCacheDuration"] = new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.CachingTimeSec.Title"), "30", category);
				values["RssItemQuantity"] = new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.RssFeedItemQuantity.Title"), "20", category);
				values["RssFeedTtl"] = new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.RssFeedTtl.Title"), "60", category);
				return values;
			}
		}

		/// <summary>
		/// Возвращает набор параметров, необходимых для ссылки и перелистывания страниц.
		/// </summary>
		/// <param name="viewId">Идентификатор представления</param>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> GetPaging(string viewId)
		{
			return GetPaging(viewId, PagingParamsOptions.Default);
		}

		/// <summary>
		/// Возвращает набор параметров, необходимых для ссылки и перелистывания страниц.
		/// </summary>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> GetPaging(string viewId, PagingParamsOptions options)
		{
			Nordenex.DataTypes.BXParamsBag<BXParam> result = new Nordenex.DataTypes.BXParamsBag<BXParam>();
			SetPaging(result, viewId, options);
			return result;
		}

		/// <summary>
		/// Параметры, используемые для ссылки и перелистывания страниц.
		/// </summary>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> Paging
		{
			// No view id is given, so no client-side actions are attached to these parameters.
			get { return GetPaging(null); }
		}

		/// <summary>
		/// Параметры, используемые для ссылки и перелистывания страниц. PagingUrl от Paging отличается только тем,
		/// что не содержит пользовательских параметров показа, только инфраструктивные (номер страницы, шаблоны url и т.д.).
		/// </summary>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> PagingUrl
		{
			get { return GetPagingUrl(null); }
		}

		/// <summary>
		/// Возвращает набор параметров, необходимых для ссылки и перелистывания страниц. PagingUrl отличается от Paging только тем,
		/// что не содержит пользовательских параметров показа, только инфраструктивные (номер страницы, шаблоны url и т.д.).
		/// </summary>
		/// <param name="viewId">Идентификатор представления</param>
		/// <returns></returns>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> GetPagingUrl(string viewId)
		{
			return GetPagingUrl(viewId, PagingParamsOptions.Default);
		}

		/// <summary>
		/// Возвращает набор параметров, необходимых для ссылки и перелистывания страниц. PagingUrl отличается от Paging только тем,
		/// что не содержит пользовательских параметров показа, только инфраструктивные (номер страницы, шаблоны url и т.д.).
		/// </summary>
		/// <param name="viewId">Идентификатор представления</param>
		/// <param name="options">Опции упраления генерированием списка параметров</param>
		/// <returns></returns>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> GetPagingUrl(string viewId, Nordenex.Components.BXParametersDefinition.PagingParamsOptions options)
		{
			Nordenex.DataTypes.BXParamsBag<BXParam> result = new Nordenex.DataTypes.BXParamsBag<BXParam>();
			SetPagingUrl(result, viewId, options);
			return result;
		}

		/// <summary>
		/// Устанавливает набор параметров, необходимых для ссылки и перелистывания страниц. PagingUrl отличается от Paging только тем,
		/// что не содержит пользовательских параметров показа, только инфраструктивные (номер страницы, шаблоны url и т.д.).
		/// </summary>
		/// <param name="parameters">Набор параметров</param>
		/// <param name="viewId">Идентификатор представления</param>
		/// <param name="options">Опции упраления генерированием списка параметров</param>
		public static void SetPagingUrl(Nordenex.DataTypes.BXParamsBag<BXParam> parameters, string viewId, Nordenex.Components.BXParametersDefinition.PagingParamsOptions options)
		{
			if (parameters == null) return;
			BXParametersDefinition bag = parameters as BXParametersDefinition;
			// When the target is a BXParametersDefinition, its own Add is bound so each
			// parameter's category is also registered in Categories; a plain bag takes the entries
			// without any category bookkeeping.
			Adder Add = (bag != null) ? new Adder(bag.Add) : new Adder(parameters.Add);

			if ((options & PagingParamsOptions.DisablePreLoad) == 0)
			{
				// The default value is an expression read from the "page" request parameter when
				// the page is built.
				Add("PagingPageID", new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingPageID"), "<%$ Request:page %>", BXCategory.Paging));
				if ((options & PagingParamsOptions.DisableShowAll) == 0)
				{
					Add("PagingShowAll", new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingShowAll"), "<%$ Request:showall %>", BXCategory.Paging));
				}

				Add("PagingIndexTemplate", new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingIndexTemplate"), "", BXCategory.Paging));
				// "#pageid#" in the template is the placeholder for the page number.
				Add("PagingPageTemplate", new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingPageTemplate"), "?page=#pageid#", BXCategory.Paging));
				if ((options & PagingParamsOptions.DisableShowAll) == 0)
				{
					Add("PagingShowAllTemplate", new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingShowAllTemplate"), "?showall=y", BXCategory.Paging));
				}
			}

			// Each key looked up here must already be in the bag; with DisablePreLoad set and no
			// earlier call that added them, the lookups find nothing for these keys.
			if ((options & PagingParamsOptions.DisableLoad) == 0)
			{
				bool hasViewId = !string.IsNullOrEmpty(viewId);
				parameters["PagingPageID"].ClientSideAction = !hasViewId ? null : new Editor.ParamClientSideActionGroupViewMember(viewId, "PagingPageID", "EnablePaging");
				parameters["PagingIndexTemplate"].ClientSideAction = !hasViewId ? null : new Editor.ParamClientSideActionGroupViewMember(viewId, "PagingIndexTemplate", "EnablePaging");
				parameters["PagingPageTemplate"].ClientSideAction = !hasViewId ? null : new Editor.ParamClientSideActionGroupViewMember(viewId, "PagingPageTemplate", "EnablePaging");
				// The show-all keys exist only when DisableShowAll is clear, so the same flag must
				// guard their lookup here.
				if ((options & PagingParamsOptions.DisableShowAll) == 0)
				{
					parameters["PagingShowAll"].ClientSideAction = !hasViewId ? null : new Editor.ParamClientSideActionGroupViewMember(viewId, "PagingShowAll", "EnablePaging");
					parameters["PagingShowAllTemplate"].ClientSideAction = !hasViewId ? null : new Editor.ParamClientSideActionGroupViewMember(viewId, "PagingShowAllTemplate", "EnablePaging");
				}
			}
		}
		/// <summary>
		/// Параметр, идентифицирующий шаблон внешнего вида для компонента.
		/// </summary>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> Template
		{
			get
			{
				Nordenex.DataTypes.BXParamsBag<BXParam> values = new Nordenex.DataTypes.BXParamsBag<BXParam>();
				BXParamText param = new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.Template.Title"), ".default", BXCategory.Main);
				values.Add("Template", param);
				return values;
			}
		}


		/// <summary>
		/// Поисковый компонент
		/// </summary>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> Search
		{
			get
			{
				Nordenex.DataTypes.BXParamsBag<BXParam> values = new Nordenex.DataTypes.BXParamsBag<BXParam>();
				// The search parameter is offered only when the "search" module is installed;
				// otherwise the bag is empty.
				if (Nordenex.Modules.BXModuleManager.IsModuleInstalled("search"))
				{
					values.Add("DisplaySearchResults", new BXParamYesNo(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.DisplaySearchResults.Title"), true, BXCategory.SearchSettings));
				}

				return values;
			}
		}

		/// <summary>
		/// Возвращает набор параметров, необходимых для ссылки и перелистывания страниц комментариев.
		/// </summary>
		/// <param name="viewId">Идентификатор представления. Если не указан, то меню пагинга не будет обновляться при изменении параметров показа</param>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> GetCommentPaging(string viewId)
		{
			return GetCommentPaging(viewId, PagingParamsOptions.Default);
		}

		/// <summary>
		/// Возвращает набор параметров, необходимых для ссылки и перелистывания страниц комментариев.
		/// </summary>
		/// <param name="viewId">Идентификатор представления. Если не указан, то меню пагинга не будет обновляться при изменении параметров показа</param>
		/// <param name="options">Дополнительные опции</param>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> GetCommentPaging(string viewId, PagingParamsOptions options)
		{
			Nordenex.DataTypes.BXParamsBag<BXParam> result = new Nordenex.DataTypes.BXParamsBag<BXParam>();
			// The "Comment" prefix gives keys such as CommentPagingAllow, so comment paging can
			// sit in the same bag as list paging without clashing.
			SetPaging(result, viewId, options, "Comment", Nordenex.Components.BXCategory.CommentSettings);
			return result;
		}

		/// <summary>
		/// Добавляет параметры пагинации в результирующее множество
		/// </summary>
		/// <param name="parameters">Результирующее множество</param>
		/// <param name="viewId">Идентификатор представления. Если не указан, то меню пагинга не будет обновляться при изменении параметров показа</param>
		/// <param name="options">Опции упраления генерированием списка параметров</param>
		public static void SetPaging(Nordenex.DataTypes.BXParamsBag<BXParam> parameters, string viewId, PagingParamsOptions options)
		{
			// An empty prefix gives the plain keys such as PagingAllow.
			SetPaging(parameters, viewId, options, "", BXCategory.Paging);
		}

		/// <summary>
		/// Добавляет параметры пагинации в результирующее множество
		/// </summary>
		/// <param name="parameters">Результирующее множество</param>
		/// <param name="paramPrefix">Префикс имени параметра</param>
		/// <param name="viewId">Идентификатор представления. Если не указан, то меню пагинга не будет обновляться при изменении параметров показа</param>
		/// <param name="category">Категория</param>
		/// <param name="options">Опции упраления генерированием списка параметров</param>
		public static void SetPaging(Nordenex.DataTypes.BXParamsBag<BXParam> parameters, string viewId, PagingParamsOptions options, string paramPrefix, BXCategory category)
		{
			if (parameters == null) return;
			BXParametersDefinition bag = parameters as BXParametersDefinition;

			// Same binding as in SetPagingUrl: routing through BXParametersDefinition.Add keeps
			// Categories in step with the added parameters, so the paging category appears in
			// SortedCategories.
			Adder Add = (bag != null) ? new Adder(bag.Add) : new Adder(parameters.Add);

			if ((options & PagingParamsOptions.DisablePreLoad) == 0)
			{
				Add(paramPrefix + "PagingAllow", new BXParamYesNo(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.AllowPaging.Title"), true, category));
				Add(paramPrefix + "PagingMode", new BXParamSingleSelection(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingMode.Title"), "direct", category));

				Add(paramPrefix + "PagingTemplate", new BXParamSingleSelection(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.TemplateForPagerComponent.Title"), ".default", category));
				Add(paramPrefix + "PagingShowOne", new BXParamYesNo(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.DisplayPagerIfOnlyOnePage.Title"), false, category));
				if ((options & PagingParamsOptions.DisableShowAll) == 0)
				{
					Add(paramPrefix + "PagingAllowAll", new BXParamYesNo(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.AllowBrowsingAllPages.Title"), false, category));
				}

				Add(paramPrefix + "PagingRecordsPerPage", new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.RecordsPerPage.Title"), "10", category));
				Add(paramPrefix + "PagingTitle", new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagerHeader.Title\u007F"), Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagerHeader.Value"), category));
				Add(paramPrefix + "PagingPosition", new BXParamSingleSelection(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagerPosition.Title\u007F"), "both", category));
				Add(paramPrefix + "PagingMaxPages", new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagerMaxPageCount.Title\u007F"), "10", category));
				Add(paramPrefix + "PagingMinRecordsInverse", new BXParamText(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.MinQuantityOfElementsAreAllowedOnPageForInversedMode.Title\u007F"), "1", category));
			}
			// This block indexes parameters by key, so it relies on the keys being present
			// already: either the block above ran in this call, or the caller added them earlier
			// with DisableLoad cleared on the first pass and DisablePreLoad set on the second.
			if ((options & PagingParamsOptions.DisableLoad) == 0)
			{
				// An empty or null viewId clears ClientSideAction instead of leaving it as it was,
				// so a second call without a view removes the editor link set by an earlier call.
				bool hasViewId = !string.IsNullOrEmpty(viewId);
				// PagingAllow is the only one given a switch action: it toggles between the
				// EnablePaging and DisablePaging groups, while the other paging parameters join
				// the EnablePaging group as members.
				parameters[paramPrefix + "PagingAllow"].ClientSideAction = !hasViewId ? null : new Editor.ParamClientSideActionGroupViewSwitch(viewId, paramPrefix + "PagingAllowSwitch", "EnablePaging", "DisablePaging");

				parameters[paramPrefix + "PagingMode"].ClientSideAction = !hasViewId ? null : new Editor.ParamClientSideActionGroupViewMember(viewId, paramPrefix + "PagingMode", "EnablePaging");
				parameters[paramPrefix + "PagingTemplate"].ClientSideAction = !hasViewId ? null : new Editor.ParamClientSideActionGroupViewMember(viewId, paramPrefix + "PagingTemplate", "EnablePaging");

				parameters[paramPrefix + "PagingShowOne"].ClientSideAction = !hasViewId ? null : new Editor.ParamClientSideActionGroupViewMember(viewId, paramPrefix + "PagingShowOne", "EnablePaging");
				// PagingAllowAll is only added when DisableShowAll is clear, so the lookup is
				// guarded by the same flag check as the Add above.
				if ((options & PagingParamsOptions.DisableShowAll) == 0)
				{
					parameters[paramPrefix + "PagingAllowAll"].ClientSideAction = !hasViewId ? null : new Editor.ParamClientSideActionGroupViewMember(viewId, paramPrefix + "PagingAllowAll", "EnablePaging");
				}
				parameters[paramPrefix + "PagingTitle"].ClientSideAction = !hasViewId ? null : new Editor.ParamClientSideActionGroupViewMember(viewId, paramPrefix + "PagingTitle", "EnablePaging");
				parameters[paramPrefix + "PagingPosition"].ClientSideAction = !hasViewId ? null : new Editor.ParamClientSideActionGroupViewMember(viewId, paramPrefix + "PagingPosition", "EnablePaging");
				parameters[paramPrefix + "PagingMaxPages"].ClientSideAction = !hasViewId ? null : new Editor.ParamClientSideActionGroupViewMember(viewId, paramPrefix + "PagingMaxPages", "EnablePaging");
				parameters[paramPrefix + "PagingMinRecordsInverse"].ClientSideAction = !hasViewId ? null : new Editor.ParamClientSideActionGroupViewMember(viewId, paramPrefix + "PagingMinRecordsInverse", "EnablePaging");

				// The default "direct" given when PagingMode was added must stay one of these
				// values; renaming an entry here without changing that default leaves the
				// selection pointing at no item.
				parameters[paramPrefix + "PagingMode"].Values = new System.Collections.Generic.List<BXParamValue>(
					new BXParamValue[] { 
						new BXParamValue(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingMode.Direct.Value"), "direct"), 
						new BXParamValue(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagingMode.Inversed.Value"), "inverse") 
					}
				);

				// The "both" default of PagingPosition must match one of these values.
				parameters[paramPrefix + "PagingPosition"].Values = new System.Collections.Generic.List<BXParamValue>(
					new BXParamValue[] { 
							new BXParamValue(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagerPosition.Top.Value"), "top"), 
							new BXParamValue(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagerPosition.Bottom.Value"), "bottom"), 
							new BXParamValue(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.PagerPosition.Both.Value"), "both")
						}
					);

				//Шаблоны пагинации
				{
					string compName = "nordenex:system.pager";
					Nordenex.DataTypes.BXParamsBag<Nordenex.UI.BXComponentTemplate> templates = BXComponentManager.GetTemplates(compName, BXSite.CurrentTemplate);
					// When no pager templates are found, PagingTemplate keeps whatever Values list
					// it had; only its ".default" default value is set.
					if (templates != null && templates.Count > 0)
					{
						System.Collections.Generic.List<BXParamValue> values = new System.Collections.Generic.List<BXParamValue>();
						foreach (string name in templates.Keys)
						{
							string title;
							if (!string.IsNullOrEmpty(templates[name].Title))
							{
								title = templates[name].Title;
								// The ordinal comparison only matches ".default" spelt exactly;
								// other names keep the plain title.
								if (string.Equals(name, ".default", System.StringComparison.Ordinal))
								{
									title += " (" + Nordenex.Services.BXLoc.GetModuleMessage("main", "Kernel.Default").ToLower() + ")";
								}
							}
							else
							{
								// A template with no title shows its key, except ".default", which
								// shows the localised word for default.
								title = (!string.Equals(name, ".default", System.StringComparison.Ordinal)) ? name : Nordenex.Services.BXLoc.GetModuleMessage("main", "Kernel.Default");
							}
							values.Add(new BXParamValue(title, name));
						}
						parameters[paramPrefix + "PagingTemplate"].Values = values;
					}
				}
			}
		}

		/// <summary>
		/// Добавляет строитель меню в перечень параметров
		/// </summary>
		/// <param name="siteId">Идентификатор сайта. По умолчанию - текущий сайт</param>
		public static Nordenex.DataTypes.BXParamsBag<BXParam> Menu(string siteId)
		{
			Nordenex.DataTypes.BXParamsBag<BXParam> values = new Nordenex.DataTypes.BXParamsBag<BXParam>();
			values.Add("GenerateMenu", new BXParamYesNo(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.BuildMenu.Title"), false, BXCategory.AdditionalSettings));
			values.Add("GenerateMenuType", new BXParamSingleSelection(Nordenex.Services.BXLoc.GetModuleMessage("main", "ParameterDefinition.MenuType.Title"), string.Empty, BXCategory.AdditionalSettings));
			// The list is created before filling so it exists, empty, even when the site has no
			// menu types; the default value string.Empty then matches no entry.
			values["GenerateMenuType"].Values = new System.Collections.Generic.List<BXParamValue>();
			System.Collections.Generic.Dictionary<string, string> list = BXPublicMenu.GetMenuTypes(siteId);
			foreach (System.Collections.Generic.KeyValuePair<string, string> pair in list)
			{
				// The dictionary value becomes the label and the key the stored value.
				values["GenerateMenuType"].Values.Add(new BXParamValue(pair.Value, pair.Key));
			}
			return values;
		}

		/// <summary>
		/// Опции управления генерированием списка параметров пагинации
		/// </summary>
		[System.Flags]
		public enum PagingParamsOptions
		{
			/// <summary>
			/// Действие по умолчанию
			/// </summary>
			Default = 0,
			/// <summary>
			/// Отключает режим "показывать все"
			/// </summary>
			DisableShowAll = 1,
			/// <summary>
			/// Параметры пагинатора не добавляются в набор
			/// </summary>
			DisablePreLoad = 2,
			/// <summary>
			/// Клиентские действия и списки значений параметров пагинатора не настраиваются
			/// </summary>
			DisableLoad = 4
		}
		/// <summary>
		/// Both bag.Add and parameters.Add fit this signature, so the paging setup can add entries
		/// without knowing which kind of bag it was given.
		/// </summary>
		private delegate void Adder(string key, BXParam value);
	}
}
