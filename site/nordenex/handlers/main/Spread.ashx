<%@ WebHandler Language="C#" Class="Spread" %>
// The hidden image that BXSpreadCookies.Flush points at on each of the site's other domains: it sets
// there the cookies in d, when s is their signature (both Base64).
using System;
using System.Web;
using Nordenex.Services;

public class Spread : IHttpHandler
{
	public bool IsReusable
	{
		get { return true; }
	}

	public void ProcessRequest(HttpContext context)
	{
		BXSpreadCookies.Restore(Convert.FromBase64String(context.Request.QueryString["d"]), Convert.FromBase64String(context.Request.QueryString["s"]));
	}
}
