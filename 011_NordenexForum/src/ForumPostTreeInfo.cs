/*
 * Node in a forum post tree holding the post id, parent id, depth, position and approval flag,
 * plus child nodes for building nested thread views.
 */
using System.Collections.Generic;

namespace Nordenex.Forum
{
	public class ForumPostTreeInfo
	{
		#region Properies

		public long PostId
		{
			get;
			set;
		}
		public long ParentPostId
		{
			get;
			set;
		}
		public int Depth
		{
			get;
			set;
		}
		public int Position
		{
			get;
			set;
		}
		public bool Approved
		{
			get;
			set;
		}

		List<ForumPostTreeInfo> children;
		public List<ForumPostTreeInfo> Children
		{
			get
			{
				// The list is created on first access, so leaf nodes that are never given children
				// hold no list.
				if (children == null)
					children = new List<ForumPostTreeInfo>();
				return children;
			}
		}

		#endregion
	}
}
