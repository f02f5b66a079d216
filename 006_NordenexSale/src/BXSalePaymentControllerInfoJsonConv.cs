using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Nordenex.Services.Js;

namespace Nordenex.Sale
{
  /// <summary>
  /// Описывает конвертер, используемый при преобразовании объекта в строку JSON.
  /// </summary>
  public class BXSalePaymentControllerInfoJsonConv : JavaScriptConverter
  {
    /// <summary>
    /// Возвращает коллекцию типов, которые этот конвертер может конвертировать.
    /// </summary>
    public override IEnumerable<Type> SupportedTypes
    {
      // Only this exact type is listed, so a JavaScriptSerializer using this converter applies it
      // to BXSalePaymentControllerInfo and not to derived types such as the Assist info unless
      // they are registered separately.
      get { return new [] { typeof(BXSalePaymentControllerInfo) }; }
    }

    /// <summary>
    /// Сериализует объект.
    /// </summary>
    /// <param name="obj">Сериализуемый объект.</param>
    /// <param name="serializer">Объект для выполнения соответствующей сериализации связанных объектов.</param>
    public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
    {
      // An object of another type serializes as an empty JSON object instead of throwing.
      BXSalePaymentControllerInfo info = obj as BXSalePaymentControllerInfo;
      if (info == null)
      {
        return new Dictionary<string, object>();
      }

      // Each value is pre-encoded with BXJSUtility.Encode, so the client receives encoded strings
      // and must decode them; "constructor" carries script text from
      // GetClientSideConstructionScript.
      return new Dictionary<string, object>() 
      {
        { "controllerTypeId", BXJSUtility.Encode(info.ControllerTypeId) },
        { "name", BXJSUtility.Encode(info.DisplayName) },
        { "constructor", BXJSUtility.Encode(info.GetClientSideConstructionScript()) }
      };
    }

    /// <summary>
    /// Десериализует объект.
    /// </summary>
    /// <param name="dictionary">Десериализуемый объект.</param>
    /// <param name="type">Целевой тип объекта.</param>
    /// <param name="serializer">Объект для выполнения соответствующей сериализации связанных объектов.</param>
    public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
    {
      // Conversion is one-way: these infos are only sent to the client, and reading them back
      // throws.
      throw new NotSupportedException();
    }
  }
}
