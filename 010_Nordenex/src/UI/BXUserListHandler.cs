/*
 * Handles an HTTP lookup request for users matching the "query" query-string value and answers
 * with a JavaScript expression in parentheses. It keeps the request's HttpContext in a field, and
 * the Request and Response properties read through it, so ProcessRequest must store the context
 * before anything else runs. A non-empty query becomes an OR filter over five user fields, sorted
 * by last name and capped at 20 rows. Each user becomes a {name, id} entry. An empty query writes
 * "(false)", no matches writes "()", and any exception turns the status into 500.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.Main;

namespace Nordenex.UI
{
	public class BXUserListHandler : IHttpHandler, IRequiresSessionState
	{
		/// <summary>
		/// Passed, together with 0, to BXPagingOptions to limit the size of the user list query.
		/// </summary>
		const int maxRowsReturned = 20;
		const string virtualLocalePath = "/Main";

		const string sessionIncorrectMessageId = "BXUserListHandler.SessionIsIncorrect";

		#region Properties
		private HttpContext mContext;
		/// <summary>
		/// Throws if it is read before ProcessRequest has stored the context, so a null context is
		/// never returned.
		/// </summary>
		private HttpContext Context
		{
			get
			{
				if (mContext == null)
				{
					throw new InvalidOperationException("Could not find context!");
				}
				return mContext;
			}
			set
			{
				mContext = value;
			}
		}

		private HttpRequest Request
		{
			get
			{
				HttpRequest request = Context.Request;

				if (request == null)
				{
					throw new InvalidOperationException("Could not find request!");
				}
				return request;
			}
		}

		private HttpResponse Response
		{
			get
			{
				HttpResponse response = Context.Response;

				if (response == null)
				{
					throw new InvalidOperationException("Could not find response!");
				}
				return response;
			}
		}

		private string Query
		{
			get
			{
				return Request.QueryString["query"];
			}
		}

		/// <summary>
		/// Yields a one-element array literal with single-quoted keys and id '0'; for a message
		/// text T the result is [{ 'name':'T','id':'0' }].
		/// </summary>
		public string SessionIsIncorrectMessage
		{
			get
			{
				BXMain.GetModuleMessage(sessionIncorrectMessageId);
				return String.Format("[{{ 'name':'{0}','id':'0' }}]",BXMain.GetModuleMessage(sessionIncorrectMessageId));
			}
		}

		#endregion

		private void SetResponseStatus(
			Int32 aCode,
			String aDescription)
		{
			HttpResponse response = Response;
			response.StatusCode = aCode;
			response.StatusDescription = aDescription;
		}

		private void SetResponseNoChache()
		{
			HttpResponse response = Response;
			// Set no cache
			response.Expires = 0;
			response.Cache.SetNoStore();
			response.AppendHeader("Pragma", "no-cache");
		}

		public void ProcessRequest(HttpContext context)
		{
			// This must come first, because Request, Response and Query all read through Context.
			Context = context;
			try 
			{
				// The status starts as 200; only the catch block below changes it.
				SetResponseStatus(200, "OK");
				// A missing or empty query is answered with "(false)" and no database query is
				// made.
				if (Query == null || Query == "")
				{
					Response.Write("(false)");
					return;
				}

				string JSResult = string.Empty;
				// The filter is a single OR group, so a user matches when any one of the user
				// name, id, display name, first name or last name fields satisfies the Like
				// comparison with the raw query.
				BXFilter filter = new BXFilter(
							new IBXFilterItem[] 
							{
								new BXFilterOr(
									new IBXFilterItem[] 
									{ 
										new BXFilterItem(BXUser.Fields.UserName, 
											BXSqlFilterOperators.Like, Query),
										new BXFilterItem(BXUser.Fields.UserId, 
											BXSqlFilterOperators.Like, Query),
										new BXFilterItem(BXUser.Fields.DisplayName, 
											BXSqlFilterOperators.Like, Query),
										new BXFilterItem(BXUser.Fields.FirstName, 
											BXSqlFilterOperators.Like, Query),
										new BXFilterItem(BXUser.Fields.LastName, 
											BXSqlFilterOperators.Like, Query)												
									}
								)

							}
							);
				BXOrderBy orderBy = new BXOrderBy(
							new BXOrderByPair[]
						{
							new BXOrderByPair(BXUser.Fields.LastName, 
								BXOrderByDirection.Asc)
						});
				// Only user name, id, last name, first name and provider name are loaded;
				// DisplayName takes part in the filter but is not selected.
				BXUserCollection userCollection = BXUser.GetList(filter,
				orderBy,
				new BXSelect(
					BXUser.Fields.UserName,
					BXUser.Fields.UserId,
					BXUser.Fields.LastName,
					BXUser.Fields.FirstName, 
					BXUser.Fields.ProviderName),
				new BXQueryParams(new BXPagingOptions(0, maxRowsReturned)),
				BXTextEncoder.EmptyTextEncoder
				);

				// When no users match, JSResult stays empty and the response body becomes "()".
				if (userCollection.Count > 0)
				{					
					JSResult = BXJSUtility.BuildJSArray(
						userCollection.ConvertAll<Dictionary<string, object>>(
							delegate(BXUser input)
								{
									Dictionary<string,object> value = new Dictionary<string,object>();
									// Example: first "Ann", last "Lee", user "alee" gives "Ann" +
									// " " + " Lee " + "(alee)" = "Ann  Lee (alee)"; with no first
									// name it gives " Lee (alee)"; with neither name it gives "
									// (alee)".
									string firstName = (string.IsNullOrEmpty(input.FirstName))
										? string.Empty : input.FirstName.Trim();
									string lastName = (string.IsNullOrEmpty(input.LastName))
										? string.Empty : (firstName == string.Empty) 
										? input.LastName.Trim() + " " : " " + input.LastName.Trim() + " ";
									value.Add("name", firstName + " " + lastName + "(" + input.UserName + ")");
									value.Add("id", input.UserId);
									return value;
								}));
				}
				// Конец сборки Javascript массива

				Response.Write("(");
				Response.Write(JSResult);
				Response.Write(")");

			}
			catch (Exception)
			{
				// Every exception is swallowed here and reported only as status 500, with no
				// explanation in the body.
				SetResponseStatus( 500, "Internal Server Error" );
			}
		}

		/// <summary>
		/// Returning false keeps ASP.NET from reusing an instance, which matters because each
		/// request's context is stored in mContext.
		/// </summary>
		public bool IsReusable
		{
			get
			{
				return false;
			}
		}
	}
}
