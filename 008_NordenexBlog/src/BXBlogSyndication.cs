/*
 * Stores one feed-syndication record per blog and keeps a scheduler agent in step with it. After a
 * successful create or update, an enabled record calls Start. Start finds or creates the agent
 * named from the blog id and schedules BXBlogSyndicationAgentExecutor to run once, a minute later.
 * Disabling on update, or deleting, calls Stop to remove that agent. The static Delete removes
 * both the agent and the stored row by blog id, without loading the entity.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Nordenex.DataLayer;
using Nordenex.Services;

namespace Nordenex.Blog
{
	public partial class BXBlogSyndication : BXEntity<BXBlogSyndication, BXBlogSyndicationCollection, BXBlogSyndication.Scheme>
	{
		public override string ModuleId
		{
			get { return BXBlogModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "BlogSyndication"; }
		}

		protected override void CreateAfterSuccess()
		{
			if (this.Enabled)
				this.Start();
		}

		protected override void UpdateAfterSuccess()
		{
			if (this.Enabled)
				this.Start();
			else
				this.Stop();
		}

		protected override void DeleteAfterSuccess()
		{
			this.Stop();
		}

		public BXBlogSyndication()
		{
		}

		public BXBlogSyndication(int blogId)
		{
			this.BlogId = blogId;
		}

		public int BlogId
		{
			get { return this.GetValueOrDefault<int>("BlogId", 0); }
			set 
			{ 
				this.SetValue("BlogId", value);
				// Removes any stored Blog value so it cannot stay paired with the previous id.
				this.values.Remove("Blog");
			}
		}

		public BXBlog Blog
		{
			get { return this.GetJoinedEntity<BXBlog, BXBlogCollection, BXBlog.Scheme>("Blog", "Blog", "BlogId"); }
		}

		public bool Enabled
		{
			get { return this.GetValueOrDefault<bool>("Enabled", false); }
			set { this.SetValue("Enabled", value); }
		}

		public string FeedUrl
		{
			get { return this.GetValueOrDefault<string>("FeedUrl", string.Empty); }
			set { this.SetValue("FeedUrl", value ?? string.Empty); }
		}

		public bool Updateable
		{
			get { return this.GetValueOrDefault<bool>("Updateable", true); }
			set { this.SetValue("Updateable", value); }
		}

		public bool RedirectToComments
		{
			get { return this.GetValueOrDefault<bool>("RedirectToComments", true); }
			set { this.SetValue("RedirectToComments", value); }
		}

		private static string GetAgentName(int blogId)
		{
			if (blogId <= 0)
				throw new ArgumentException("Must be greater than zero!");
			// The name depends only on the blog id, so Start, Stop and Delete all reach the same
			// agent. For example, blog 42 gives BXBlogSyndication{BlogId=42}. An id of zero or
			// less throws.
			return "BXBlogSyndication{BlogId=" + blogId + "}";
		}

		private string AgentName
		{
			get { return GetAgentName(this.BlogId); }
		}

		public bool Start()
		{
			if (!this.Enabled)
				return false;

			// Reusing an agent found by name keeps one agent per blog instead of adding another on
			// each start.
			BXSchedulerAgent agent = BXSchedulerAgent.GetByName(this.AgentName);
			if (agent == null)
			{
				agent = new BXSchedulerAgent();
				agent.Name = this.AgentName;
			}
			agent.Active = true;
			// With Periodic false, the agent is set for a single run one minute after it is saved.
			agent.Periodic = false;
			agent.SetClassNameAndAssembly(typeof(BXBlogSyndicationAgentExecutor));
			agent.Parameters.Add("BlogId", this.BlogId);
			agent.Period = TimeSpan.FromMinutes(BXBlogModuleConfiguration.BlogSyndicationRefreshIntermalInMin);
			agent.StartTime = DateTime.Now.AddMinutes(1);
			agent.Save();

			return true;
		}

		public bool Stop()
		{
			BXSchedulerAgent agent = BXSchedulerAgent.GetByName(this.AgentName);
			if (agent != null)
				agent.Delete();
			return true;
		}

		public static BXBlogSyndication Find(int blogId, Nordenex.Services.Text.IBXTextEncoder textEncoder)
		{
			if (blogId <= 0)
				return null;

			BXBlogSyndicationCollection list = GetList(new BXFilter(new BXFilterItem(Fields.BlogId, BXSqlFilterOperators.Equal, blogId)), null, null, null, textEncoder);
			// No match gives null. When several rows match, only the first is returned.
			if (list.Count <=0)
				return null;

			return list[0];
		}

		public static void Delete(int blogId, BXSqlConnection con, BXSqlTransaction tran)
		{
			if (blogId <= 0)
				return;

			// The agent is removed before the row, using the same name Start builds. A blog id of
			// zero or less returns before anything is touched.
			BXSchedulerAgent agent = BXSchedulerAgent.GetByName(GetAgentName(blogId));
			if (agent != null)
			{
				agent.Delete();
			}

			using (BXSqlCommand cmd = new BXSqlCommand("BlogSyndication_Delete", CommandType.StoredProcedure).InTransaction(tran))
			{
				cmd.AddParameter("@BlogId", SqlDbType.Int, blogId);
				cmd.ExecuteNonQuery();
			}
		}
	}
}
