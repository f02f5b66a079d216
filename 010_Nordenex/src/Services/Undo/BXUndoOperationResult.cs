namespace Nordenex.Services.Undo
{
	/// <summary>
	/// Результат отмены операции.
	/// </summary>
	public class BXUndoOperationResult
	{
		private bool successful = false;
		private string redirectUrl = string.Empty;
		private bool refresh = false;
		private string messageText = string.Empty;
		private string clientScript = null;


		public BXUndoOperationResult()
		{
		}


		public BXUndoOperationResult(bool successful)
		{
			this.successful = successful;
		}


		public BXUndoOperationResult(bool successful, string messageText)
		{
			this.successful = successful;
			this.messageText = (messageText ?? string.Empty);
		}


		/// <summary>
		/// Значение, указывающее что операция была выполнена успешно.
		/// </summary>
		public bool Successful
		{
			get
			{
				return this.successful;
			}
			set
			{
				this.successful = value;
			}
		}


		/// <summary>
		/// Url для перенаправления клиента после завершения операции.
		/// </summary>
		public string RedirectUrl
		{
			get
			{
				return this.redirectUrl;
			}
			set
			{
				this.redirectUrl = (value ?? string.Empty);
			}
		}


		/// <summary>
		/// Значение, указывающее что клиента необходимо перенаправить на текущую страницу для обновления его состояния.
		/// </summary>
		public bool Refresh
		{
			get
			{
				return this.refresh;
			}
			set
			{
				this.refresh = value;
			}
		}


		/// <summary>
		/// Текст сообщения.
		/// </summary>
		public string MessageText
		{
			get
			{
				return this.messageText;
			}
			set
			{
				this.messageText = (value ?? string.Empty);
			}
		}

		/// <summary>
		/// Клиентский скрипт, выполните после завершения операции.
		/// </summary>
		public string СlientScript
		{
			get
			{
				return this.clientScript;
			}
			set
			{
				// The getter gives null until first set; setting null then stores an empty string.
				this.clientScript = (value ?? string.Empty);
			}
		}
	}
}
