/*
 * Base user control that gives pages localized message lookups and text encoders. Every message
 * helper fetches through BXLoc.GetMessage with this control as context and differs only in the
 * encoding applied: HTML by default, none for GetMessageRaw or when encode is false, and
 * JavaScript for GetMessageJS.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Nordenex.Services;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	public class BXControl : System.Web.UI.UserControl
	{
		public string GetMessage(string key)
		{
			return System.Web.HttpUtility.HtmlEncode(Nordenex.Services.BXLoc.GetMessage(this, key));
		}
		public string GetMessage(string key, bool encode)
		{
			if (!encode)
				return Nordenex.Services.BXLoc.GetMessage(this, key);
			else
				return System.Web.HttpUtility.HtmlEncode(Nordenex.Services.BXLoc.GetMessage(this, key));
		}
		public string GetMessageFormat(string key, params object[] args)
		{
			// Formatting happens before HTML encoding, so the arguments end up encoded too.
			return System.Web.HttpUtility.HtmlEncode(String.Format(Nordenex.Services.BXLoc.GetMessage(this, key), args));
		}
		public string GetMessageRaw(string key)
		{
			return Nordenex.Services.BXLoc.GetMessage(this, key);
		}
		public string GetMessageJS(string key)
		{
			return Nordenex.Services.Js.BXJSUtility.Encode(Nordenex.Services.BXLoc.GetMessage(this, key));
		}

		public string Encode(string text)
		{
			// Null is passed through as null instead of reaching the encoder.
			if (text == null)
				return null;
			return System.Web.HttpUtility.HtmlEncode(text);
		}
		public string JSEncode(string text)
		{
			if (text == null) 
				return null;
			return BXJSUtility.Encode(text);
		}
		public string UrlEncode(string text)
		{
			if (text == null)
				return null;
			return HttpUtility.UrlEncode(text);
		}
	}
}
