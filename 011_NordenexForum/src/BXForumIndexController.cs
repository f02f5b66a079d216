using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Nordenex.Modules;
using System.IO;
using Nordenex.UI;
using Nordenex.Services.Text;
using System.Web;
using System.Web.UI;
using Nordenex.Security;
using Nordenex.Search;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Services;
using System.Threading;

namespace Nordenex.Forum
{
	[BXMessageReceiver]
	public static class BXForumIndexController
	{
		private const string IndexerId = "nordenex_forum";
		private const int IndexingPortion = 100;

		#region Delegates

		private delegate System.Web.UI.Control CreateOptionsControlDelegate();
		private delegate BXParamsBag<object> GetOptionsDelegate(System.Web.UI.Control control);

		#endregion

		/**
		 * <command>
		 * 	<name>Nordenex.Search.EnumerateIndexers</name>
		 * 	<description>Receives the list of all indexers.</description>
		 * 	<command-result>
		 * 		<description>The dictionary containing descriptions of all indexers this module provides. Keys are indexer identifiers, values are dictionaries specified below.</description>
		 * 		<type>BXParamsBag&lt;object&gt;</type>
		 * 		<parameter>
		 * 			<name>id</name>
		 * 			<description>The indexer identifier. This must be the same as the key in the resulting dictionary of the command.</description>
		 * 			<type>string</type>
		 * 			<required>true</required>
		 * 		</parameter>
		 * 		<parameter>
		 * 			<name>title</name>
		 * 			<description>The indexer title.</description>
		 * 			<type>string</type>
		 * 			<required>true</required>
		 * 		</parameter>
		 * 		<parameter>
		 * 			<name>createOptionsControl</name>
		 * 			<description>The delegate for the method, which creates the control for showing and selecting indexer options. The method should have no parameters and return the instance of System.Web.UI.Control object.</description>
		 * 			<type>Func</type>
		 * 			<required>false</required>
		 * 		</parameter>
		 * 		<parameter>
		 * 			<name>getOptions</name>
		 * 			<description>The delegate for the method, which returns the selected options of the previously contructed control. The method should have one parameter, which is the result of createOptionsControl method (which was last used to create the control), and return the BXParamsBag&lt;object&gt; object representing options or null.</description>
		 * 			<type>Func[ System.Web.UI.Control ,BXParamsBag&lt;object&gt;]</type>
		 * 			<required>false</required>
		 * 		</parameter>
		 * 	</command-result>
		 * </command>
		 */
		[BXEventListener("Nordenex.Search.EnumerateIndexers")]
		public static void EnumerateIndexers(BXCommand command)
		{
			BXParamsBag<object> indexer = new BXParamsBag<object>();
			indexer["id"] = IndexerId;
			indexer["title"] = BXForumModule.GetMessage("SearchIndex", "IndexerTitle");
			indexer["createOptionsControl"] = new CreateOptionsControlDelegate(IndexerOptions.Create);
			indexer["getOptions"] = new GetOptionsDelegate(IndexerOptions.GetOptions);
			indexer["icon"] = BXThemeHelper.AddAbsoluteThemePath("icons/forum/note.gif");
			command.CommandResultDictionary.Add(IndexerId, new BXCommandResult(BXCommandResultType.Ready, indexer));
		}

