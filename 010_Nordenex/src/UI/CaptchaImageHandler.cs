using System;

using System.Web;
using System.Web.UI;
using System.Web.SessionState;

using Nordenex;
using Nordenex.UI;
using Nordenex.Security;
using Nordenex.Services.Js;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	/// <summary>
	/// Обработчик для вывода изображений captcha.
	/// </summary>
	public class CaptchaImageHandler : IHttpHandler, IRequiresSessionState
	{
        /// <summary>
        /// <para>Вызывается платформой ASP.NET для обработки HTTP-запроса.</para>
        /// </summary>
        /// <param name="context">
        /// 	<para>The <see cref="HttpContext"/> object that provides 
        ///         references to intrinsic server objects (for example,
        ///         Request, Response, Session, and Server) used to service 
        ///         HTTP requests. </para>
        /// </param>
        public void ProcessRequest(HttpContext context)
		{
			// The guid parameter is the key under which the captcha image was stored.
			string captchaID = context.Request.QueryString["guid"];
			BXCaptchaImage captchaImage = null;
			if (!string.IsNullOrEmpty(captchaID))
			{
                // When the s parameter is absent, the image is read from the application-wide
                // cache. When it is present, it is read from the caller's session, which is why
                // this handler requires session state.
                if (String.IsNullOrEmpty(context.Request.QueryString["s"]))
                {
				    captchaImage = (BXCaptchaImage)HttpRuntime.Cache[captchaID];
                }
                else 
                {
                    captchaImage= (BXCaptchaImage)HttpContext.Current.Session[captchaID];
                }
			}

			// Covers a missing guid, an unknown key and an image that was evicted. All of them get
			// a 404 and no body.
			if (captchaImage == null)
			{
				context.Response.StatusCode = 404;
				context.Response.End();
				return;
			}

			// The content type and status are set before any image bytes go to the output stream.
			context.Response.ContentType = "image/jpeg";
			context.Response.StatusCode = 200;
			captchaImage.RenderToStream(context.Response.OutputStream);
			context.Response.End();
		}
		/// <summary>
		/// <para>Значение, указывающее, может ли другой объект <see cref="IHttpHandler"/> использовать экземпляр <see cref="IHttpHandler"/>.</para>
		/// </summary>
		/// <value>
		/// 	<para>
		///			<see langword="true"/> , при условии, что <see cref="IHttpHandler"/> может быть использован с другим обработчиком запросов, 
		///			<see langword="false"/> при условии, что <see cref="IHttpHandler"/> является уникальным для обработчика запроса, с которым он 
		///			ассоциирован.
		///		</para>
		/// </value>
		public bool IsReusable
		{
			// The handler keeps no per-request state, so ASP.NET may reuse one instance across
			// requests.
			get { return true; }
		}
	}
}
