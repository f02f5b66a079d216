/*
 * Serves rating votes over HTTP. A page first calls RegisterVotingPermission to store the allowed
 * voting id in session under a key built from the component GUID. It then calls GetVotingActionUrl
 * to build a GET link carrying that GUID, the voting id, a CSRF token and a value placeholder.
 * ProcessRequest rejects the request unless the method is GET, the token checks out, the session
 * still holds the same voting id, the voting exists, and an authenticated user has not voted yet;
 * it then creates the vote and replies with recomputed totals. Each rejection goes through
 * CompleteResponse, whose Response.End stops the rest of ProcessRequest.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Web;
using System.Web.SessionState;
using System.Collections.Specialized;

using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.Services.Rating;
using Nordenex.CommunicationUtility.Rating;
using Nordenex.Security;
using Nordenex.DataLayer;

#endregion

namespace Nordenex.CommunicationUtility.Handlers
{
    /// <summary>
    /// Represents an HTTP handler for rating voting.
    /// </summary>
    public class BXRatingVotingHandler : IHttpHandler, IRequiresSessionState
    {
        #region Utility

        /// <summary>
        /// Adds or removes votingId to the current session.
        /// </summary>
        public static void RegisterVotingPermission(string componentGuid, int votingId, int userId, bool isVotingAllowed, HttpContext context)
        {
            // Invalid arguments or a missing session make the call a silent no-op rather than an
            // error.
            if (string.IsNullOrEmpty(componentGuid) || votingId <= 0 || context == null || context.Session == null)
                return;

            // One key per component GUID, so registering again for the same component replaces the
            // earlier voting id; ProcessRequest rebuilds the same key to read it back.
            string votingDataKey = "_BX_RATING_VOTING_COMPONENT_" + componentGuid;
            if (isVotingAllowed)
            {
                context.Session[votingDataKey] = votingId;
            }
            else
            {
                context.Session.Remove(votingDataKey);
            }
        }

        /// <summary>
        /// Builds the handler URL from componentGuid, votingId (e.g. 5) and a fresh token, then
        /// appends '&amp;value=' and the placeholder text exactly as given.
        /// </summary>
        public static string GetVotingActionUrl(string componentGuid, string handlerVirtualPath, int votingId, string valuePlaceHolder)
        {
            NameValueCollection query = HttpUtility.ParseQueryString(string.Empty);
            query["componentGuid"] = componentGuid;
            query["votingId"] = votingId.ToString();
            query[BXCsrfToken.TokenKey] = BXCsrfToken.GenerateToken();

            // query.ToString() URL-encodes the three values, while the placeholder is appended
            // unencoded so client code can swap it for the chosen value.
            return VirtualPathUtility.ToAbsolute(handlerVirtualPath) + "?" + query.ToString() + "&value=" + valuePlaceHolder;
        }

        #endregion Utility

        #region IHttpHandler

        /// <summary>
        /// Processes view request.
        /// </summary>
        /// <param name="context">An instance of <see cref="HttpContext"/> class.</param>
        public void ProcessRequest(HttpContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            if (context.Session == null)
                throw new InvalidOperationException("Could not find session!");

            HttpRequest request = context.Request;
            HttpResponse response = context.Response;

            // No return is needed after a failed check because CompleteResponse ends the response,
            // and HttpResponse.End aborts the rest of this request.
            if (!string.Equals(request.HttpMethod, "GET", StringComparison.Ordinal))
                CompleteResponse(HttpStatusCode.BadRequest, string.Empty, null, response);

            if (!BXCsrfToken.CheckTokenFromRequest(request.QueryString))
            {
                CompleteResponse(HttpStatusCode.BadRequest, string.Empty, null, response);
            }

            //parse votingId
            int votingId;
            if (!int.TryParse(request.QueryString["votingId"], out votingId) || votingId <= 0)
                CompleteResponse(HttpStatusCode.BadRequest, string.Empty, null, response);

            string componentGuid = request.QueryString["componentGuid"];
            if (string.IsNullOrEmpty(componentGuid))
                CompleteResponse(HttpStatusCode.BadRequest, string.Empty, null, response);

            object votingSessionData = context.Session["_BX_RATING_VOTING_COMPONENT_" + componentGuid];
            // Convert.ToInt32 turns the stored session object back into an int; a missing entry or
            // a different id (say 5 stored, 6 requested) is refused.
            if (votingSessionData == null || !(votingId == System.Convert.ToInt32(votingSessionData)))
                CompleteResponse(HttpStatusCode.BadRequest, string.Empty, null, response);

            //find voting, and check voting state
            BXRatingVoting voting = BXRatingVoting.GetById(votingId);
            if (voting == null)
                CompleteResponse(HttpStatusCode.BadRequest, string.Empty, null, response);


            BXPrincipal principal = context.User as BXPrincipal;
            if (principal == null)
                CompleteResponse(HttpStatusCode.BadRequest, string.Empty, null, response);

            //parse user
            int userId = (principal.Identity.IsAuthenticated ? ((BXIdentity)principal.Identity).Id : 0);
            if (userId <= 0)
                CompleteResponse(HttpStatusCode.BadRequest, string.Empty, null, response);

            // Totals are read for this user before voting so that a second vote by the same user
            // is refused.
            BXRatingVotingTotals totals = BXRatingVotingTotals.Create(voting.RatedItem.TypeName,
                voting.RatedItem.Identity, userId);
            if (totals.UserHasVoted)
                CompleteResponse(HttpStatusCode.BadRequest, string.Empty, null, response);

            //parse value
            int value;
            if (!int.TryParse(request.QueryString["value"], out value))
                CompleteResponse(HttpStatusCode.BadRequest, string.Empty, null, response);

            //create vote
            BXRatingVote vote = new BXRatingVote()
            {
                Active = true,
                RatingVotingId = votingId,
                Value = value,
                UserId = userId,
                UserIP = request.UserHostAddress
            };

            vote.Create();

            // Recomputed after vote.Create so the reply includes the new vote.
            totals = BXRatingVotingTotals.Create(voting.RatedItem.TypeName,
                voting.RatedItem.Identity, userId);
            {
                // Value is formatted F0 with the invariant culture, so 3.6 becomes 4 and no
                // culture-specific separator enters the reply; hasVoted is lowered to true or
                // false.
                string scriptContent = string.Format("{{'id':'{0}', 'totals':{{'value':{1}, 'votes':{2}, 'posVotes':{3}, 'negVotes':{4}, 'hasVoted':{5}}} }}",
                    BXJSUtility.Encode(componentGuid), totals.Value.ToString("F0", CultureInfo.InvariantCulture), totals.TotalVotes.ToString(),
                    totals.TotalPositiveVotes.ToString(), totals.TotalNegativeVotes.ToString(), totals.UserHasVoted.ToString().ToLowerInvariant());
                CompleteResponse(HttpStatusCode.OK, "text/plain", new string[] { scriptContent }, response);
            }
        }

        /// <summary>
        /// Gets a value indicating whether anoter request can use the current instance.
        /// </summary>
        public bool IsReusable { get { return false; } }

        /// <summary>
        /// Rewrites the whole response: an empty content type falls back to text/html, null or
        /// empty strings in content are skipped, and Clear drops anything buffered earlier.
        /// </summary>
        private void CompleteResponse(HttpStatusCode code, string contentType, string[] content, HttpResponse res)
        {
            if (res == null)
                return;

            if (string.IsNullOrEmpty(contentType))
                contentType = "text/html";

            res.Buffer = true;
            res.Clear();
            res.StatusCode = (int)code;
            res.ContentType = contentType;
            res.ContentEncoding = System.Text.Encoding.UTF8;

            if (content != null && content.Length > 0)
            {
                for (int i = 0; i < content.Length; i++)
                {
                    if (!string.IsNullOrEmpty(content[i]))
                        res.Write(content[i]);
                }
            }

            // Ends the request; under ASP.NET this throws ThreadAbortException, which is what
            // stops ProcessRequest after a failed check.
            res.End();
        }

        #endregion IHttpHandler
    }
}
