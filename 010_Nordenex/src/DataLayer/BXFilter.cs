using System;
namespace Nordenex.DataLayer
{
	/// <summary>
	/// Класс фильтра выборки записей
	/// </summary>
	[Serializable()]
	public class BXFilter : BXFilterBase
	{
		#region Конструкторы
		/// <summary>
		/// Конструктор по умолчанию
		/// </summary>
		public BXFilter() {}

		/// <summary>
		/// Конструктор фильтра, построенного по указанной форме и схеме данных
		/// </summary>
		/// <param name="filter">Фильтр</param>
		/// <param name="scheme">Схема данных, которые будут извлекаться с фильтром</param>
		/// <seealso cref="BXFormFilter"/>
		public BXFilter(BXFormFilter filter, BXSchemeBase scheme) : base(filter, scheme) {}
		#endregion

		#region Элементы фильтра
		/// <summary>
		/// Конструктор фильтра из двух условий
		/// </summary>
		/// <param name="filterLeft">Первое условие</param>
		/// <param name="filterRight">Второе условие</param>
		/// <remarks>Конструктор играет роль сахара</remarks>
		public BXFilter(IBXFilterItem filterLeft, IBXFilterItem filterRight) : base(filterLeft, filterRight) {}

		//Для понимания условия из объектов разных классов
		public BXFilter(params IBXFilterItem[] items) : base (items) {}
		#endregion

		#region Copy From Collection
		/// <summary>
		/// Конструктор фильтра по коллекции условий
		/// </summary>
		/// <param name="filter"></param>
		public BXFilter(BXFilterCollection filter) : base(filter) {}
		#endregion

		#region Параметры фильтра
		/// <summary>
		/// Метод, который определяет, чем объединяются фильтры
		/// </summary>
		/// <returns></returns>
		public override BXFilterExpressionCombiningLogic GetFilterExpressionCombiningLogic()
		{
			// All conditions held by this filter are joined with And, so a record is selected only
			// when every condition matches. With the two-condition constructor, a record must
			// satisfy both filterLeft and filterRight. Returning another value here changes how
			// every condition given to any constructor is combined.
			return BXFilterExpressionCombiningLogic.And;
		}
		#endregion
	}
}
