using System;

namespace Nordenex.Modules
{
	/// <summary>
	/// <para>Опция режима общедоступной панели.</para>
	/// </summary>
	public class BXPublicPanelUserOption
	{
		#region Fields
		/// <summary>
		/// All text fields start empty rather than null, so rendering code can use them without
		/// null checks until a setter assigns null.
		/// </summary>
		private string title = string.Empty;
		private string href = string.Empty;
		private string clientClickScript = string.Empty;
		private string imageUrl = string.Empty;
		/// <summary>
		/// An optional server-side click handler. It stays null unless assigned.
		/// </summary>
		private EventHandler eventHandler;
		#endregion
		#region Properties
		/// <summary>
		/// <para>Текст в тэге <b>A</b>.</para>
		/// </summary>
		public string Title
		{
			get { return this.title; }
			set { this.title = value; }
		}

		/// <summary>
		/// Ссылка в тэге A.
		/// </summary>
		public string Href
		{
			get { return this.href; }
			set { this.href = value; }
		}

		/// <summary>
		/// <para>Клиентские действия (HTML атрибут <b>onclick</b>).</para>
		/// </summary>
		public string ClientClickScript
		{
			get { return this.clientClickScript; }
			set { this.clientClickScript = value; }
		}
		/// <summary>
		/// Пиктограмма в тэге IMG после тэга A.
		/// </summary>
		public string ImageUrl
		{
			get { return this.imageUrl; }
			set { this.imageUrl = value; }
		}
		/// <summary>
		/// <para>Серверный обработчик события.</para>
		/// </summary>
		public EventHandler ClickHandler
		{
			get { return this.eventHandler; }
			set { this.eventHandler = value; }
		}
		#endregion
	}
}
