using Nordenex.UI;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Редактор элементов инфоблоков
	/// </summary>
	public abstract class BXIBlockElementEditor : BXControl
	{
		#region Public members

		/// <summary>
		/// Функция, позволяющая определить, включен данный редактор или нет
		/// </summary>
		/// <returns>Состояние редактора</returns>
		public abstract bool IsEnabled();

		/// <summary>
		/// Определяет, является ли редактор валидным. Если редактор не валидный - то это на форме выводится в процессе сохранения элемента
		/// </summary>
		/// <returns>Валидность редактора</returns>
		public abstract bool IsValid();

		/// <summary>
		/// Получает ошибки валидации
		/// </summary>
		/// <returns>Массив с ошибками</returns>
		public abstract string[] GetErrorMessages();

		/// <summary>
		/// Обработка сохранения элемента
		/// </summary>
		/// <param name="element">Элемент</param>
		public abstract void HandleSaving(BXIBlockElement element);

		#endregion
	}
}
