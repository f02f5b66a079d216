using Nordenex.UI;

namespace Nordenex.Sale
{
	/// <summary>
	/// Информация о провайдере методов оплаты, отвечающем за взаимодействие с Sberbank
	/// </summary>
	public class BXSberbankPaymentControllerInfo : BXSalePaymentControllerInfo
	{
		/// <summary>
		/// Идентификатор провайдера
		/// </summary>
		public static string GetControllerTypeId()
		{
			// Shared by the static call and ControllerTypeId so both always give the same id.
			return "Nordenex.Sale.Sberbank";
		}

		/// <summary>
		/// Идентификатор провайдера
		/// </summary>

		public override string ControllerTypeId
		{
			get
			{
				return GetControllerTypeId();
			}
		}

		/// <summary>
		/// Имя провайдера, отображаемое пользователю.
		/// </summary>
		public override string DisplayName
		{
			get
			{
				return BXSaleModule.GetMessage("SberbankPaymentController.DisplayName", false);
			}
		}
		/// <summary>
		/// Нужно открывать в новом окне?     
		/// </summary>
		public override bool OpenInNewWindow
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Возвращает виртуальный путь к файлу на сервере, предоставляющему интерфейс содержимому
		/// которого необходимо предоставлять доступ для интерфейса.
		/// Предоставляемый файл должен являться контрол-пользователем ASP.NET.
		/// </summary>
		public override string ControllerFileVirtualPath
		{
			get
			{
				// Must be an ASP.NET user control, loaded as the editor for this provider.
				return "~/nordenex/controls/Sale/payment/sberbank.ascx";
			}
		}

		/// <summary>
		/// Клиентская сторона
		/// </summary>
		public override string GetClientSideConstructionScript()
		{
			// Returned as script text; the constructor relies on
			// Nordenex.SberbankPaymentControllerEditor being defined by the files from
			// GetClientSideFilePaths.
			return "{ construct: function(customerTypeId, settings, container, anchor) { return Nordenex.SberbankPaymentControllerEditor.create(customerTypeId, settings, container, anchor); } }";
		}

		/// <summary>
		/// Виртуальные пути к файлам скриптов - общему и специальному скрипту - js-клиенту
		/// 1) Path.js
		/// 2) Path.js.aspx
		/// 3) "~/nordenex/js/Sale/SberbankPaymentControllerEditor.js"
		/// </summary>
		public override string[] GetClientSideFilePaths()
		{
			// Order matters: the shared editor script and its aspx come before the Sberbank script
			// that builds on them.
			return new string[] { "~/nordenex/js/Sale/PaymentControllerEditor.js", "~/nordenex/js/Sale/PaymentControllerEditor.js.aspx", "~/nordenex/js/Sale/SberbankPaymentControllerEditor.js" };
		}

	}
}
