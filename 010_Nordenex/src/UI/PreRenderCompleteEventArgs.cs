using System;
using System.Collections.ObjectModel;

using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	/// <summary>
	/// Gives PreRenderComplete handlers the toolbar controls: the command buttons, the drop-down
	/// list, the apply button and the apply-to-all check box.
	/// </summary>
	public class PreRenderCompleteEventArgs : EventArgs
	{
		#region Properties
		private ReadOnlyCollection<BXCmtLinkButton> _cmdImage;
		/// <summary>
		/// возвращает меню
		/// </summary>
		public ReadOnlyCollection<BXCmtLinkButton> CmdImage { get { return _cmdImage; } }
		private DropDownList _cmdList;
		/// <summary>
		/// возвращает выпадающий список тулбара
		/// </summary>
		public DropDownList CmdList { get { return _cmdList; } }
		private Button _cmdApply;
		/// <summary>
		/// возвращает кнопку применить
		/// </summary>
		public Button CmdApply { get { return _cmdApply; } }
		private CheckBox _forAllCB;
		/// <summary>
		/// возвращает чекбокс применения команды ко всем элементам
		/// </summary>
		public CheckBox ForAllCB { get { return _forAllCB; } }
		#endregion
		#region Constructor
		/// <summary>
		/// создает объект аргумента для PreRenderComplete, контролирующий объекты тулбара
		/// </summary>
		/// <param name="ibList">коллекция, состоящая из кнопок в контроле спан: то есть в основной области</param>
		/// <param name="dbList">ссылка на выпадающий список тулбара</param>
		/// <param name="bt">ссылка на кнопку "применим-отменим"</param>
		/// <param name="cb">ссылка на чекбокс "применить ко всем"</param>
		public PreRenderCompleteEventArgs(Collection<BXCmtLinkButton> ibList, DropDownList dbList, Button bt, CheckBox cb)
		{
			// ReadOnlyCollection wraps ibList rather than copying it, so later changes to ibList
			// show through. A null ibList throws.
			_cmdImage = new ReadOnlyCollection<BXCmtLinkButton>(ibList);
			_cmdList = dbList;
			_cmdApply = bt;
			_forAllCB = cb;
		}
		#endregion
	}
	#region CustomEventArgs
	/// <summary>
	/// Аргументы для события клика по кнопке в тулбаре
	/// </summary>
	public class CommandClickEventArgs : CommandEventArgs
	{
		/// <summary>
		/// Set once in the constructor. The base copies the command name and argument from e.
		/// </summary>
		private bool _applyForAll;
		/// <summary>
		/// возвращает, стоит ли выполнять это действие по отношению ко всем выбранным элементам страницы
		/// </summary>
		public bool ApplyForAll { get { return _applyForAll; } }
		/// <summary>
		/// создает объект аргумента для ClickButton
		/// </summary>
		/// <param name="e">стандартный аргумент нажатия кнопки</param>
		/// <param name="forAll">выполнять ли команду по отношению ко всем выбранным элементам страницы</param>
		public CommandClickEventArgs(CommandEventArgs e, bool forAll) : base(e) { _applyForAll = forAll; }
	}
	/// <summary>
	/// аргументы для события выбора команды и подтверждения ее действия
	/// </summary>
	public class UserMadeChoiceEventArgs : EventArgs
	{
		/// <summary>
		/// вариант выбора пользователем действия на странице
		/// </summary>
		public enum ApplyChoice
		{
			/// <summary>
			/// Отменить действие на странице
			/// </summary>
			CancelCommand = 0x00,
			/// <summary>
			/// Применить действие на странице
			/// </summary>
			ApplyCommand = 0x01,
		}
		/// <summary>
		/// состояние генерации события, определяет потенциальные действия программиста на этом событии
		/// </summary>
		public enum ChoiceState
		{
			/// <summary>
			/// делает недоступным выключение генерации события
			/// </summary>
			Confirmed,
			/// <summary>
			/// позволяет отменить или применить действия на странице
			/// </summary>
			ShowConfirm
		}
		#region Properties
		/// <summary>
		/// UserChoice and State are fixed at construction, so Cancel is the only value a handler
		/// can change.
		/// </summary>
		private ApplyChoice _userChoice;
		/// <summary>
		/// возвращает вариант выбора пользователя
		/// </summary>
		public ApplyChoice UserChoice { get { return _userChoice; } }
		private bool _cancel;
		/// <summary>
		/// устанавливает/возвращает флаг остановки генерации события
		/// </summary>
		public bool Cancel { get { return _cancel; } set { this._cancel = value; } }
		private bool _applyForAll;
		/// <summary>
		/// возвращает стоит ли применять эту команду ко всем выбранным элементам
		/// </summary>
		public bool ApplyForAll { get { return _applyForAll; } }
		/// <summary>
		/// Stays null until InitializeCommandArgs runs. That method and SetApplyForAll are
		/// internal, so only this assembly fills these values.
		/// </summary>
		private CommandEventArgs _command;
		/// <summary>
		/// возвращает комадный аргумент (стандартный) команды
		/// </summary>
		public CommandEventArgs CommandOfChoice { get { return _command; } }
		private ChoiceState _State;
		/// <summary>
		/// состояние постройки аргументов события
		/// </summary>
		public ChoiceState State { get { return _State; } }
		#endregion
		#region Init
		/// <summary>
		/// устанавливает и создает объект командного аргумента, под нужную команду и с необходимым параметром
		/// </summary>
		/// <param name="cmd">комада</param>
		/// <param name="args">параметр</param>
		internal void InitializeCommandArgs(string cmd, object args)
		{
			this._command = new CommandEventArgs(cmd, args);
		}
		internal void SetApplyForAll(bool all)
		{
			this._applyForAll = all;
		}
		#endregion
		#region Constructor
		/// <summary>
		/// конструктор аргументов для событий подтверждения выбора пользователем
		/// </summary>
		/// <param name="uc">варниат выбора пользователем действия командой</param>
		/// <param name="state">состояние постройки (показать варианты или вернуть вариант)</param>
		public UserMadeChoiceEventArgs(ApplyChoice uc, ChoiceState state)
		{
			_userChoice = uc;
			_State = state;
		}
		#endregion
	}
	#endregion
}
