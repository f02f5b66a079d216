using System;

using Nordenex.DataLayer;

namespace Nordenex.Services.Rating
{
	public static class BXRatingDataLayerHelper
	{
		/// <summary>
		/// Adds an order-by on the named custom field when the scheme has one; returns false,
		/// adding nothing, when the scheme is null or lacks the field.
		/// </summary>
		private static bool AddSorting( BXSchemeBase customFieldScheme, BXOrderBy orderBy, string fieldName, BXOrderByDirection direction )
		{
			if( orderBy == null )
				throw new ArgumentNullException( "orderBy" );

			if( String.IsNullOrEmpty( fieldName ) )
				throw new ArgumentException( "Is not defined", "fieldName" );

			// A missing scheme is treated like a missing field instead of an error.
			BXSchemeFieldBase field = ( customFieldScheme != null ) ? customFieldScheme.GetFieldByName( fieldName ) : null;

			if( field != null )
				orderBy.Add( field, direction );

			return field != null;
		}

		/// <summary>
		/// Adds the named custom field to the selection when present; the same select is always
		/// returned, unchanged if the field is absent, so calls can chain.
		/// </summary>
		private static BXSelect AddToSelection( BXSelect select, BXSchemeBase customFieldScheme, string fieldName )
		{
			if( select == null )
				throw new ArgumentNullException( "select" );

			if( String.IsNullOrEmpty( fieldName ) )
				throw new ArgumentException( "Is not defined", "fieldName" );

			BXSchemeFieldBase field = ( customFieldScheme != null ) ? customFieldScheme.GetFieldByName( fieldName ) : null;

			if( field != null )
				select.Add( field );			

			return select;
		}

		#region public methods

		#region methods AddToSelection*

		/// <summary>
		/// The rating must not be null; the field name comes from the rating, not from the scheme.
		/// </summary>
		public static BXSelect AddCurValCustomFieldToSelection( BXSelect select, BXSchemeBase customFieldScheme, BXRating rating )
		{
			return AddToSelection( select, customFieldScheme, rating.PrepareCurValCustomFieldName() );
		}

		public static BXSelect AddPrevValCustomFieldToSelection( BXSelect select, BXSchemeBase customFieldScheme, BXRating rating )
		{
			return AddToSelection( select, customFieldScheme, rating.PreparePrevValCustomFieldName() );
		}

		#endregion //methods AddToSelection*

		#region methods AddSortingBy*

		/// <summary>
		/// Добавляет сортировку по полю рейтинга (CP_CUR_VAL).
		/// </summary>
		/// <param name="customFieldScheme">Схема пользовательских полей рейтинга.</param>
		/// <param name="orderBy">Объект, описывающий сортировку запроса к базе данных.</param>
		/// <param name="direction">Задает направление сортировки по полю.</param>
		/// <param name="rating">Экземпляр класса рейтинга.</param>
		/// <returns>Возвращает true если в схеме определено соответствующее пользовательское поле.</returns>
		public static bool AddSortingByCurValCustomField( BXSchemeBase customFieldScheme, BXOrderBy orderBy, BXOrderByDirection direction, BXRating rating )
		{
			// Argument validation happens in AddSorting after the name is prepared, so a null
			// rating fails before orderBy is checked.
			return AddSorting( customFieldScheme, orderBy, rating.PrepareCurValCustomFieldName(), direction );
		}

		/// <summary>
		/// Добавляет сортировку по полю рейтинга (CP_PREV_VAL).
		/// </summary>
		/// <param name="customFieldScheme">Схема полей данных рейтинга.</param>
		/// <param name="orderBy">Объект, описывающий сортировку запроса к базе данных.</param>
		/// <param name="direction">Задает направление сортировки по полю.</param>
		/// <param name="rating">Экземпляр класса рейтинга.</param>
		/// <returns>Возвращает true если в схеме определено соответствующее пользовательское поле.</returns>
		public static bool AddSortingByPrevValCustomField( BXSchemeBase customFieldScheme, BXOrderBy orderBy, BXOrderByDirection direction, BXRating rating )
		{
			// Same rule as the current-value variant: false means the scheme lacks the field and
			// no sorting was added.
			return AddSorting( customFieldScheme, orderBy, rating.PreparePrevValCustomFieldName(), direction );
		}

		#endregion methods AddSortingBy*

		#endregion
	}
}
