namespace Nordenex.Components
{
	/// <summary>
	/// Управляет параметрами состояния Яндекс.Карты .
	/// </summary>
	public class BXYandexMapsInitialState : BXParam
	{
		/// <summary>
		/// Конструктор .
		/// </summary>
		/// <param name="title">Заголовок .</param>
		/// <param name="value">Значение .</param>
		/// <param name="category">Категория .</param>
		public BXYandexMapsInitialState(string title, string value, BXCategory category)
			: base(title, BXParamType.YandexMapsInitialState, value, category, null)
		{
		}
	}
}