		/**
		 * <command>
		 * 	<name>Nordenex.Search.RunIndexers</name>
		 * 	<description>Runs the indexing of the content of all indexers this module provides. If this command is not supported for the particular module, that module should presume that the reindexing is not required.</description>
		 * 	<command-parameters>
		 * 		<parameter>
		 * 			<name>indexers</name>
		 * 			<description>The array of indexer identifiers, content of which should be indexed. If null, the command is presumed to be sent to all indexers, otherwise the command should only be sent to the indexers with identifiers contained in this array. Even if the explicit list of indexers is not provided it's upon the indexer to prevent the call if it's not required. For example, if this was the request to only update content (the result of the call to Nordenex.Search.BXSearchHelpers class method CreateReindexCommand), and the indexer was already reindexed, the re-indexing should not take place.</description>
		 * 			<type>string[]</type>
		 * 			<required>false</required>
		 * 		</parameter>
		 * 		<parameter>
		 * 			<name>shouldClear</name>
		 * 			<description>If false, indexer may omit deleting all existing content from the index.</description>
		 * 			<type>bool</type>
		 * 			<default-value>true</default-value>
		 * 			<required>false</required>
		 * 		</parameter>
		 * 		<parameter>
		 * 			<name>updateOnly</name>
		 * 			<description>Indexer may take this parameter into account to reindex only new and updated content items.</description>
		 * 			<type>bool</type>
		 * 			<default-value>false</default-value>
		 * 			<required>false</required>
		 * 		</parameter>
		 * 		<parameter>
		 * 			<name>state</name>
		 * 			<description>The dictionary with keys equal to indexer identifiers and values equal to indexer's own state. If the value is missing or null (for example, if this is the first call or reindexing is asynchronous and should be continued), indexer should begin reindexing from the very beginning.</description>
		 * 			<type>BXParamsBag&lt;object&gt;</type>
		 * 			<default-value>null</default-value>
		 * 			<required>false</required>
		 * 		</parameter>
		 * 	</command-parameters>
		 * 	<command-result>
		 * 		<description>The dictionary with keys equal to indexer identifier and values equal to indexer's own state (the same format as for the state parameter of the command parameters). All returned values must be serializable and unserializable to and from JSON with existing BXJSFormatter and BXJSParser services. Values added to this dictionary in the method implementation will be added to asynchronous event parameters or rasing callback parameters.</description>
		 * 		<type>BXParamsBag&lt;object&gt;</type>
		 * 	</command-result>
		 * </command>
		 */
		[BXEventListener("Nordenex.Search.RunIndexers")]
		public static void RunIndexers(BXCommand command)
		{
			BXParamsBag<object> indexerState = null;
			BXParamsBag<object> status = null;
			try
			{
				string[] restrictIndexers = command.Parameters.Get<string[]>("indexers");
				if (restrictIndexers != null && Array.IndexOf(restrictIndexers, IndexerId) < 0)
				{
					// skip if indexers array provided and it doesn't contain this indexer
					return;
				}

				BXParamsBag<object> indexerStates = command.Parameters.Get<BXParamsBag<object>>("state");
				if (indexerStates == null)
				{
					command.Parameters["state"] = indexerStates = new BXParamsBag<object>();
				}
				// The state bag is created and stored back into the shared "state" dictionary so
				// everything written below is returned to the caller and passed back in on the
				// next call.
				if ((indexerState = indexerStates.Get<BXParamsBag<object>>(IndexerId)) == null)
				{
					indexerStates[IndexerId] = indexerState = new BXParamsBag<object>();
				}

				// A finished indexer is skipped so that repeated calls with the same state do not
				// reindex everything again.
				if (indexerState.GetBool("finished"))
				{
					// skip if already done
					return;
				}

				// defaults for iteration state
				if ((status = indexerState.Get<BXParamsBag<object>>("status")) == null)
				{
					indexerState["status"] = status = new BXParamsBag<object>();
				}

				// retrieve any specific indexer parameters
				BXParamsBag<object> options = indexerState.Get<BXParamsBag<object>>("options");

				int[] forumIds = null;
				if (options != null)
				{
					forumIds = options.Get<int[]>("forums");
				}

				string[] forumsToFilter = null;
				if (forumIds != null && forumIds.Length > 0)
				{
					// The search index filter compares "param1" as strings, so the forum ids are
					// converted to text for the delete filters, while the post queries use the int
					// array.
					forumsToFilter = Array.ConvertAll(forumIds, (input) => input.ToString());
				}

				// is it only "switch to new" search session mode?
				int? updateSessionId = null;
				if (command.Parameters.GetBool("updateOnly"))
				{
					// A non-null updateSessionId switches the run to update mode: posts are
					// indexed under this session and entries from other sessions are deleted at
					// the end.
					updateSessionId = command.Parameters.GetInt("updateSessionId");
				}

				// signal that the command is accepted (that is, the indexer itself, not the external indexer list provider)
				indexerState["started"] = true;

				// it's worth checking search sites if they're restricted
				string[] searchSites = command.Parameters.Get<string[]>("sites");

				// clear the index if necessary
				if (command.Parameters.GetBool("shouldClear") && !updateSessionId.HasValue && indexerState.GetInt("_oldStatusState") <= (int)IterationStates.DeletingContent)
				{
					status["state"] = (int)IterationStates.DeletingContent;
					// Each Callback publishes the current state so a caller can show progress
					// before the slow step that follows.
					command.Callback(IndexerId);
					BXCommand delete = new BXCommand("Nordenex.Search.DeleteContent");
					delete.Parameters["moduleId"] = "forum";
					// delete only forum's items
					if (forumsToFilter != null)
					{
						delete.Parameters["filter"] = new BXFormFilter(new BXFormFilterItem("param1", forumsToFilter, BXSqlFilterOperators.In));
					}
					if (searchSites != null)
					{
						delete.Parameters["sites"] = searchSites;
					}
					delete.Send();
				}

				// we need to reindex some information	
				status["state"] = (int)IterationStates.IndexingContent;
				command.Callback(IndexerId);

				// number of posts
				int total = indexerState.GetInt("_totalCount", -1);
				// The count is taken once and stored in the state, so resumed calls reuse it and
				// progress keeps the same denominator across calls.
				if (total < 0)
				{
					BXFilter filter = new BXFilter();
					filter.Add(new BXFilterItem(BXForumPost.Fields.Forum.Active, BXSqlFilterOperators.Equal, true));
					filter.Add(new BXFilterItem(BXForumPost.Fields.Forum.IndexContent, BXSqlFilterOperators.Equal, true));
					if (forumIds != null)
					{
						filter.Add(new BXFilterItem(BXForumPost.Fields.Forum.Id, BXSqlFilterOperators.In, forumIds));
					}
					if (searchSites != null)
					{
						filter.Add(new BXFilterItem(BXForumPost.Fields.Forum.Sites.SiteId, BXSqlFilterOperators.In, searchSites));
					}
					indexerState["_totalCount"] = total = BXForumPost.Count(filter);
				}

				// reindex posts
				BXCommandResult result = new BXCommandResult(BXCommandResultType.Ready);
				// "_oldStatusState" is set only when a previous run was aborted or failed; it is 0
				// on a fresh state, so every phase whose state value is not lower than the saved
				// one runs again and earlier phases are skipped on resume.
				if (indexerState.GetInt("_oldStatusState") <= (int)IterationStates.IndexSpecificContent)
				{

					int totalCounted = indexerState.GetInt("_count");
					// The resume point is read with GetInt, so a post id above int.MaxValue stored
					// in state would not round-trip; the saved value is the last id of the
					// previous finished portion, not of the one in progress.
					long lastForumPostId = indexerState.GetInt("_forumPostId", 0);

					object stemCache = command.Parameters.Get("stemCache");
					int portionCount = 0;
					BXForumIndexingCache cache = new BXForumIndexingCache(stemCache, null);
					do
					{
						// select next small portion to index
						BXFilter filterPortion = new BXFilter();
						if (lastForumPostId > 0)
						{
							filterPortion.Add(new BXFilterItem(BXForumPost.Fields.Id, BXSqlFilterOperators.Greater, lastForumPostId));
						}
						filterPortion.Add(new BXFilterItem(BXForumPost.Fields.Forum.Active, BXSqlFilterOperators.Equal, true));
						filterPortion.Add(new BXFilterItem(BXForumPost.Fields.Forum.IndexContent, BXSqlFilterOperators.Equal, true));
						if (forumIds != null)
						{
							filterPortion.Add(new BXFilterItem(BXForumPost.Fields.Forum.Id, BXSqlFilterOperators.In, forumIds));
						}
						if (searchSites != null)
						{
							filterPortion.Add(new BXFilterItem(BXForumPost.Fields.Forum.Sites.SiteId, BXSqlFilterOperators.In, searchSites));
						}
						BXForumPostCollection portion = BXForumPost.GetList(filterPortion, new BXOrderBy(new BXOrderByPair(BXForumPost.Fields.Id, BXOrderByDirection.Asc))
							, null, new BXQueryParams(new BXPagingOptions(0, IndexingPortion)));

						portionCount = portion.Count;
						if (portionCount == 0)
						{
							break;
						}

						// index these posts, one by one
						status["state"] = (int)IterationStates.IndexSpecificContent;
						status["id"] = portion[0].Id;
						status["topicId"] = portion[0].TopicId;
						// A zero total would divide by zero in the progress formula, so progress
						// is left unset when there is nothing to index.
						if (total != 0)
						{
							// Progress is clamped to 0..100 because posts added after the total
							// was counted can push totalCounted above total; for example 150 of
							// 120 would otherwise report 125%.
							indexerState["progress"] = Math.Max(Math.Min(100.0 * totalCounted / total, 100.0), 0.0);
						}
						// State is saved before the portion is indexed, so an interruption inside
						// the portion resumes from the previous boundary and re-indexes at most
						// IndexingPortion posts rather than skipping any.
						indexerState["_forumPostId"] = lastForumPostId;
						indexerState["_count"] = totalCounted;
						command.Callback(IndexerId);

						// do it
						foreach (BXForumPost post in portion)
						{
							BXForumPost.IndexContent(post, null, cache, updateSessionId, null);
						}
						totalCounted += portionCount;
						// Posts are fetched in ascending id order, so the last element holds the
						// largest id and the next query with "Id > lastForumPostId" continues
						// after it without gaps or repeats.
						lastForumPostId = portion[portion.Count - 1].Id;
					}
					while (portionCount >= IndexingPortion);
				}

				// delete obsolete index entries if necessary
				if (updateSessionId.HasValue && indexerState.GetInt("_oldStatusState") <= (int)IterationStates.DeletingMissingContent)
				{
					status["state"] = (int)IterationStates.DeletingMissingContent;
					command.Callback(IndexerId);
					BXFormFilter deleteFilter = new BXFormFilter();
					BXCommand delete = new BXCommand("Nordenex.Search.DeleteContent");
					delete.Parameters["moduleId"] = "forum";
					delete.Parameters["filter"] = deleteFilter;
					// Entries whose update session differs from the current one were not touched
					// by this run and are treated as obsolete.
					deleteFilter.Add(new BXFormFilterItem("updateSessionId", updateSessionId.Value, BXSqlFilterOperators.NotEqual));
					// delete only forum's items
					if (forumsToFilter != null)
					{
						deleteFilter.Add(new BXFormFilterItem("param1", forumsToFilter, BXSqlFilterOperators.In));
					}
					if (searchSites != null)
					{
						delete.Parameters["sites"] = searchSites;
					}
					delete.Send();
				}

				// all done
				status["state"] = (int)IterationStates.Finished;
				if (total != 0)
				{
					indexerState["progress"] = 100.0;
				}
				indexerState["finished"] = true;
				command.Callback(IndexerId);
				command.CommandResultDictionary.Add(IndexerId, result);
			}
			catch (ThreadAbortException)
			{
				// On abort the phase reached is copied to "_oldStatusState" so the next call with
				// the same state resumes there; the exception is rethrown because a
				// ThreadAbortException would be re-raised at the end of the catch block anyway.
				if (status != null)
				{
					// Topic and post ids are meaningful only while indexing a portion; they are
					// cleared otherwise so DescribeIndexers does not show a stale topic for other
					// phases.
					if (status.GetInt("state") != (int)IterationStates.IndexSpecificContent)
					{
						status["topicId"] = null;
						status["id"] = null;
					}
					if (indexerState != null)
					{
						indexerState["_oldStatusState"] = status["state"];
					}
					status["state"] = (int)IterationStates.Aborted;
				}
				throw;
			}
			catch (Exception ex)
			{
				// Errors are recorded in the state and logged but not rethrown, so other listeners
				// of the same command still run; "finished" stays unset, so a later call retries
				// from the saved phase.
				if (status != null)
				{
					if (status.GetInt("state") != (int)IterationStates.IndexSpecificContent)
					{
						status["topicId"] = null;
						status["id"] = null;
					}
					if (indexerState != null)
					{
						indexerState["_oldStatusState"] = status["state"];
					}
					status["state"] = (int)IterationStates.Error;
					status["errorType"] = ex.GetType().FullName;
					status["errorMessage"] = ex.Message;
				}
				BXLogService.LogAll(ex, 0, BXLogMessageType.Error, "Search Reindex: " + IndexerId);
			}
		}

