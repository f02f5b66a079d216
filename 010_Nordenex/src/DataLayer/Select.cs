/*
 * Builds the column list of a SQL SELECT and its parameters from a list of mixed items: scheme
 * fields, whole schemes and other objects. BXSelect is itself that list, and reading SelectString
 * or SelectParameter starts the lazy build. The build first normalises the items once through
 * Prepare, following the field preparation mode and the root scheme's default fields. It then
 * either hands the items to a custom builder or passes them to BuildSelectSetString.
 * BuildSelectSetString registers fields with the joined-entity map, gathers a BXSelectList keyed
 * by alias, and fills the value map that links aliases to column positions. SelectTables turns
 * field assignment chains into BXFrom join edges, and BXFilterIn1 renders an inline integer IN
 * clause.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Данный класс является объектной оберткой для запросов типа SELECT. Каждый
	/// такого рода запрос должен оперировать элементами данного класса:
	/// таблица, поле таблицы, вычисляемое поле, выражение, операция или функция.
	/// </summary>
	public class BXSelect : List<object>
	{
		#region Поля, свойства и конструкторы

		/// <summary>
		/// Cached select text. Null means no build has run yet; Run sets it to an empty string
		/// first, so after any build the getter no longer rebuilds.
		/// </summary>
		private string selectString;
		/// <summary>
		/// Cached parameters, filled together with selectString. They stay null when the list is
		/// empty because Run returns before assigning them.
		/// </summary>
		private SqlParameter[] selectParameter;

		/// <summary>
		/// Optional delegate that Run calls before the standard build. It may take over the output
		/// of some or all items.
		/// </summary>
		private BXSelectCustomBuilder _customBuilder;
		/// <summary>
		/// Created lazily with the root scheme current at first use. Later RootScheme assignments
		/// are pushed into it.
		/// </summary>
		private BXJoinedEntityMap _joinedEntityMap;
        private BXEntityValueMap _valueMap;
        private BXSchemeBase _rootScheme;
        /// <summary>
        /// Starts true and is recomputed on every BuildSelectSetString call.
        /// </summary>
        private bool _isValueMappingEnabled = true;
        private bool _enableMultipleJoinedEntityFieldsContainerization = true;

		/// <summary>
		/// Режим подготовки полей выборки. Если выборка не содержит ни одного поля, 
		/// её поля будут рассчитаны на основании данного свойства.
		/// </summary>
		protected BXSelectFieldPreparationMode _fieldPreparationMode;
		/// <summary>
		/// Set at the end of a successful Prepare, so list changes made after the first build are
		/// never normalised again.
		/// </summary>
		protected bool _isPrepared;

		public BXSelect() { }

		public BXSelect(BXSelectFieldPreparationMode fieldPreparationMode)
		{
			_fieldPreparationMode = fieldPreparationMode;
		}

		public BXSelect(params BXSchemeFieldBase[] items) 
		{
			foreach (BXSchemeFieldBase e in items) Add(e);
		}
		
		/// <summary>
		/// Chaining to this(items) adds the fields first; only then is the mode stored.
		/// </summary>
		public BXSelect(BXSelectFieldPreparationMode fieldPreparationMode, params BXSchemeFieldBase[] items) : this(items)
		{
			_fieldPreparationMode = fieldPreparationMode;
		}

		public BXSelect(params object[] items)
		{
			foreach (object e in items) Add(e);
		}

		public BXSelect(BXSelectFieldPreparationMode fieldPreparationMode, params object[] items) : this(items) 
		{
			_fieldPreparationMode = fieldPreparationMode;
		}

		/// <summary>
		/// Устанавливает собственный строитель выражения выборки.
		/// </summary>
		public void SetCustomBuilder(BXSelectCustomBuilder customBuilder)
		{
			_customBuilder = customBuilder;
		}

		/// <summary>
		/// Физические поля связанных схем, добавленных в выборку.
		/// </summary>
		public IBXJoinedEntityMap JoinedEntityMap { get { return JoinedEntityMapInternal; } }
		/// <summary>
		/// Lazy creation means the map picks up whatever _rootScheme holds at first access, which
		/// may still be null.
		/// </summary>
		protected BXJoinedEntityMap JoinedEntityMapInternal { get { return _joinedEntityMap ?? (_joinedEntityMap = new BXJoinedEntityMap(_rootScheme)); } }

        #region ValueMap
        /// <summary>
        /// Объект, позволяющий сопоставлять значения выборки полям сущностей (схем).
        /// Свойство неизменяемо! Используйте  <see cref="Nordenex.DataLayer.BXSelect.ValueMap"/> для получения доступа к элементам.
        /// </summary>
        protected BXEntityValueMap ValueMapInternal { get { return _valueMap ?? (_valueMap = new BXEntityValueMap()); } }
        /// <summary>
        /// Разрешена ли подготовка сопоставления выборки с полями сущности в основной схеме данных.
        /// Обновляется при построении выборки.
        /// </summary>
        public bool IsValueMappingEnabled
        {
            get { return _isValueMappingEnabled; }
            private set { _isValueMappingEnabled = value; }
        }

        /// <summary>
        /// Карта сопоставления значений выборки полям сущностей (схем).
        /// </summary>
        public IBXEntityValueMap ValueMap { get { return ValueMapInternal; } }
        #endregion
        /// <summary>
        /// Режим заполнения списка полей, определяемый в ходе создания экземпляра класса. Определяет способ дополнения полей выборки 
        /// полями, объявленными по-умолчанию в текущей схеме. 
        /// 
        /// </summary>
        public BXSelectFieldPreparationMode FieldPreparationMode { get { return _fieldPreparationMode; } }
        /// <summary>
        /// Подготавливает объект к построению выборки.
        /// </summary>
		protected void Prepare()
		{
			// Prepare runs at most once per instance once it has completed.
			if (_isPrepared) return;

            // Aliases the list itself, so every Add, Clear or AddRange below rewrites the select
            // contents in place.
            List<object> items = this;

			List<BXSchemeFieldBase> _defaultFields = null;
			// Each scheme object in the list contributes its default fields. Fields shared by
			// several schemes are appended once, after the existing items, while the scheme
			// objects themselves stay in the list.
			foreach (object w in items)
				if (w is BXSchemeBase)
				{
					BXSchemeFieldBase[] _fields = ((BXSchemeBase)w).GetDefaultFields();
					if (_fields.Length > 0) 
					{
						if (_defaultFields == null) _defaultFields = new List<BXSchemeFieldBase>();
						for (int i = 0; i < _fields.Length; i++)
							if (!_defaultFields.Contains(_fields[i])) _defaultFields.Add(_fields[i]);
					}
				}

			if (_defaultFields != null)
				foreach (BXSchemeFieldBase _field in _defaultFields)
					items.Add(_field);

            // Without a root scheme, the mode handling and the custom-property step are skipped,
            // and _isPrepared stays false.
            var mainScheme = RootScheme;
            if (mainScheme == null)
                return;
            
            switch (_fieldPreparationMode)
			{
				case BXSelectFieldPreparationMode.None:
					// An empty list is filled with the root scheme's default fields.
					if (items.Count == 0)
					{
                        BXSchemeFieldBase[] schemeDefaultFields = mainScheme.GetDefaultFields();
						foreach (BXSchemeFieldBase _field in schemeDefaultFields)
							items.Add(_field);
					}
					else
					{
						// For a non-empty list, only BXSchemeFieldBase items survive; schemes and
						// other objects are dropped. Duplicates are removed as List.IndexOf
						// compares them, keeping each first occurrence in order.
						List<BXSchemeFieldBase> _uniqueDefaultFields = new List<BXSchemeFieldBase>();
						foreach (object w in items)
							if (w is BXSchemeFieldBase) _uniqueDefaultFields.Add((BXSchemeFieldBase)w);

						// For each position i, the loop deletes later copies of the item at i.
						// Example: [A,B,A,C,B] at i=0 removes the A at 2, giving [A,B,C,B]; at i=1
						// it removes the B at 3, giving [A,B,C]. The bound is re-read each pass
						// because the list shrinks.
						for (int i = 0; i < _uniqueDefaultFields.Count - 1; i++)
						{
							BXSchemeFieldBase _current = _uniqueDefaultFields[i];
							int index = -1;
							while (i + 1 < _uniqueDefaultFields.Count && (index = _uniqueDefaultFields.IndexOf(_current, i + 1)) >= 0)
								_uniqueDefaultFields.RemoveAt(index);
						}
						items.Clear();
						foreach (BXSchemeFieldBase _uniqueField in _uniqueDefaultFields)
							items.Add(_uniqueField);
					}
					break;
				case BXSelectFieldPreparationMode.Subtract:
                    // Subtract mode selects the root scheme's default fields minus those listed.
                    // Example: defaults [ID,NAME,DATE] with items [NAME] gives [ID,DATE].
                    // Non-field items are ignored in the difference and then dropped.
                    BXSchemeFieldBase[] rootSchemeDefaultFields = mainScheme.GetDefaultFields();
					// With no default fields the result is always empty, whatever was listed.
					if (rootSchemeDefaultFields.Length == 0) items.Clear();
					else if (items.Count == 0) 
						foreach (BXSchemeFieldBase _field in rootSchemeDefaultFields)
							items.Add(_field);
					else
					{
						// The diff starts from the full default set and loses one matching entry
						// per listed field.
						List<BXSchemeFieldBase> _diffResults = new List<BXSchemeFieldBase>(rootSchemeDefaultFields);
						foreach (object w in items)
						{
							BXSchemeFieldBase _field = w as BXSchemeFieldBase;
							if (_field != null)
							{
								int index = _diffResults.IndexOf(_field);
								if (index >= 0)
									_diffResults.RemoveAt(index);
							}
						}
						items.Clear();
						foreach (BXSchemeFieldBase _field in _diffResults)
							items.Add(_field);
					}
					break;
				case BXSelectFieldPreparationMode.Add:
					// Add mode keeps every existing item, including non-fields, and appends each
					// default field not already listed. Example: items [NAME] with defaults
					// [ID,NAME] gives [NAME,ID].
					BXSchemeFieldBase[] rootSchemaFields = mainScheme.GetDefaultFields();
					if (rootSchemaFields.Length > 0)
					{
						var uniqueItems = new List<BXSchemeFieldBase>();
						foreach (object w in items)
						{
							BXSchemeFieldBase field = w as BXSchemeFieldBase;
							if (field != null)
								uniqueItems.Add(field);
						}

						foreach (BXSchemeFieldBase field in rootSchemaFields)
							if (!uniqueItems.Contains(field))
							{
								// uniqueItems is also updated so that a field repeated within the
								// defaults is appended only once.
								uniqueItems.Add(field);
								items.Add(field);
							}
					}
					break;
			}

			//if a custom property field is selected then add the fields related to OwnerEntity if not already added
			List<object> automaticallyAddedFields = null;

			// Once any custom property field is present, the owner-entity related fields of the
			// root scheme are added unless a field with the same query alias is already there.
			foreach (var item in items)
			{
				var originalCustomSchemaField = item as BXCustomPropertySetTableField;
				if (originalCustomSchemaField != null)
				{
					var ownerEntityRelatedFields = mainScheme.CustomFields.OwnerEntityRelatedFields;
					if (ownerEntityRelatedFields != null && ownerEntityRelatedFields.Length > 0)
					{
						foreach (var ownerEntityRelatedField in ownerEntityRelatedFields)
						{
							// The presence check compares query aliases rather than field objects,
							// and it looks both in the list and among the fields already queued
							// for addition.
							if (FindFieldByGetQueryAlias(ownerEntityRelatedField, items) < 0
								&&
								FindFieldByGetQueryAlias(ownerEntityRelatedField, automaticallyAddedFields) < 0)
							{
								if (automaticallyAddedFields == null)
									automaticallyAddedFields = new List<object>();

								automaticallyAddedFields.Add(ownerEntityRelatedField);
							}
						}
					}

					// The loop stops at the first custom property field because the related fields
					// come from the root scheme, not from that field.
					break;
				}
			}

			// The additions are applied after the foreach, since changing a List<T> during
			// enumeration throws InvalidOperationException.
			if (automaticallyAddedFields != null)
				items.AddRange(automaticallyAddedFields);

			_isPrepared = true;
		}

		/// <summary>
		/// Returns the index of the first item whose GetQueryAlias(false) equals the field's alias
		/// under an ordinal, case-sensitive invariant comparison. A null field or a null or empty
		/// list gives -1.
		/// </summary>
		private static int FindFieldByGetQueryAlias(BXSchemeFieldBase field, List<object> items)
		{
			if (field == null || items == null || items.Count == 0)
				return -1;

			return
				items.FindIndex(
					obj =>
					{
						var tmpField = obj as BXSchemeFieldBase;
						return tmpField != null &&
							   string.Equals(tmpField.GetQueryAlias(false), field.GetQueryAlias(false), StringComparison.InvariantCulture);
					});
		}

		#endregion

		#region Формирование выборки

		/// <summary>
		/// Appends the standard column text and parameters to resultStr and resultParams, and
		/// rebuilds the joined-entity map and value map from scratch. Items that are not usable
		/// scheme fields are skipped.
		/// </summary>
		private void BuildSelectSetString(object[] items, StringBuilder resultStr, IList<SqlParameter> resultParams)
		{
			if ((items == null) || (items.Length == 0))
				return;

			if (resultStr == null) throw new ArgumentNullException("resultStr");
			if (resultParams == null) throw new ArgumentNullException("resultParams");

			// 1. Выбираем поля из таблиц зависимых схем
            JoinedEntityMapInternal.Clear();
            // Both maps are cleared so that repeated builds do not accumulate registrations from
            // earlier calls.
            ValueMapInternal.Clear();
            // A non-empty resultStr means custom-builder expressions were already written. Column
            // positions would then not start at zero, so value mapping is turned off from the
            // outset.
            IsValueMappingEnabled = resultStr.Length == 0;

            BXSelectList _selectList = new BXSelectList();
            foreach (object _item in items)
            {
                BXSchemeFieldBase _Field = _item as BXSchemeFieldBase;
                if (_Field != null && _Field.IsUsableInSelect)
                {
                    BXCalculatedFieldBase _calculatedField;
                    KeyValuePair<string, SqlParameter[]> expression;

                    // A non-table calculated field whose DoSelect succeeds writes its expression
                    // bare, with no alias, ahead of all select-list columns. Its parameters are
                    // added in order, and mapping is switched off because select-list indices
                    // would no longer equal column ordinals. A DoSelect of false falls through to
                    // the joined-entity handling.
                    if (!_Field.IsTableField && (_calculatedField = _Field as BXCalculatedFieldBase) != null && _calculatedField.DoSelect(out expression))
                    {
                        //формула без поля
                        if (resultStr.Length > 0)
                            resultStr.Append(", ");

                        resultStr.Append(expression.Key);
                        if (IsValueMappingEnabled)
                            IsValueMappingEnabled = false;

                        SqlParameter[] parameters = expression.Value;
                        if (parameters != null && parameters.Length > 0)
                            for (int i = 0; i < parameters.Length; i++)
                                resultParams.Add(parameters[i]);

                        continue;
                    }


                    // A field the map does not take becomes its own select item keyed by its query
                    // alias. BXSelectList.Add throws InvalidOperationException if another such
                    // field has the same alias.
                    if (!JoinedEntityMapInternal.RegisterFieldforMapping(_Field)) // основная схема или таблица обработана
                    {
                        // связанные схемы ещё не обработаны, добавляем поле в выборку как отдельное
                        _selectList.Add(new BXSelectListItemField(_Field));
                    }
                }
			}

            // 2. Формируем список выборки на основе зависимых схем (если они есть) и добавляем в этот список
            //    поля, которые не могут быть обработаны JoinedEntityMap, потому что не являются таблицами
            JoinedEntityMapInternal.BuildSelectList(_selectList);

			// 3. Получаем строки выборки из списка выборки
			for (int i = 0; i < _selectList.Count; i++) {
				// Each item renders as "expression [alias]". While mapping is on, index i is also
				// the column ordinal, because nothing precedes these columns in the string.
				IBXSelectListItem _listItem = _selectList.Get(i);
				if (resultStr.Length > 0) resultStr.Append(", ");
				resultStr.Append(_listItem.Expression).Append(" [").Append(_listItem.Alias).Append("]");

                if (IsValueMappingEnabled)
                    //4. Добавляем информацию в карту сопоставления
                    ValueMapInternal.Add(new BXEntityValueMapper(_listItem.Alias, i));
			}

		}

		/// <summary>
		/// Rebuilds both cached outputs. It resets them, prepares the list, then either runs only
		/// the standard build or merges custom-builder output with it.
		/// </summary>
		private void Run()
		{
			// Обнуляем
			selectString = String.Empty;
			selectParameter = null;

			// Подготовка выборки
			Prepare();

			// Преобразуем в массив
			object[] _items = this.ToArray();

			// Если коллекция пустая
			if (_items.Length == 0)
				return;

			List<SqlParameter> _resultParams = new List<SqlParameter>();
			StringBuilder _resultStr = new StringBuilder();

			// 1. Проверяем параметры на наличие пользовательского формирователя запроса
			IDictionary<object, IDictionary<string, SqlParameter[]>> _customSelect = null;
			// A fresh object that no list item can be reference-equal to. The custom builder may
			// store, under this key, expressions to append after all field columns.
			object _customResultKey = new object();

			// 2. Вызываем пользовательский формирователь запроса
			if (_customBuilder!= null)
				_customBuilder(this, _items, out _customSelect, _customResultKey);

			// Если пользовательский формирователь не задействован
			if (_customSelect == null)
			{
				// Формируем строку запроса
				BuildSelectSetString(_items, _resultStr, _resultParams);

				// Готово
				selectString = _resultStr.ToString();
				selectParameter = _resultParams.ToArray();
			}
			else
			{
				// 3. Список обычных полей
				var _otherItems = new List<object>();
				for (int i = 0; i < _items.Length; i++)
				{
					var _field = _items[i];
					IDictionary<string, SqlParameter[]> _customFieldInfo;
					// Items missing from the custom result go through the standard build. Items
					// present with a null value are left out of the select entirely. Items present
					// with a value are replaced by their custom expressions and parameters.
					if (!_customSelect.TryGetValue(_field, out _customFieldInfo))
					{
						_otherItems.Add(_field);
						continue;
					}

					if (_customFieldInfo == null)
						continue;

					foreach (var _kvp in _customFieldInfo)
					{
						if (_resultStr.Length > 0) _resultStr.Append(", ");
						_resultStr.Append(_kvp.Key);
						var _prms = _kvp.Value;
						if (_prms != null)
							_resultParams.AddRange(_prms);
					}
				}

				// Формируем строку запроса
				_items = _otherItems.ToArray();
				// Custom expressions come first in the string, so when any was written, value
				// mapping is turned off, as mapped column positions would be shifted.
				BuildSelectSetString(_items, _resultStr, _resultParams);

				// Проверяем сопоставленные результату пользовательского формирования свойства
				IDictionary<string, SqlParameter[]> _orderByInfo;
				// The trailing expressions keyed by _customResultKey are written last, after the
				// standard columns.
				if (_customSelect.TryGetValue(_customResultKey, out _orderByInfo) && _orderByInfo != null)
				{
					foreach (var _kvp in _orderByInfo)
					{
						if (_resultStr.Length > 0) _resultStr.Append(", ");
						_resultStr.Append(_kvp.Key);
						var _prms = _kvp.Value;
						if (_prms != null)
							_resultParams.AddRange(_prms);
					}
				}

				// Готово
				selectString = _resultStr.ToString();
				selectParameter = _resultParams.ToArray();
			}
		}

		/// <summary>
		/// Возвращает строку выборки.
		/// </summary>
		public string SelectString
		{
			get
			{
				// Run is reached only while the cache is null. For an empty list, selectString
				// becomes empty and no rebuild follows, even if items are added later.
				if (selectString == null) Run();
				return selectString;
			}
		}

		/// <summary>
		/// Возвращает параметры строки выборки.
		/// </summary>
		public SqlParameter[] SelectParameter
		{
			get
			{
				// Because an empty list leaves the parameter array null, each read in that state
				// calls Run again.
				if (selectParameter == null) Run();
				return selectParameter;
			}
		}
		#endregion

		#region Другие внутренние методы

	    /// <summary>
	    /// The assigned scheme drives Prepare's default fields and AboutFieldContainerization, and
	    /// it is copied into an already created joined-entity map.
	    /// </summary>
	    public BXSchemeBase RootScheme
	    {
	        get { return _rootScheme; }
	        set
	        {
	            _rootScheme = value;
                if(_joinedEntityMap != null)
	                _joinedEntityMap.RootScheme = _rootScheme;
	        }
	    }

        public bool EnableMultipleJoinedEntityFieldsContainerization
        {
            get { return _enableMultipleJoinedEntityFieldsContainerization; }
            set { _enableMultipleJoinedEntityFieldsContainerization = value; }
        }

        /// <summary>
        /// Returns true only when containerization is enabled and the field has an assignment
        /// chain. In addition, the chain's last link must resolve in the root scheme to a
        /// relationship field of kind OneToMany or ManyToMany.
        /// </summary>
        protected bool AboutFieldContainerization(BXSchemeFieldBase field)
		{
			// The root scheme check comes after the chain check, so a field without links returns
			// false even when no root scheme is set.
			if (!_enableMultipleJoinedEntityFieldsContainerization || field.AssignTo.Count == 0) return false;
            else if (_rootScheme == null) throw new InvalidOperationException("Root scheme is not found!");

			// Only the last link of the chain decides the result; earlier links are not examined.
			var _lastAssignField = field.AssignTo[field.AssignTo.Count - 1];
            var _relationshipField = _rootScheme.GetRawFieldByKey(_lastAssignField.GetOriginFieldKey()) as BXSchemeRelationshipField;
			if (_relationshipField == null) return false;
			var _rel = _relationshipField.GetRelationship();
			return _rel == BXSchemeRelationship.OneToMany || _rel == BXSchemeRelationship.ManyToMany;
		}

		/// <summary>
		/// Список используемых таблиц (для формирования связей FROM ... JOIN)
		/// </summary>
		public List<BXFrom> SelectTables
		{
			// Collects join edges for fields that have an assignment chain and are not registered
			// in the joined-entity map, then lets the map add its own edges. Registration happens
			// in BuildSelectSetString, so the fields skipped here depend on whether the select
			// string has been built.
			get
			{
				List<BXFrom> _tables = new List<BXFrom>();
				foreach (object _item in this)
				{
					BXSchemeFieldBase _field = _item as BXSchemeFieldBase;
					if (_field != null && _field.IsUsableInSelect && _field.AssignTo.Count > 0
						&&
						!JoinedEntityMapInternal.IsFieldRegisteredForMapping(_field))
					{
						// для зависимых схем пропускаем обработку
						var _fromList = BXFrom.GetFrom(_field);
						foreach (BXFrom _from in _fromList)
							if (!_tables.Contains(_from)) _tables.Add(_from);
					}
				}

                JoinedEntityMapInternal.BuildFromList(_tables);
				return _tables;
			}
		}

		#endregion
	}
    
	/// <summary>
	/// Набор полей, отбираемых запросом SELECT.
	/// </summary>
	public class BXSelectList : IEnumerable<IBXSelectListItem>
	{
		#region InternalItemDictionary and InternalItemList
		/// <summary>
		/// Items keyed by alias, which makes alias uniqueness the list's core rule.
		/// </summary>
		private Dictionary<string, IBXSelectListItem> _itemDictionary;
		protected Dictionary<string, IBXSelectListItem> InernalItemDictionary
		{
			get
			{
				return _itemDictionary ?? (_itemDictionary = new Dictionary<string, IBXSelectListItem>());
			}
		}

		private bool _itemListIsBuilt = false;
		private List<IBXSelectListItem> _itemList;

		/// <summary>
		/// An ordered snapshot of the dictionary values, rebuilt on the first read after any
		/// change. Its order is the dictionary's enumeration order, and that same order sets the
		/// column positions in the select.
		/// </summary>
		protected List<IBXSelectListItem> InernalItemList
		{
			get
			{
				if (_itemListIsBuilt && _itemList != null)
					return _itemList;

				if (_itemList == null)
				{
					_itemList = new List<IBXSelectListItem>();
				}
				else
				{
					if (_itemList.Count > 0)
						_itemList.Clear();
				}

				foreach (var _kvp in InernalItemDictionary)
					_itemList.Add(_kvp.Value);

				_itemListIsBuilt = true;
				return _itemList;
			}
		}

		/// <summary>
		/// Marks the snapshot stale so that the next index or count read rebuilds it.
		/// </summary>
		protected void ClearInernalItemList()
		{
			if (_itemList != null && _itemList.Count > 0)
				_itemList.Clear();
			if (_itemListIsBuilt)
				_itemListIsBuilt = false;
		}
		#endregion
		/// <summary>
		/// Добавляет в список полей запроса новое поле.
		/// </summary>
		/// <param name="item">Поле запроса.</param>
		public BXSelectList Add(IBXSelectListItem item)
		{
			// A null item throws ArgumentNullException and a duplicate alias throws
			// InvalidOperationException. Either way the list is left unchanged.
			if (item == null) throw new ArgumentNullException("item");
			if (InernalItemDictionary.ContainsKey(item.Alias))
				throw new InvalidOperationException(string.Format("Item '{0}' already exists!", item.Alias));

			InernalItemDictionary.Add(item.Alias, item);
			ClearInernalItemList();
			return this;
		}

		/// <summary>
		/// Добавляет в список полей запроса новое поле, если оно уже не содержится в списке.
		/// </summary>
		/// <param name="item">Поле запроса.</param>
		public BXSelectList AddIfNotContains(IBXSelectListItem item)
		{
			if (item == null) throw new ArgumentNullException("item");
			// Unlike Add, a duplicate alias is ignored and the first item is kept.
			if (!InernalItemDictionary.ContainsKey(item.Alias))
			{
				InernalItemDictionary.Add(item.Alias, item);
				ClearInernalItemList();
			}
			return this;
		}

		/// <summary>
		/// Удаляет указанное поле из списка полей запроса.
		/// </summary>
		/// <param name="alias">Псевдоним поля запроса.</param>
		public BXSelectList Remove(string alias)
		{
			// A missing alias does nothing; a null alias throws.
			if (alias == null) throw new ArgumentNullException("alias");
			IBXSelectListItem _item;
			if (InernalItemDictionary.TryGetValue(alias, out _item))
			{
				InernalItemDictionary.Remove(alias);
				ClearInernalItemList();
			}
			return this;
		}

		/// <summary>
		/// Определяет, содержится ли в списке указанное поле.
		/// </summary>
		/// <param name="alias">Поле для проверки.</param>
		public bool Contains(string alias)
		{
			// A null alias makes Dictionary throw ArgumentNullException.
			return InernalItemDictionary.ContainsKey(alias);
		}

		/// <summary>
		/// Returns null when the alias is not present.
		/// </summary>
		public IBXSelectListItem Get(string alias)
		{
			IBXSelectListItem _item;
			if (!InernalItemDictionary.TryGetValue(alias, out _item))
				return null;

			return _item;
		}

		/// <summary>
		/// Reads from the snapshot, so an out-of-range index throws ArgumentOutOfRangeException.
		/// </summary>
		public IBXSelectListItem Get(int index)
		{
			return InernalItemList[index];
		}

		public int Count
		{
			get { return InernalItemList.Count; }
		}

		/// <summary>
		/// Enumerates the dictionary values directly rather than the snapshot, so it does not
		/// trigger a rebuild.
		/// </summary>
		public IEnumerator<IBXSelectListItem> GetEnumerator()
		{
			return InernalItemDictionary.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return InernalItemDictionary.Values.GetEnumerator();
		}
	}

	/// <summary>
	/// Select item backed by one scheme field. Alias and Expression are read from the field on each
	/// access, so they follow later changes to the field.
	/// </summary>
	public class BXSelectListItemField : IBXSelectListItem
	{
		private BXSchemeFieldBase _field;

		public BXSelectListItemField(BXSchemeFieldBase field)
		{
			Field = field;
		}

		public BXSchemeFieldBase Field
		{
			get { return _field; }
			// Rejecting null keeps Alias and Expression from ever dereferencing a null field.
			set
			{
				if (value == null) throw new ArgumentNullException("value");
				_field = value;
			}
		}

		/// <summary>
		/// Produces the same key that Alias yields, so callers can look up a field's entry in
		/// BXSelectList without wrapping it first.
		/// </summary>
		public static string GetAlias(BXSchemeFieldBase field)
		{
			if (field == null) throw new ArgumentNullException("field");
			return field.GetQueryAlias(false);
		}

        public string Alias { get { return _field.GetQueryAlias(false); } }
        public string Expression { get { return _field.QueryName; } }
	}
	#region Расширения

	/// <summary>
	/// Запрос выборки полей, исключая перечисленные в конструкторе и используемые поля схемы по-умолчанию.
	/// </summary>
	public class BXSelectSub : BXSelect 
	{
		public BXSelectSub() : base(BXSelectFieldPreparationMode.Subtract) { }
		public BXSelectSub(params BXSchemeFieldBase[] items) : base(BXSelectFieldPreparationMode.Subtract, items) { }
		public BXSelectSub(params object[] items) : base(BXSelectFieldPreparationMode.Subtract, items) { }
	}

	/// <summary>
	/// Запрос выборки полей, включая перечисленные в конструкторе и используемые поля схемы по-умолчанию.
	/// </summary>
	public class BXSelectAdd : BXSelect 
	{
		public BXSelectAdd() : base(BXSelectFieldPreparationMode.Add) { }
		public BXSelectAdd(params BXSchemeFieldBase[] items) : base(BXSelectFieldPreparationMode.Add, items) { }
		public BXSelectAdd(params object[] items) : base(BXSelectFieldPreparationMode.Add, items) { }
	}
	#endregion

	#region Вспомогательные классы для JOIN
	/// <summary>
	/// One join edge of a FROM clause. It joins table, alias and column on the "from" side to
	/// table, alias and column on the "to" side, with the join type held as rendered text.
	/// </summary>
	public class BXFrom : IEquatable<BXFrom>
	{
		private string tableFrom;
		private string tableAliasFrom;
		private string fieldFrom;
		private string tableTo;
		private string tableAliasTo;
		private string fieldTo;
		private string joinType;

		#region Properties
		public string TableFrom { get { return tableFrom; } }
		public string TableAliasFrom { get { return tableAliasFrom; } }
		public string FieldFrom { get { return fieldFrom; } }
		public string TableTo { get { return tableTo; } }
		public string TableAliasTo { get { return tableAliasTo; } }
		public string FieldTo { get { return fieldTo; } }
		public string JoinType { get { return joinType; } }
		#endregion

		public BXFrom(string tableFrom, string tableAliasFrom, string fieldFrom, string tableTo, string tableAliasTo)
		{
			this.tableFrom = tableFrom;
			this.tableAliasFrom = tableAliasFrom;
			this.fieldFrom = fieldFrom;
			this.tableTo = tableTo;
			this.tableAliasTo = tableAliasTo;

			// This overload always joins to a column named ID with an inner join.
			fieldTo = "ID";

			joinType = BXSchemeFieldBase.BXAssignField.GetJoinType(BXSchemeJoinType.Inner);
		}

		public BXFrom(string tableFrom, string tableAliasFrom, string fieldFrom, string tableTo, string tableAliasTo, string fieldTo)
		{
			this.tableFrom = tableFrom;
			this.tableAliasFrom = tableAliasFrom;
			this.fieldFrom = fieldFrom;
			this.tableTo = tableTo;
			this.tableAliasTo = tableAliasTo;
			this.fieldTo = fieldTo;

			joinType = BXSchemeFieldBase.BXAssignField.GetJoinType(BXSchemeJoinType.Inner);
		}

		public BXFrom(string tableFrom, string tableAliasFrom, string fieldFrom, string tableTo, string tableAliasTo, string fieldTo, BXSchemeJoinType joinType)
		{
			this.tableFrom = tableFrom;
			this.tableAliasFrom = tableAliasFrom;
			this.fieldFrom = fieldFrom;
			this.tableTo = tableTo;
			this.tableAliasTo = tableAliasTo;
			this.fieldTo = fieldTo;

			this.joinType = BXSchemeFieldBase.BXAssignField.GetJoinType(joinType);
		}

		/// <summary>
		/// Walks a field's assignment chain outward from the field's own table. Each link yields an
		/// edge from the link target's table and column to the current table on the link's join
		/// field; the current table then moves to the link target. A field with no links yields an
		/// empty list.
		/// </summary>
		public static List<BXFrom> GetFrom(BXSchemeFieldBase field)
		{
			List<BXFrom> _result = new List<BXFrom>();

			string _table = field.Table;
			string _tableAlias = field.QueryTableAlias;

			var _lastAssign = field.AssignTo.Count > 0 ? field.AssignTo[field.AssignTo.Count - 1] : null;
			for (int i = 0; i < field.AssignTo.Count; i++)
			{
				BXSchemeFieldBase.BXAssignField _assignTo = field.AssignTo[i];
				BXSchemeJoinType _join = _assignTo.JoinType;
				//переделывание inner на left, если последнее объединение left/full
				if (i != field.AssignTo.Count - 1 && _join == BXSchemeJoinType.Inner)
				{
					// Example: links [Inner, Inner, Left] are emitted as [Left, Left, Left]. Links
					// [Left, Inner] stay as they are, because only the last link's type triggers
					// the change.
					if (_lastAssign.JoinType == BXSchemeJoinType.Left || _lastAssign.JoinType == BXSchemeJoinType.Full)
					{
						_join = BXSchemeJoinType.Left;
					}
				}

                BXFrom _from = new BXFrom(_assignTo.AssignTo.Table, _assignTo.AssignTo.QueryTableAlias, _assignTo.AssignTo.Name, _table, _tableAlias, _assignTo.JoinField, _join);
                //проверка на дубликат связки лишь на эту связку в списке - 
                //она уже могла быть добавлена, например:
                // emp.Company.id и emp.Company.name
                // в этом случае одинаковые связки войдут по нескольку раз в путь
				if (!_result.Contains(_from)) _result.Add(_from);

                // The next link joins onto the table just reached, which chains the edges into one
                // path.
                _table = _assignTo.AssignTo.Table;
                _tableAlias = _assignTo.AssignTo.QueryTableAlias;
			}

			return _result;
		}

		#region IEquatable<BXFrom> Members

		/// <summary>
		/// Two edges are equal when all six table, alias and column strings match ignoring case.
		/// The join type is not compared, so edges differing only in type count as duplicates.
		/// </summary>
		public bool Equals(BXFrom other)
		{
			if (other == null)
				return false;

			if (object.ReferenceEquals(this, other))
				return true;

			return
				string.Equals(tableFrom, other.tableFrom, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(tableAliasFrom, other.tableAliasFrom, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(fieldFrom, other.fieldFrom, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(tableTo, other.tableTo, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(tableAliasTo, other.tableAliasTo, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(fieldTo, other.fieldTo, StringComparison.InvariantCultureIgnoreCase);
		}

		#endregion
	}
	#endregion

	/// <summary>
	/// Renders an integer IN filter with the values written into the SQL text, and it uses no
	/// parameters.
	/// </summary>
	[Serializable]
	public class BXFilterIn1
	{
		private BXTableField filterField;
		private string filterString = null;
		private List<int> filterValue = new List<int>();
		public BXFilterIn1(BXTableField filterField, List<int> filterValue)
		{
			this.filterField = filterField;
			this.filterValue.AddRange(filterValue);
		}

		public BXFilterIn1(BXTableField filterField, int[] filterValue)
		{
			this.filterField = filterField;
			foreach (int t in filterValue)
			{
				this.filterValue.Add(t);
			}
		}

		public string FilterString
		{
			get
			{
				// Built once and cached. Example: values [3,5] give "<field name> IN (3,5)", while
				// no values give an empty string.
				if (filterString == null)
				{
					filterString = "";
					if (filterValue.Count > 0)
					{
						for (int i = 0; i < filterValue.Count - 1; i++)
							filterString += (filterValue[i] + ",");
						filterString += filterValue[filterValue.Count - 1];
						filterString = filterField.Name + " IN (" + filterString + ")";
					}
				}
				return filterString;
			}
		}

		public SqlParameter[] FilterParameter
		{
			get
			{
				// Always an empty array, since the values are inlined into FilterString.
				return new SqlParameter[0];
			}
		}
	}

    /// <summary>
    /// Readers derived from it must supply GetStringRaw for column ordinal i on top of the standard
    /// DbDataReader members.
    /// </summary>
    public abstract class BXDataReader : DbDataReader
    {
        public abstract string GetStringRaw (int i);
    }
}
