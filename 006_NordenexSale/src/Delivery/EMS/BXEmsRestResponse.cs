/*
 * Holds a delivery service's REST response and parses it from JSON with JavaScriptSerializer
 * converters. The top-level converter expects an "rsp" object and reads its status and error into
 * typed properties. Request-specific fields go into the Items bag by name, with numbers parsed to
 * decimal and nested objects handed back to the serializer. The converters from
 * CreateJavaScriptConverters must be registered together, so those nested ConvertToType calls
 * reach the error and term converters. Every converter only reads; Serialize throws.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Globalization;

using Nordenex.DataTypes;

namespace Nordenex.Sale.Delivery.EMS
{
  public class BXEmsRestResponse
  {
    public string msg = string.Empty;

    private BXEmsRestResponseStatus status;
    private BXEmsRestResponseError error;

    /// <summary>
    /// Статус ответа
    /// </summary>
    public BXEmsRestResponseStatus Status
    {
      get { return status; }
      set { status = value; }
    }

    public BXEmsRestResponseError Error
    {
      get { return error; }
      set { error = value; }
    }

    public string Msg
    {
      get { return msg; }
      // Null becomes an empty string, so callers never see null here.
      set { msg = value ?? string.Empty; }
    }

    private BXParamsBag<object> items;

    /// <summary>
    /// В этом свойстве сохраняются все остальные данные ответов, которые отличаются
    /// между разными типами запросов.
    /// </summary>
    public BXParamsBag<object> Items
    {
      // Keys written by the converter are "locations", "max_weight", "price" and "term", each
      // present only if the response had that field.
      get {return items ?? (items = new BXParamsBag<object>()); }
    }

    /// <summary>
    /// Создает набор конвертеров для разбора ответов сервера в формате JSON
    /// </summary>
    /// <returns>Набор конвертеров</returns>
    public static JavaScriptConverter[] CreateJavaScriptConverters()
    {
      return new JavaScriptConverter[]{
        new BXEmsRestResponseJsonConv(),
        new BXEmsRestResponseErrorJsonConv(),
        new BXEmsRestResponseTermJsonConv(),
        new BXEmsLocationJsonConv(),
      };
    }
  }

  public class BXEmsRestResponseError
  {
    public string code = string.Empty;
    public string msg = string.Empty;

    public string Code
    {
      get
      {
        return code;
      }
      set
      {
        code = value ?? string.Empty;
      }
    }

    public string Msg
    {
      get
      {
        return msg;
      }
      set
      {
        msg = value ?? string.Empty;
      }
    }
  }

  class BXEmsRestResponseErrorJsonConv : JavaScriptConverter
  {
    public override IEnumerable<Type> SupportedTypes
    {
      get { return new Type[] { typeof(BXEmsRestResponseError) }; }
    }

    public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
    {
      // Returns null for any other requested type rather than throwing.
      if (type != typeof(BXEmsRestResponseError))
        return null;

      BXEmsRestResponseError err = new BXEmsRestResponseError();
      object value;

      if ( dictionary.TryGetValue( "code", out value ) ) {
        err.Code = (string)value;
      }

      if (dictionary.TryGetValue("msg", out value))
      {
        err.Msg = (string)value;
      }

      return err;
    }

    public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
    {
      throw new NotSupportedException();
    }
  }

  public class BXEmsRestResponseTerm
  {
    private int min;
    private int max;

    public BXEmsRestResponseTerm()
    { }

    public BXEmsRestResponseTerm(int min, int max)
    {
      Min = min;
      Max = max;
    }

    public int Min
    {
      get
      {
        return min;
      }
      set
      {
        // Negative values are clamped to 0, so Min and Max are never below zero.
        min = (value > 0) ? value : 0;
      }
    }


    public int Max
    {
      get
      {
        return max;
      }
      set
      {
        max = (value > 0) ? value : 0;
      }
    }    
  }

  class BXEmsRestResponseTermJsonConv : JavaScriptConverter
  {
    public override IEnumerable<Type> SupportedTypes
    {
      get { return new Type[] { typeof(BXEmsRestResponseTerm) }; }
    }

    public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
    {
      if (type != typeof(BXEmsRestResponseTerm))
        return null;

      BXEmsRestResponseTerm result = new BXEmsRestResponseTerm();
      object value;

      // min
      if (dictionary.TryGetValue("min", out value)) {
        try {
          // Unboxing succeeds only for a boxed int. Any other numeric or string value throws
          // InvalidCastException, which sets the bound to 0.
          result.Min = (int)value;          
        }
        catch (InvalidCastException) {
          result.Min = 0;
        }
      }

      // max
      if (dictionary.TryGetValue("max", out value)) {
        try {
          result.Max = (int)value;
        }
        catch (InvalidCastException) {
          result.Max = 0;
        }
      }

      return result;
    }

    public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
    {
      throw new NotSupportedException();
    }

  }

  class BXEmsRestResponseJsonConv : JavaScriptConverter
  {
    public override IEnumerable<Type> SupportedTypes
    {
      get { return new Type[] { typeof(BXEmsRestResponse) }; }
    }

    public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
    {
      if (type != typeof(BXEmsRestResponse))
        return null;

      object value;
      IDictionary<string, object> resp = null;

      // Without an "rsp" object the whole response deserializes to null.
      if (!dictionary.TryGetValue("rsp", out value) || (resp = value as IDictionary<string,object>) == null)
        return null;

      BXEmsRestResponse result = new BXEmsRestResponse();


      // Status
      if (resp.TryGetValue("stat", out value)) {
        try {
          // Case-insensitive enum parse. Any failure, such as a non-string value or an unknown
          // name, gives Unknown, and a missing "stat" leaves the default.
          result.Status = (BXEmsRestResponseStatus)Enum.Parse(
            typeof(BXEmsRestResponseStatus), (string)value, true
          );
        }
        catch { // Unknown if any error/notsupported 
          result.Status = BXEmsRestResponseStatus.Unknown;
        }
      }

      // Msg
      if (dictionary.TryGetValue("msg", out value))
      {
        // Read from the outer dictionary, beside "rsp", not from inside it.
        result.Msg = (string)value;
      }

      // Error
      if (resp.TryGetValue("err", out value))
      {
        result.Error = serializer.ConvertToType<BXEmsRestResponseError>(value);
      }

      // Locations
      if (resp.TryGetValue("locations", out value))
      {
        result.Items["locations"] = serializer.ConvertToType<BXEmsLocation[]>(value);
      }

      // MaxWeight
      if (resp.TryGetValue("max_weight", out value))
      {
        decimal dec;
        // Parsed from text with invariant culture, so "12.5" becomes 12.5. Text that does not
        // parse stores 0.
        result.Items["max_weight"] = decimal.TryParse(value.ToString(), NumberStyles.Number, 
          NumberFormatInfo.InvariantInfo, out dec) ? dec : 0;
      }

      // Price
      if (resp.TryGetValue("price", out value))
      {
        decimal dec;
        result.Items["price"] = decimal.TryParse(value.ToString(), NumberStyles.Number,
          NumberFormatInfo.InvariantInfo, out dec) ? dec : 0;
      }

      // Term
      if (resp.TryGetValue("term", out value)) {
        result.Items["term"] = serializer.ConvertToType<BXEmsRestResponseTerm>(value);
      }

      return result;
    }

    public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
    {
      throw new NotSupportedException();
    }
  }
}
