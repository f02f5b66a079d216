/*
 * Gives pages helpers for localized messages and encoding. GetMessage and GetMessageFormat look up
 * text through BXLoc for this page and JavaScript-encode it, while GetMessageRaw returns it
 * unencoded.
 */
using System.Web;
using System.Web.UI;
using Nordenex.Services;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	public class BXJsPage : Page
	{
		/// <returns>JS экранированный локализованый текст</returns>
		public string GetMessage( string key )
		{
			return BXJSUtility.Encode( BXLoc.GetMessage( this, key ) );
		}

		public string GetMessageFormat( string key, params object[] args )
		{
			// Formatting happens before encoding, so the inserted arguments are JavaScript-encoded
			// as well.
			return BXJSUtility.Encode( string.Format( BXLoc.GetMessage( this, key ), args ) );
		}

		/// <returns>чистый неэкранированный локализованый текст</returns>
		public string GetMessageRaw( string key )
		{
			return BXLoc.GetMessage( this, key );
		}

		/// <returns>HTML экранированый текст</returns>
		public string HtmlEncode( string text )
		{
			return HttpUtility.HtmlEncode( text );
		}

		/// <returns>JavaScript экранированый текст</returns>
		public string JSEncode( string text )
		{
			return BXJSUtility.Encode( text );
		}
	}
}
