using System.Collections.Generic;

namespace Nordenex.UI.Hermitage
{
	/// <summary>
	/// Клиентская панель управления сущностью в стиле "Эрмитаж": набор пунктов меню, построенный
	/// по параметрам <see cref="BXHermitageToolbarSettings"/>.
	/// </summary>
	public class BXHermitageToolbar
	{
		private List<BXHermitagePopupMenuItem> items;

		public BXHermitageToolbar(BXHermitageToolbarSettings settings)
		{
		}

		public IList<BXHermitagePopupMenuItem> Items
		{
			get { return this.items ?? (this.items = new List<BXHermitagePopupMenuItem>()); }
		}

		/// <summary>
		/// Создает пункт меню с указанным идентификатором и добавляет его в панель.
		/// </summary>
		public BXHermitagePopupMenuItem CreateMenuItem(string id)
		{
			BXHermitagePopupMenuItem item = new BXHermitagePopupMenuItem();
			item.Id = id;
			this.Items.Add(item);
			return item;
		}
	}
}
