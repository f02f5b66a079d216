using System;
using System.Collections.Generic;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// <para>Данные секции диалога: тип секции и список элементов в порядке вывода.</para>
	/// <seealso cref="BXDialogSection" />
	/// </summary>
	public class BXDialogSectionData
	{
		private BXDialogSectionType _type;
		private List<BXDialogDataItemBase> _items = new List<BXDialogDataItemBase>();

		public BXDialogSectionData(BXDialogSectionType type)
		{
			this._type = type;
		}

		/// <summary>
		/// <para>Тип секции.</para>
		/// </summary>
		public BXDialogSectionType Type
		{
			get { return this._type; }
		}

		/// <summary>
		/// <para>Элементы секции.</para>
		/// </summary>
		public IList<BXDialogDataItemBase> Items
		{
			get { return this._items; }
		}

		/// <summary>
		/// <para>Добавляет в секцию текстовый элемент.</para>
		/// </summary>
		public BXDialogDataItemString CreateItemFromString(string text)
		{
			BXDialogDataItemString item = new BXDialogDataItemString(text);
			this._items.Add(item);
			return item;
		}

		/// <summary>
		/// <para>Добавляет в секцию элемент, выводящий элемент управления.</para>
		/// </summary>
		public BXDialogDataItemControl CreateItemFromControl(Control control)
		{
			if (control == null)
				throw new ArgumentNullException("control");

			BXDialogDataItemControl item = new BXDialogDataItemControl(control);
			this._items.Add(item);
			return item;
		}

		/// <summary>
		/// <para>Возвращает копию списка элементов для вывода, так что вывод не зависит от изменений списка.</para>
		/// </summary>
		public IList<BXDialogDataItemBase> PrepareItemsForRendering()
		{
			return this._items.ToArray();
		}
	}
}
