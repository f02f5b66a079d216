using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Resources;
using System.Diagnostics.CodeAnalysis;
namespace Nordenex.UI
{
	/// <summary>
	/// Это БАЗОВЫЙ тип ЭЛЕМЕНТА для меню тулбара в список тулбара добавляются только эти элементы.
	/// Класс этот - лежит в основе будущего меню, потому что в него добавляются другие классы которые и создают там вариации меню.
	/// </summary>
	[ToolboxItem(false)]
	public abstract class BXMultiActionMenuToolbarItem : Control
	{
	    /// <summary>
	    /// The protected constructor means only derived items can be created.
	    /// </summary>
	    protected BXMultiActionMenuToolbarItem() {}
	}
	/// <summary>
	/// кнопка/ссылка/нечто тулбара, которая выполняет команду
	/// </summary>
	[ToolboxItem(false)]
	public abstract class BXMamCommandItem : BXMultiActionMenuToolbarItem
	{
		/// <summary>
		/// надпись на кнопке/ссылке
		/// </summary>
		[Category("Appearance")]
		[DefaultValue("")]
		[NotifyParentProperty(true)]
		[PersistenceMode(PersistenceMode.Attribute)]
		public string Text { get { return _itemText; } set { _itemText = value; } }
		/// <summary>
		/// запрет выполнения этой команды ко всем выбранным элементам
		/// </summary>
		[Category("Behavior"), DefaultValue(false)]
		[NotifyParentProperty(true)]
		[PersistenceMode(PersistenceMode.Attribute)]
		public bool DisableForAll { get { return _DisableForAll; } set { _DisableForAll = value; } }
		/// <summary>
		/// Values live in plain fields, not ViewState, so a value set only in code is gone on the
		/// next postback unless it is set again.
		/// </summary>
		private string _itemOnClickScript = string.Empty;
		[Category("Behavior"), DefaultValue("")]
		[NotifyParentProperty(true)]
		[PersistenceMode(PersistenceMode.Attribute)]
		public string OnClickScript { get { return _itemOnClickScript; } set { _itemOnClickScript = value; } }

		/// <summary>
		/// Each DefaultValue must equal its field initializer, or the designer decides wrongly when
		/// to write the attribute to markup.
		/// </summary>
		private string _itemText = string.Empty;
		private string _itemCommandId = string.Empty;
		/// <summary>
		/// идентификатор команды (тулбар кладет его во 2-ой аргумент при клике)
		/// </summary>
		[Category("Behavior"), DefaultValue("")]
		[NotifyParentProperty(true)]
		[PersistenceMode(PersistenceMode.Attribute)]
		public string CommandName {	get	{ return _itemCommandId; } set	{ _itemCommandId = value; }	}
		private bool _itemNeedAccept = false;
		/// <summary>
		/// нужна ли покзать тулбар подтверждения после щелчка
		/// </summary>
		[Category("Behavior"), DefaultValue(false), Description("Need to show accept toolbar after click")]
		[NotifyParentProperty(true)]
		public bool ShowConfirmBar { get { return _itemNeedAccept; } set { _itemNeedAccept = value; } }
		private bool _itemWantSelfUpdatePanel = false;
		/// <summary>
		/// Генерировать ли панельку овнер для этой кнопки
		/// </summary>
		[DefaultValue(false), Description("Whether to generate update panel for this button")]
		[NotifyParentProperty(true)]
		public bool GenerateUpdatePanel { get { return _itemWantSelfUpdatePanel; } set { _itemWantSelfUpdatePanel = value; } }
		private bool _DisableForAll = false;
	}
}
