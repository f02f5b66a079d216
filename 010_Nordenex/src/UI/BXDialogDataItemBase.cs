using System;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// <para>Базовый класс элемента секции диалога. Charge — выводимое содержимое элемента.</para>
	/// </summary>
	public abstract class BXDialogDataItemBase
	{
		private object _charge;

		protected BXDialogDataItemBase(object charge)
		{
			this._charge = charge;
		}

		/// <summary>
		/// <para>Содержимое элемента (строка, элемент управления).</para>
		/// </summary>
		public object Charge
		{
			get { return this._charge; }
		}

		/// <summary>
		/// <para>Выводит элемент на клиент.</para>
		/// </summary>
		public abstract void Render(HtmlTextWriter writer);
	}
}
