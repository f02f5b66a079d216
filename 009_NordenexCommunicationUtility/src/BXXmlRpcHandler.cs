/*
 * Serves XML-RPC over HTTP: validates the request, forces status 200, and lets the base server
 * read the request stream and write the response. Every method call answers with its own method
 * name as a string.
 */
using System.Web;

namespace Nordenex.CommunicationUtility
{
	public class BXXmlRpcHandler : BXXmlRpcServer, IHttpHandler
	{
		public bool IsReusable
		{
			get { return false; }
		}

		public void ProcessRequest(HttpContext context)
		{
			ValidateRequest(context.Request);

			context.Response.StatusCode = 200;
			context.Response.Status = "200 OK";

			ProcessStream(context.Request.InputStream, context.Response.OutputStream, context.Response.HeaderEncoding);
			context.Response.End();
		}

		protected override BXXmlRpcValue ProcessMethod(string methodName, BXXmlRpcValue[] parameters)
		{
			// echo
			return new BXXmlRpcStringValue(methodName);
		}
	}
}