		/**
		 * <command>
		 * 	<name>Nordenex.Search.DescribeIndexers</name>
		 * 	<description>Receives the list of all indexers.</description>
		 * 	<command-parameters-type>BXParamsBag&lt;object&gt;</command-parameters-type>
		 * 	<command-parameters>
		 * 		<parameter>
		 * 			<name>status</name>
		 * 			<description>The dictionary with keys equal to indexer identifier and values equal to indexer's own status.</description>
		 * 			<type>BXParamsBag&lt;object&gt;</type>
		 * 			<required>false</required>
		 * 		</parameter>
		 * 	</command-parameters>
		 * 	<command-result>
		 * 		<description>The dictionary containing descriptions of all indexers specified in list parameter. Keys are indexer identifiers, values are BXParamsBag&lt;object&gt; dictionaries specified below.</description>
		 * 		<type>BXParamsBag&lt;object&gt;</type>
		 * 		<parameter>
		 * 			<name>htmlMessage</name>
		 * 			<description>The message describing what the indexer is already doing, has done, or how many it has left. Format of the message may be interpreted by indexer's module.</description>
		 * 			<type>string</type>
		 * 			<required>true</required>
		 * 		</parameter>
		 * 	</command-result>
		 * </command>
		 */
		[BXEventListener("Nordenex.Search.DescribeIndexers")]
		public static void DescribeIndexers(BXCommand command)
		{
			BXParamsBag<object> states = command.Parameters.Get<BXParamsBag<object>>("status");
			if (states == null)
			{
				return;
			}
			BXParamsBag<object> indexerState = states.Get<BXParamsBag<object>>(IndexerId);
			if (indexerState == null)
			{
				return;
			}

			BXParamsBag<object> result = new BXParamsBag<object>();
			int state = indexerState.GetInt("state");
			switch (state)
			{
				case (int)IterationStates.NotStarted:
					result["htmlMessage"] = BXForumModule.GetMessage("SearchIndex", "Status.NotStarted");
					break;

				case (int)IterationStates.DeletingContent:
					result["htmlMessage"] = BXForumModule.GetMessage("SearchIndex", "Status.DeletingOld");
					break;

				case (int)IterationStates.IndexingContent:
					result["htmlMessage"] = BXForumModule.GetMessage("SearchIndex", "Status.Reindexing");
					break;

				case (int)IterationStates.IndexSpecificContent:
				case (int)IterationStates.Aborted:
					string topic = "???";
					string forum = "???";
					// During IndexSpecificContent or Aborted the status carries the first post of
					// the current portion; a missing or zero topic id leaves the "???"
					// placeholders, and the Aborted branch then shows the plain suspended message.
					int topicId = indexerState.GetInt("topicId");
					if (topicId > 0)
					{
						BXFilter filter = new BXFilter(new BXFilterItem[] { new BXFilterItem(BXForumTopic.Fields.Id, BXSqlFilterOperators.Equal, topicId) });
						BXForumTopicCollection list = BXForumTopic.GetList(filter, null, 
							new BXSelect(BXForumTopic.Fields.Name, BXForumTopic.Fields.Forum.Name), 
							new BXQueryParams(new BXPagingOptions(0, 1)));
						if (list.Count > 0)
						{
							topic = list[0].Name;
							if (list[0].Forum != null)
							{
								forum = list[0].Forum.Name;
							}
						}
					}
					if (state == (int)IterationStates.IndexSpecificContent)
					{	
						result["htmlMessage"] = string.Format(
							BXForumModule.GetMessage("SearchIndex", "Status.ReindexingTopic"),
							HttpUtility.HtmlEncode(topic),
							HttpUtility.HtmlEncode(forum),
							indexerState.GetInt("id"));
					}
					else
					{
						result["htmlMessage"] = topicId == 0
							? BXForumModule.GetMessage("SearchIndex", "Status.Suspended")
							: string.Format(
								BXForumModule.GetMessage("SearchIndex", "Status.SuspendedTopic"),
								HttpUtility.HtmlEncode(topic),
								HttpUtility.HtmlEncode(forum),
								indexerState.GetInt("id"));
					}
					break;

				case (int)IterationStates.DeletingMissingContent:
					result["htmlMessage"] = BXForumModule.GetMessage("SearchIndex", "Status.DeletingMissing");
					break;

				case (int)IterationStates.Finished:
					result["htmlMessage"] = BXForumModule.GetMessage("SearchIndex", "Status.Finished");
					break;

				case (int)IterationStates.Error:
					result["htmlMessage"] = string.Format(BXForumModule.GetMessage("SearchIndex", "Status.Error"),
						HttpUtility.HtmlEncode(indexerState.GetString("errorType")), HttpUtility.HtmlEncode(indexerState.GetString("errorMessage")));
					break;

				// Unknown state values produce no entry, so the caller receives no description for
				// this indexer.
				default:
					return;
			}
			command.CommandResultDictionary[IndexerId] = new BXCommandResult(BXCommandResultType.Ready, result);
		}

