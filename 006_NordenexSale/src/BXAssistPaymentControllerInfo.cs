using System;

namespace Nordenex.Sale
{
  /// <summary>
  /// Содержит информацию о контроллере способа оплаты "Ассист".
  /// </summary>
  public class BXAssistPaymentControllerInfo : BXSalePaymentControllerInfo
  {
    /// <summary>
    /// Возвращает тип контроллера операций платежа.
    /// </summary>
    public static string GetControllerTypeId()
    {
      // This id identifies the controller type; changing it breaks the link with settings already
      // saved under the old value.
      return "Nordenex.Sale.Assist";
    }

    /// <summary>
    /// Возвращает название контроллера системы оплаты.
    /// </summary>
    public override string DisplayName
    {
      get { return BXSaleModule.GetMessage("AssistPaymentController.DisplayName", false); }
    }

    /// <summary>
    /// Возвращает тип контроллера системы оплаты.
    /// </summary>
    public override string ControllerTypeId
    {
      get { return GetControllerTypeId(); }
    }

    /// <summary>
    /// Возвращает путь к файлу контроллера способа оплаты.
    /// </summary>
    public override string ControllerFileVirtualPath
    {
      get { return "~/nordenex/controls/Sale/payment/assist.ascx"; }
    }

    /// <summary>
    /// Возвращает выражение, создающее и инициализирующию экземпляр клиентского контроллера настроек определённой системы оплаты.
    /// </summary>
    /// <returns>Строка JavaScript.</returns>
    public override string GetClientSideConstructionScript()
    {
      // The client evaluates this object literal and calls construct;
      // Nordenex.AssistPaymentControllerEditor must already be loaded from the files listed in
      // GetClientSideFilePaths.
      return 
        "{ construct: function(customerTypeId, settings, container, anchor) { " +
        "return Nordenex.AssistPaymentControllerEditor.create(customerTypeId, settings, container, anchor); } }";
    }

    /// <summary>
    /// Возвращает пути к JavaScript-файлам, необходимым для корректной работы клиентского контроллера.
    /// </summary>
    /// <returns>Массив строк в формате виртуальных путей приложения.</returns>
    public override string[] GetClientSideFilePaths()
    {
      // Order matters: the base editor script and its .aspx companion come before the Assist
      // editor that builds on them.
      return new [] 
      { 
        "~/nordenex/js/Sale/PaymentControllerEditor.js", 
        "~/nordenex/js/Sale/PaymentControllerEditor.js.aspx", 
        "~/nordenex/js/Sale/AssistPaymentControllerEditor.js" 
      };
    }


    /// <summary>
    /// Возвращает признак, указывающий поддерживаются ли операции с чеками образцов способа оплаты (контроллером).
    /// </summary>
    public override bool IsPaymentCheckSupported
    {
      get { return true; }
    }

    /// <summary>
    /// Создаёт экземпляр обработчика ответа операции с чеком.
    /// </summary>
    /// <param name="xmlTagName">Имя корневого XML-элемента ответа операции с чеком.</param>
    /// <returns>Ответ операции с чеком.</returns>
    public override BXSalePaymentCheckResponse CreatePaymentCheckResponse(string xmlTagName)
    {
      // Ordinal, case-sensitive match; any other root element yields null so the caller can try
      // another controller's response type.
      if (!String.Equals(xmlTagName, BXAssistPaymentCheckResponse.GetXmlTagName(), StringComparison.Ordinal))
      {
        return null;
      }

      return new BXAssistPaymentCheckResponse();
    }

    /// <summary>
    /// Создаёт экземпляр запроса операции с чеком.
    /// </summary>
    public override BXSalePaymentCheckRequest CreatePaymentCheckRequest()
    {
      return new BXAssistPaymentCheckRequest();
    }

    /// <summary>
    /// Создаёт экземпляр ответа на операцию с чеком.
    /// </summary>
    public override BXSalePaymentCheckResponse CreatePaymentCheckResponse()
    {
      return new BXAssistPaymentCheckResponse();
    }
  }
}
