using Nordenex.Components.Editor;

namespace Nordenex.Components
{
	/// <summary>
	/// Представляет параметр, хранящий пароль.
	/// </summary>
	public class BXParamPassword: BXParam
	{
		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="title">Заголовок .</param>
		/// <param name="value">Значение .</param>
		/// <param name="category">Категория .</param>
		public BXParamPassword(string title, string value, BXCategory category)
			: base(title, BXParamType.Text, value, category, null)
		{
		}

		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="title">Заголовок .</param>
		/// <param name="value">Значение .</param>
		/// <param name="category">Категория .</param>
		/// <param name="clientSideAction">Действие на стороне клиента .</param>
		public BXParamPassword(string title, string value, BXCategory category, ParamClientSideAction clientSideAction)
			: base(title, BXParamType.Text, value, category, null, clientSideAction)
		{
		}
	}
}
