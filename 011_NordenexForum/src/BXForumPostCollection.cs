/*
 * Typed collection of forum posts used as the list type for BXForumPost queries; it adds no
 * members of its own.
 */
using System.Web;
using System.Web.UI;

using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.DataLayer;

namespace Nordenex.Forum
{
	public class BXForumPostCollection : BXEntityCollection<BXForumPost, BXForumPostCollection, BXForumPost.Scheme> { }
}
