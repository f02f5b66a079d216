/*
 * Strongly typed collection of forum entities, taking all its behavior from the generic entity
 * collection base.
 */
using Nordenex;
using Nordenex.Services;
using Nordenex.DataLayer;

namespace Nordenex.Forum
{
    public class BXForumCollection : BXEntityCollection<BXForum, BXForumCollection, BXForum.Scheme>
    {
        public BXForumCollection()
            : base()
        {
        }
    }
}
