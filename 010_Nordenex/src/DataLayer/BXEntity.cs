using System;
using System.Collections.Generic;

using Nordenex.Services.Text;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Базовый класс объектов, отражающих бизнес-сущности.
	/// </summary>
	[Serializable]
	public abstract class BXEntity
	{
		/// <summary>
		/// Описываент операции внутри контекста работы с бизнес-сущностью.
		/// </summary>
		public enum BaseOperation
		{
			Undefined,
			Create, Read, Update, Delete,
			// Any change of a dependent entity (Modify) and a re-read of the current state (Refresh).
			Modify, Refresh
		}

		#region Public Members

		public static bool IsModifierOperation( BaseOperation operation )
		{
			// Read is the only defined operation that does not modify data; Undefined is also
			// treated as non-modifying.
			switch ( operation )
			{
				case BaseOperation.Create:
				case BaseOperation.Update:
				case BaseOperation.Delete:
					return true;
			}
			return false;
		}

		/// <summary>
		/// Сохраняет данные сущности в источник данных.
		/// Если идентификатор сущности не был задан, то
		/// сохранение будет пытаться произвести как создание новой сущности,
		/// иначе будет попытка обновить существующую.
		/// </summary>
		public abstract void Save();

		/// <summary>
		/// The overloads taking a connection and transaction let several entity operations run in
		/// one transaction owned by the caller.
		/// </summary>
		public abstract void Save( BXSqlConnection conn, BXSqlTransaction trans );

		/// <summary>
		/// Создает сущность в источнике данных.
		/// </summary>
		public abstract void Create();

		public abstract void Create( BXSqlConnection conn, BXSqlTransaction trans );

		/// <summary>
		/// Обновляет сущность в источнике данных.
		/// </summary>
		public abstract void Update();

		public abstract void Update( BXSqlConnection conn, BXSqlTransaction trans );

		/// <summary>
		/// Удаляет сущность из источника данных.
		/// </summary>
		public abstract void Delete();

		public abstract void Delete( BXSqlConnection conn, BXSqlTransaction trans );

		/// <summary>
		/// Возвращает ассоциативный массив
		/// со значениями полей данной сущности.
		/// </summary>
		/// <remarks>Массив содержит системные поля.</remarks>
		/// <returns>Ассоциативный массив.</returns>
		public abstract IDictionary<String, Object> GetValues();
		
		/// <summary>
		/// Заполняет системные поля текущей сущности
		/// данными из указанной.
		/// </summary>
		/// <param name="sourceEntity">
		/// Сущность-источник, данные из которой
		/// будут использоваться для заполнения системных полей.
		/// </param>
		/// <param name="sourceKeyPrefix">
		/// Префикс для считываемых ключей источника.
		/// </param>
		public abstract bool TrySetValues( BXEntity sourceEntity, string sourceKeyPrefix );
		
		protected internal abstract IBXEntityValueMap ValueMap { get; set; }
		
		protected internal abstract IBXJoinedEntityMap JoinedEntityMap { get; set; }

		#endregion

		#region Base Fields

		/// <summary>
		/// Base defaults return null or false, meaning the entity has no scheme or custom values;
		/// subclasses override to provide them.
		/// </summary>
		public virtual BXSchemeBase GetFields() { return null; }

		public virtual bool TrySetFields( BXSchemeBase scheme ) { return false; }

		public virtual BXCustomPropertyCollection CustomValues
		{
			get { return null; }
		}

		public virtual BXCustomPropertyValueModificator CustomPublicValues
		{
			get { return null; }
		}

		protected internal BXEntityOriginContext EntityOriginContext
		{
			get { return this.entityOriginContext; }
			set { this.entityOriginContext = value; }
		}

		private BXEntityOriginContext entityOriginContext;

		/// <summary>
		/// A null or empty key means the entity type has no custom fields.
		/// </summary>
		protected virtual string CustomFieldsKey
		{
			get { return null; }
		}

		internal string CustomFieldsKeyInternal
		{
			get { return CustomFieldsKey; }
		}

		public virtual BXCustomFieldCollection CustomFields
		{
			get
			{
				string key = CustomFieldsKey;
				// An empty key yields a new empty collection rather than null, so callers can
				// enumerate without a null check.
				return String.IsNullOrEmpty(key) ? new BXCustomFieldCollection() : BXCustomEntityManager.GetFields(key);
			}
		}

		#endregion

		public abstract Services.Text.IBXTextEncoder TextEncoder
		{
			get;
			protected internal set;
		}
	}
}
