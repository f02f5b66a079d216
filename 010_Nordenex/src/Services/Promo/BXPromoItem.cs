using System;
using Nordenex.Services.TypeInfo;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Класс определяет тип и идентификатор элемента к которому применяется условие или присваивание.
	/// </summary>
	public class BXPromoItem
	{
		/// <summary>
		/// Поле, содержащее наименование типа типизированной сущности, которой принадлежат указанные объекты.
		/// </summary>
		private string typeName = String.Empty;
		/// <summary>
		/// Свойство предоставляет доступ к полю typeName.
		/// Поле, содержащее наименование типа типизированной сущности, которой принадлежат указанные объекты.
		/// </summary>
		public string TypeName
		{
			get
			{
				return typeName;
			}
			set
			{
				// Type names are stored upper-cased, so "product" and "PRODUCT" are the same type.
				// Null becomes an empty string.
				typeName = !String.IsNullOrEmpty(value) ? value.ToUpperInvariant() : String.Empty;
			}
		}

		/// <summary>
		/// Поле, содержащее идентификатор указанных объектов внутри типа.
		/// </summary>
		private string identity = String.Empty;
		/// <summary>
		/// Свойство предоставляет доступ к полю indentity.
		/// Поле, содержащее идентификатор указанных объектов внутри типа.
		/// </summary>
		public string Identity
		{
			get
			{
				return identity;
			}
			set
			{
				// Null becomes an empty string, so Identity is never null.
				identity = value ?? String.Empty;
			}
		}

		/// <summary>
		/// Инициализирует новый экземпляр класса BXPromoItem.
		/// </summary>
		public BXPromoItem()
		{
		}

		/// <summary>
		/// Инициализирует новый экземпляр класса BXPromoItem.
		/// </summary>
		/// <param name="typeName">Наименование типа типизированной сущности, которой принадлежит объект.</param>
		/// <param name="identity">Идентификатор объекта.</param>
		public BXPromoItem(string typeName, string identity)
		{
			TypeName = typeName;
			Identity = identity;
		}

		/// <summary>
		/// Инициализирует новый экземпляр класса BXPromoItem.
		/// </summary>
		/// <param name="typeName">Наименование типа типизированной сущности, которой принадлежит объект.</param>
		/// <param name="identity">Идентификатор объекта.</param>
		public BXPromoItem(string typeName, int identity)
			: this(typeName, identity.ToString())
		{
		}

		/// <summary>
		/// Инициализирует новый экземпляр класса BXPromoItem.
		/// </summary>
		/// <param name="typeName">Наименование типа типизированной сущности, которой принадлежит объект.</param>
		/// <param name="identity">Идентификатор объекта.</param>
		public BXPromoItem(string typeName, long identity)
			: this(typeName, identity.ToString())
		{
		}

		/// <summary>
		/// Преобразует значение идентификатора объекта в целое числоо.		
		/// </summary>
		/// <param name="result">При возвращении содержит целое число равное идентификатору объекта, если операция успешна, или 0,		 
		/// если пребразование не удалось. Если параметр s равен null, является String.Empty, или не задает правильное число,
		/// метод возвращает 0. Операция завершается неудачей, если s является null, String.Empty или содержит не число.
		/// Этот параметр передается неинициализированным; любое значение, которое изначально находится в результате, перезаписывается.</param>
		/// <returns>Значением данного параметра будет true, если идентификатор был успешно преобразован, иначе false.</returns>
		public bool TryGetIdentityAsInt32(out int result)
		{
			if (String.IsNullOrEmpty(identity))
			{
				result = 0;
				return false;
			}
			// Int32.TryParse sets result to 0 on failure, so the out value is 0 whenever false is
			// returned.
			return Int32.TryParse(identity, out result);
		}

		/// <summary>
		/// Преобразует значение идентификатора объекта в длинное целое число.
		/// </summary>
		/// <param name="result">При возвращении содержит целое число равное идентификатору объекта, если операция успешна, или 0,		 
		/// если пребразование не удалось. Если параметр s равен null, является String.Empty, или не задает правильное число,
		/// метод возвращает 0. Операция завершается неудачей, если s является null, String.Empty или содержит не число.
		/// Этот параметр передается неинициализированным; любое значение, которое изначально находится в результате, перезаписывается.</param>
		/// <returns>Значением данного параметра будет true, если идентификатор был успешно преобразован, иначе false.</returns>
		public bool TryGetIdentityAsLong(out long result)
		{
			if (String.IsNullOrEmpty(identity))
			{
				result = 0;
				return false;
			}
			return Int64.TryParse(identity, out result);
		}
	}
}
