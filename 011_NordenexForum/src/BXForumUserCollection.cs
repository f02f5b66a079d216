/*
 * Typed collection of BXForumUser entities returned by the entity layer's list queries.
 */
using Nordenex.DataLayer;

namespace Nordenex.Forum
{
	public class BXForumUserCollection : BXEntityCollection<BXForumUser, BXForumUserCollection, BXForumUser.Scheme>
	{
	}
}
