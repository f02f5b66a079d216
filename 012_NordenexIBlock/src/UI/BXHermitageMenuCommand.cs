using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.IBlock.UI
{
	/// <summary>
	/// Допустимые элементы контекстного меню стиля "Эрмитаж".
	/// </summary>
	public enum BXHermitageMenuCommand
	{
		/// <summary>
		/// Неопределенное значение. Используется при инициализации.
		/// </summary>
		Undefined =0,

		/// <summary>
		/// Изменить элемент.
		/// </summary>
		ModifyElement =1,

		/// <summary>
		/// Создать новый элемент.
		/// </summary>
		CreateElement =2,

		/// <summary>
		/// Удалить элемент.
		/// </summary>
		DeleteElement =4,

		/// <summary>
		/// Изменить секцию.
		/// </summary>
		ModifySection =8,

		/// <summary>
		/// Создать новую секцию.
		/// </summary>
		CreateSection =16,

		/// <summary>
		/// Удалить секцию.
		/// </summary>
		DeleteSection =32,
	}
}
