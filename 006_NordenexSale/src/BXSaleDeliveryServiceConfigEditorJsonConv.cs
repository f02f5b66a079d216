/*
 * Turns a delivery service config editor into a JSON dictionary and rebuilds it from one, for use
 * with JavaScriptSerializer. Writing stores three entries: the service name, the serialized config
 * and the client-side construction script. Reading creates a fresh config from the service name,
 * fills it from the "config" entry and returns a new editor made from that config.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Nordenex.Sale
{
  public class BXSaleDeliveryServiceConfigEditorJsonConv : JavaScriptConverter
  {
    public override IEnumerable<Type> SupportedTypes
    {
      get
      {
        return new Type[] { typeof(BXSaleDeliveryServiceConfigEditor) };
      }
    }

    public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
    {
      BXSaleDeliveryServiceConfigEditor editor = obj as BXSaleDeliveryServiceConfigEditor;
      // Any object that is not this editor type yields null rather than an exception.
      if (editor == null)
      {
        return null;
      }

      return new Dictionary<string, object>()
      {
        { "serviceName", editor.Config.ServiceName },
        { "config", editor.Config.Serialize(serializer) },
        { "constructor", editor.GetClientSideConstructionScript() }
      };
    }

    public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
    {
      if (type != typeof(BXSaleDeliveryServiceConfigEditor))
      {
        return null;
      }

      object value;
      string serviceName = string.Empty;
      // A missing, non-string or empty "serviceName" falls through to return null; the assignment
      // inside the condition captures the name for the lookup.
      if (dictionary.TryGetValue("serviceName", out value) && !string.IsNullOrEmpty(serviceName = value as string))
      {
        BXSaleDeliveryServiceConfig config = BXSaleDeliveryManager.CreateServiceConfig(serviceName);
        if (config == null)
        {
          return null;
        }

        // A missing "config" entry, or one that is not a dictionary, leaves the freshly created
        // config as it is, and the editor is still returned.
        if (dictionary.TryGetValue("config", out value))
        {
          IDictionary<string, object> lightConfig = value as IDictionary<string, object>;
          if (lightConfig != null)
          {
            config.Deserialize(lightConfig, serializer);
          }
        }

        return config.CreateConfigEditor();
      }

      return null;
    }
  }
}