		/// <summary>
		/// Control for selecting forums to index.
		/// </summary>
		private class IndexerOptions : System.Web.UI.Control
		{
			// full list
			private BXForumCollection forums;

			// selected IDs
			private List<int> selected;


			public static Control Create()
			{
				return new IndexerOptions();
			}

			public static BXParamsBag<object> GetOptions(Control control)
			{
				IndexerOptions options = (IndexerOptions)control;
				// Selection is read from the posted form only once per control instance and cached
				// afterwards.
				options.EnsureSelected();

				// the option is turned off
				if (options.selected.Count == 0)
				{
					// An empty selection means no forum restriction, signalled by null options, so
					// all indexable forums are indexed.
					return null;
				}

				// save the list of ids
				BXParamsBag<object> params_ = new BXParamsBag<object>();
				params_["forums"] = options.selected.ToArray();
				return params_;
			}

			private void EnsureItems()
			{
				if (forums != null)
				{
					return;
				}
				BXFilter filter = new BXFilter(new BXFilterItem[] { new BXFilterItem(BXForum.Fields.IndexContent, BXSqlFilterOperators.Equal, true) });
				// Forums are sorted by category first so Render can open one optgroup per run of
				// equal CategoryId values.
				BXOrderBy order = new BXOrderBy(new BXOrderByPair(BXForum.Fields.Category.Sort, BXOrderByDirection.Asc),
					new BXOrderByPair(BXForum.Fields.CategoryId, BXOrderByDirection.Asc),
					new BXOrderByPair(BXForum.Fields.Sort, BXOrderByDirection.Asc));
				this.forums = BXForum.GetList(filter, order, new BXSelect(BXForum.Fields.Id, BXForum.Fields.Name, BXForum.Fields.CategoryId, BXForum.Fields.Category.Name), null);
			}

