/*
 * Carries the HTTP context and a BXParamsBag<string> for an undo operation. Data creates an empty
 * bag on first read and returns that same bag afterwards.
 */
using System.Web;
using Nordenex.DataTypes;

namespace Nordenex.Services.Undo
{
	public class BXUndoOperationContext
	{
		#region private fields
		private HttpContext httpContext;
		private BXParamsBag<string> data;
		#endregion

		#region constructos
		public BXUndoOperationContext()
		{
			// Captured once here, so later changes to HttpContext.Current do not affect this
			// instance.
			this.httpContext = HttpContext.Current;
		}

		public BXUndoOperationContext( HttpContext httpContext )
		{
			this.httpContext = httpContext;
		}
		#endregion

		#region public properties
		public HttpContext HttpContext
		{
			get { return httpContext; }
		}

		public BXParamsBag<string> Data
		{
			get 
			{ 	
				if( data == null )
					data = new BXParamsBag<string>();
				
				return data; 
			}
		}
		#endregion
	}
}
