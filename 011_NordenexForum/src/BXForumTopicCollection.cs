/*
 * Typed collection of forum topics, built on the generic entity collection.
 */
using System.Web.Script.Serialization;
using System.Xml.Schema;

using Nordenex.DataLayer;

namespace Nordenex.Forum
{
	public class BXForumTopicCollection : BXEntityCollection<BXForumTopic, BXForumTopicCollection, BXForumTopic.Scheme>
	{
	}
}