			private void EnsureSelected()
			{
				if (selected != null)
				{
					return;
				}
				EnsureItems();

				selected = new List<int>();
				string[] selectedIds = Page.Request.Form.GetValues(UniqueID);
				if (selectedIds == null)
				{
					return;
				}

				foreach (string id in selectedIds)
				{
					int idValue;
					// Only ids of forums that are listed with IndexContent enabled are accepted,
					// so forged or stale values from the form are ignored.
					if (int.TryParse(id, out idValue) && forums.Exists(input => input.Id == idValue))
					{
						// The list is kept sorted and free of duplicates by inserting at the
						// complement of the BinarySearch result, which Render relies on for its
						// own BinarySearch lookups.
						int pos = selected.BinarySearch(idValue);
						if (pos < 0)
						{
							selected.Insert(~pos, idValue);
						}
					}
				}
			}

			protected override void Render(HtmlTextWriter writer)
			{
				// -1 never equals a real CategoryId, so the first forum always starts a group.
				int currentId = -1;

				// open select
				writer.Write("<select id=\"");
				HttpUtility.HtmlAttributeEncode(ClientID, writer);
				writer.Write("\" name=\"");
				HttpUtility.HtmlAttributeEncode(UniqueID, writer);
				writer.Write("\" multiple=\"multiple\" size=\"10\">");

				// fill options
				EnsureSelected();
				foreach (BXForum forum in forums)
				{
					if (forum.CategoryId != currentId)
					{
						// close previous group
						if (currentId > 0)
						{
							writer.Write("</optgroup>");
						}

						// open new group (if forum.CategoryId == 0 then it's a common group)
						if (forum.CategoryId > 0 && forum.Category != null)
						{
							writer.Write("<optgroup label=\"");
							HttpUtility.HtmlAttributeEncode(forum.Category.Name, writer);
							writer.Write("\">");
						}
						currentId = forum.CategoryId;
					}

					// write option
					writer.Write("<option value=\"");
					writer.Write(forum.Id);
					if (selected.BinarySearch(forum.Id) >= 0)
					{
						writer.Write("\" selected=\"selected");
					}
					writer.Write("\">");
					HttpUtility.HtmlEncode(forum.Name, writer);
					writer.Write("</option>");
				}

				// close the last group
				if (currentId > 0)
				{
					writer.Write("</optgroup>");
				}

				// close select
				writer.Write("</select>");
				return;
			}
		}
	}
}
