/*
 * Plugs the information-block elements into the search subsystem through three event listeners
 * that share the per-indexer bag keyed by IndexerId. EnumerateIndexers advertises the indexer
 * along with delegates that build and read a block-selection control. RunIndexers reads the chosen
 * block IDs from the "options" bag in its state, optionally clears old content, then pages through
 * the matching elements in ascending ID order, indexes each one and reports progress through
 * callbacks. It stores a cursor, a count, a cached total and the phase it reached, so a later call
 * can resume from that point. DescribeIndexers turns the status bag into a localized HTML message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.UI;
using Nordenex;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.UI;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Controller for Nordenex Search: Indexer
	/// </summary>
	[BXMessageReceiver]
	public static class BXIBlockIndexController
	{
		/// <summary>
		/// Key used for this indexer in the "indexers" filter, the state dictionary and the command
		/// result dictionary.
		/// </summary>
		private const string IndexerId = "nordenex_iblock";
		/// <summary>
		/// Number of elements fetched per query; a page shorter than this ends the indexing loop.
		/// </summary>
		private const int IndexingPortion = 100;

		/// <summary>
		/// These delegate types are stored in the parameter bag so the search UI can build and read
		/// the options control without referring to IndexerOptions.
		/// </summary>
		private delegate Control CreateOptionsControlDelegate();
		private delegate BXParamsBag<object> GetOptionsDelegate(Control control);

		[BXEventListener("Nordenex.Search.EnumerateIndexers")]
		public static void EnumerateIndexers(BXCommand command)
		{
			var parameters = new BXParamsBag<object>();
			parameters["id"] = IndexerId;
			parameters["title"] = BXIBlockModule.GetMessage("SearchIndex", "IndexerTitle");
			parameters["createOptionsControl"] = (CreateOptionsControlDelegate)IndexerOptions.Create;
			parameters["getOptions"] = (GetOptionsDelegate)IndexerOptions.GetOptions;
			parameters["icon"] = BXThemeHelper.AddAbsoluteThemePath("icons/iblock/note.gif");
			command.CommandResultDictionary.Add(IndexerId, new BXCommandResult(BXCommandResultType.Ready, parameters));
		}

		[BXEventListener("Nordenex.Search.RunIndexers")]
		public static void RunIndexers(BXCommand command)
		{
			// Declared outside the try block so both catch blocks can record the suspended or
			// error state into them.
			BXParamsBag<object> globalStatus = null;
			BXParamsBag<object> status = null;
			try
			{
				// A null list means every indexer is run; otherwise this one runs only if its ID
				// is listed.
				var requestedIndexers = command.Parameters.Get<string[]>("indexers");
				if (requestedIndexers != null && Array.IndexOf(requestedIndexers, IndexerId) < 0)
					return;

				// Missing bags are created and stored back into the parameters, so the writes
				// below stay in the caller's state across calls.
				var states = command.Parameters.Get<BXParamsBag<object>>("state");
				if (states == null)
					command.Parameters["state"] = states = new BXParamsBag<object>();
				if ((globalStatus = states.Get<BXParamsBag<object>>(IndexerId)) == null)
					states[IndexerId] = globalStatus = new BXParamsBag<object>();
				// Once a run has finished, repeat calls do nothing.
				if (globalStatus.GetBool("finished"))
					return;

				if ((status = globalStatus.Get<BXParamsBag<object>>("status")) == null)
					globalStatus["status"] = status = new BXParamsBag<object>();

				var options = globalStatus.Get<BXParamsBag<object>>("options");
				int[] iblockIDs = null;
				if (options != null)
					iblockIDs = options.Get<int[]>("iblocks");
				string[] iblocksGroups = null;
				if (iblockIDs != null && iblockIDs.Length > 0)
					iblocksGroups = Array.ConvertAll(iblockIDs, input => input.ToString());
				int? updateSessionId = null;
				// In update-only mode the session ID goes to IndexContent, and later entries with
				// an older session ID are deleted.
				if (command.Parameters.GetBool("updateOnly"))
					updateSessionId = command.Parameters.GetInt("updateSessionId");
				globalStatus["started"] = true;
				string[] sites = command.Parameters.Get<string[]>("sites");

				// The full clear runs only when not in update mode, and only if a resumed run had
				// not already passed DeletingOld; the comparisons treat the state values as
				// ordered by phase.
				if (command.Parameters.GetBool("shouldClear") && !updateSessionId.HasValue && globalStatus.GetInt("_oldStatusState") <= (int)BXIndexingState.DeletingOld)
				{
					status["state"] = (int)BXIndexingState.DeletingOld;
					command.Callback(IndexerId);

					var deleteCommand = new BXCommand("Nordenex.Search.DeleteContent");
					deleteCommand.Parameters["moduleId"] = "iblock";
					if (iblocksGroups != null)
					{
						deleteCommand.Parameters["filter"] = new BXFormFilter(new BXFormFilterItem("itemGroup", iblocksGroups, BXSqlFilterOperators.In));
					}
					if (sites != null)
					{
						deleteCommand.Parameters["sites"] = sites;
					}
					deleteCommand.Send();
				}
				status["state"] = (int)BXIndexingState.Reindexing;
				command.Callback(IndexerId);
				// The total is counted once and cached, with -1 meaning not yet counted; it uses
				// the same filter as the paging loop apart from the ID cursor.
				int totalCount = globalStatus.GetInt("_totalCount", -1);
				if (totalCount < 0)
				{
					var filter = new BXFilter();
					filter.Add(new BXFilterItem(BXIBlockElement.Fields.IBlock.Active, BXSqlFilterOperators.Equal, "Y"));
					filter.Add(new BXFilterItem(BXIBlockElement.Fields.IBlock.IndexContent, BXSqlFilterOperators.Equal, "Y"));
					if (iblockIDs != null)
					{
						filter.Add(new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.In, iblockIDs));
					}
					if (sites != null)
					{
						filter.Add(new BXFilterItem(BXIBlockElement.Fields.IBlock.Sites.SiteId, BXSqlFilterOperators.In, sites));
					}
					globalStatus["_totalCount"] = totalCount = BXIBlockElement.Count(filter);
				}

				var finalResult = new BXCommandResult(BXCommandResultType.Ready);
				// Skipped when an interrupted run had already moved past indexing.
				if (globalStatus.GetInt("_oldStatusState") <= (int)BXIndexingState.Indexing)
				{
					int count = globalStatus.GetInt("_count");
					// Resume point: the last element ID saved before the previous page.
					int iblockElementID = globalStatus.GetInt("_iblockElementId", 0);
					object stemCache = command.Parameters.Get("stemCache");
					int resultCount = 0;
					// One cache, built from the caller's stem cache, is shared by every page of
					// this call.
					var cache = new BXIBlockElementIndexingCache(stemCache);
					do
					{
						var filter = new BXFilter();
						// Keyset paging: each query asks for IDs greater than the last one seen,
						// sorted ascending, and always reads page 0.
						if (iblockElementID > 0)
						{
							filter.Add(new BXFilterItem(BXIBlockElement.Fields.ID, BXSqlFilterOperators.Greater, iblockElementID));
						}
						filter.Add(new BXFilterItem(BXIBlockElement.Fields.IBlock.Active, BXSqlFilterOperators.Equal, "Y"));
						filter.Add(new BXFilterItem(BXIBlockElement.Fields.IBlock.IndexContent, BXSqlFilterOperators.Equal, "Y"));
						if (iblockIDs != null)
						{
							filter.Add(new BXFilterItem(BXIBlockElement.Fields.IBlock.ID, BXSqlFilterOperators.In, iblockIDs));
						}
						if (sites != null)
						{
							filter.Add(new BXFilterItem(BXIBlockElement.Fields.IBlock.Sites.SiteId, BXSqlFilterOperators.In, sites));
						}

						var result = BXIBlockElement.GetList(
							filter,
							new BXOrderBy(new BXOrderByPair(BXIBlockElement.Fields.ID, BXOrderByDirection.Asc)),
							null,
							new BXQueryParams(new BXPagingOptions(0, IndexingPortion))
							);
						resultCount = result.Count;

						if (resultCount <= 0)
							break;

						if (resultCount > 0)
						{
							status["state"] = (int)BXIndexingState.Indexing;
							status["id"] = result[0].Id;
							status["iblockId"] = result[0].IBlockId;

							// Example: count 250 of a total of 1000 gives 25.0, clamped to the
							// range 0 to 100; a zero total is skipped so there is no division by
							// zero.
							if (totalCount != 0)
								globalStatus["progress"] = Math.Max(Math.Min((100.0 * count) / totalCount, 100.0), 0.0);

							// The cursor and count are saved before the page is indexed, so a run
							// resumed after an abort starts this page again rather than skipping
							// it.
							globalStatus["_iblockElementId"] = iblockElementID;
							globalStatus["_count"] = count;
							command.Callback(IndexerId);

							foreach (var item in result)
							{
								BXIBlockElement.IndexContent(item, cache, updateSessionId);
							}
						}

						count += resultCount;

						// Advance the cursor to the highest ID on this page.
						iblockElementID = result[result.Count - 1].Id;
					} while (resultCount >= IndexingPortion);
				}
				// Only in update mode: removes entries whose update session is older than the
				// current one, meaning entries this run did not touch.
				if (updateSessionId.HasValue && globalStatus.GetInt("_oldStatusState") <= (int)BXIndexingState.DeletingMissing)
				{
					status["state"] = (int)BXIndexingState.DeletingMissing;
					command.Callback(IndexerId);

					var filter = new BXFormFilter();

					var deleteCommand = new BXCommand("Nordenex.Search.DeleteContent");
					deleteCommand.Parameters["moduleId"] = "iblock";
					deleteCommand.Parameters["filter"] = filter;
					filter.Add(new BXFormFilterItem("updateSessionId", updateSessionId.Value, BXSqlFilterOperators.Less));
					if (iblocksGroups != null)
					{
						filter.Add(new BXFormFilterItem("itemGroup", iblocksGroups, BXSqlFilterOperators.In));
					}
					if (sites != null)
					{
						deleteCommand.Parameters["sites"] = sites;
					}
					deleteCommand.Send();
				}
				// Reached only when every phase completed without an exception.
				status["state"] = (int)BXIndexingState.Finished;
				if (totalCount != 0)
					globalStatus["progress"] = 100.0;
				globalStatus["finished"] = true;
				command.Callback(IndexerId);
				command.CommandResultDictionary.Add(IndexerId, finalResult);
			}
			catch (ThreadAbortException)
			{
				// On thread abort the phase reached is saved into _oldStatusState, so the next
				// call skips the earlier phases; the state is marked Suspended and the exception
				// is rethrown.
				if (status != null)
				{
					// The element ID is kept only when the interruption came during indexing, so
					// the description can name that element.
					if (status.GetInt("state") != (int)BXIndexingState.Indexing)
					{
						status["id"] = null;
					}
					if (globalStatus != null)
					{
						globalStatus["_oldStatusState"] = status["state"];
					}
					status["state"] = (int)BXIndexingState.Suspended;
				}
				throw;
			}
#pragma warning disable RECS0022
			catch (Exception exc)
			{
				if (status != null)
				{
					if (status.GetInt("state") != (int)BXIndexingState.Indexing)
					{
						status["id"] = null;
					}
					if (globalStatus != null)
					{
						globalStatus["_oldStatusState"] = status["state"];
					}
					status["state"] = (int)BXIndexingState.Error;
					status["errorType"] = exc.GetType().FullName;
					status["errorMessage"] = exc.Message;
				}
				BXLogService.LogAll(exc, 0, BXLogMessageType.Error, "Search Reindex: " + IndexerId);
			}
#pragma warning restore RECS0022
		}

		[BXEventListener("Nordenex.Search.DescribeIndexers")]
		public static void DescribeIndexers(BXCommand command)
		{
			// Status is read from the "status" parameter, keyed by indexer ID, rather than from
			// the run state.
			var states = command.Parameters.Get<BXParamsBag<object>>("status");
			if (states == null)
				return;
			var status = states.Get<BXParamsBag<object>>(IndexerId);
			if (status == null)
				return;

			var description = new BXParamsBag<object>();
			int state = status.GetInt("state");
			// An unrecognized state returns without adding any result.
			switch (state)
			{
				case (int)BXIndexingState.NotStarted:
					description["htmlMessage"] = BXIBlockModule.GetMessage("SearchIndex", "Status.NotStarted");
					break;
				case (int)BXIndexingState.DeletingOld:
					description["htmlMessage"] = BXIBlockModule.GetMessage("SearchIndex", "Status.DeletingOld");
					break;
				case (int)BXIndexingState.Reindexing:
					description["htmlMessage"] = BXIBlockModule.GetMessage("SearchIndex", "Status.Reindexing");
					break;
				case (int)BXIndexingState.Indexing:
				case (int)BXIndexingState.Suspended:
				{
					// Placeholders are kept when the element or its block cannot be resolved.
					string iblockName = "???";
					string typeName = "???";
					int elementId = status.GetInt("id");
					int iblockId = status.GetInt("iblockId");
					if (elementId > 0 && iblockId > 0)
					{
						var iblocks = BXIBlock.GetList(
							new BXFilter(new BXFilterItem(BXIBlock.Fields.ID, BXSqlFilterOperators.Equal, iblockId)),
							null,
							new BXSelect(BXIBlock.Fields.Name, BXIBlock.Fields.Type.Translations),
							new BXQueryParams(new BXPagingOptions(0, 1))
							);
						if (iblocks.Count > 0)
						{
							iblockName = iblocks[0].Name;
							// The block's type name is taken from the translation for the current
							// locale.
							typeName = iblocks[0].Type.Translations[BXLoc.CurrentLocale].Name;
						}
					}
					if (state == (int)BXIndexingState.Indexing)
					{
						description["htmlMessage"] = string.Format(BXIBlockModule.GetMessage("SearchIndex", "Status.ReindexingElement"), elementId, HttpUtility.HtmlEncode(typeName), HttpUtility.HtmlEncode(iblockName));
					}
					else
					{
						// An element ID of 0 gives the generic suspended message without element
						// details.
						description["htmlMessage"] = elementId == 0
							? BXIBlockModule.GetMessage("SearchIndex", "Status.Suspended")
							: string.Format(BXIBlockModule.GetMessage("SearchIndex", "Status.SuspendedElement"), elementId, HttpUtility.HtmlEncode(typeName), HttpUtility.HtmlEncode(iblockName));
					}
					break;
				}
				case (int)BXIndexingState.DeletingMissing:
					description["htmlMessage"] = BXIBlockModule.GetMessage("SearchIndex", "Status.DeletingMissing");
					break;
				case (int)BXIndexingState.Finished:
					description["htmlMessage"] = BXIBlockModule.GetMessage("SearchIndex", "Status.Finished");
					break;
				case (int)BXIndexingState.Error:
					description["htmlMessage"] = string.Format(BXIBlockModule.GetMessage("SearchIndex", "Status.Error"), HttpUtility.HtmlEncode(status.GetString("errorType")), HttpUtility.HtmlEncode(status.GetString("errorMessage")));
					break;
				default:
					return;
			}
			command.CommandResultDictionary[IndexerId] = new BXCommandResult(BXCommandResultType.Ready, description);
		}

		/// <summary>
		/// A multi-select list of the blocks whose IndexContent is "Y", grouped by block type; the
		/// selection is read from the posted form.
		/// </summary>
		private class IndexerOptions : Control
		{
			private BXIBlockCollection iblocks;
			private List<int> selected;

			public static Control Create()
			{
				return new IndexerOptions();
			}

			/// <summary>
			/// Returns null when nothing is selected; empty options leave RunIndexers unrestricted
			/// by block.
			/// </summary>
			public static BXParamsBag<object> GetOptions(Control control)
			{
				var self = (IndexerOptions)control;
				self.EnsureSelected();
				if (self.selected.Count == 0)
					return null;
				var result = new BXParamsBag<object>();
				result["iblocks"] = self.selected.ToArray();
				return result;
			}

			/// <summary>
			/// Loads the blocks at most once per instance; sorting by type first keeps each type
			/// contiguous, which the optgroup rendering relies on.
			/// </summary>
			private void EnsureItems()
			{
				if (iblocks != null)
					return;

				iblocks = BXIBlock.GetList(
					new BXFilter(new BXFilterItem(BXIBlock.Fields.IndexContent, BXSqlFilterOperators.Equal, "Y")),
					new BXOrderBy(
						new BXOrderByPair(BXIBlock.Fields.Type.Sort, BXOrderByDirection.Asc),
						new BXOrderByPair(BXIBlock.Fields.Type.ID, BXOrderByDirection.Asc),
						new BXOrderByPair(BXIBlock.Fields.Sort, BXOrderByDirection.Asc),
						new BXOrderByPair(BXIBlock.Fields.Name, BXOrderByDirection.Asc)
						),
					new BXSelectAdd(BXIBlock.Fields.Type.Translations)
					);
			}

			private void EnsureSelected()
			{
				if (selected != null)
					return;

				EnsureItems();
				selected = new List<int>();
				// Posted values arrive under UniqueID, which Render writes as the select's name
				// attribute.
				var values = Page.Request.Form.GetValues(this.UniqueID);
				if (values == null)
					return;
				foreach (var value in values)
				{
					int outValue;
					// Only numeric values that match a listed block are accepted.
					if (int.TryParse(value, out outValue)
						&& iblocks.Exists(input => input.Id == outValue)
						)
					{
						// A sorted insert keeps the list ordered and free of duplicates, so Render
						// can use BinarySearch; for example, "7", "3", "7" gives [3, 7].
						int res = selected.BinarySearch(outValue);
						if (res < 0)
						{
							selected.Insert(~res, outValue);
						}
					}
				}
			}

			protected override void Render(HtmlTextWriter writer)
			{
				// Starts at -1 so the first item always opens a new group.
				int lastTypeId = -1;

				writer.Write(@"<select id=""");
				HttpUtility.HtmlAttributeEncode(ClientID, writer);
				writer.Write(@""" name=""");
				HttpUtility.HtmlAttributeEncode(UniqueID, writer);
				writer.Write(@""" multiple=""multiple"" size=""10"">");

				EnsureSelected();
				foreach (var item in iblocks)
				{
					if (item.TypeId != lastTypeId)
					{
						if (lastTypeId > 0)
						{
							writer.Write(@"</optgroup>");
						}
						// A group label is written only when the item has a type.
						if (item.TypeId > 0 && item.Type != null)
						{
							writer.Write(@"<optgroup label=""");
							HttpUtility.HtmlAttributeEncode(item.Type.Translations[BXLoc.CurrentLocale].Name, writer);
							writer.Write(@""">");
						}
						lastTypeId = item.TypeId;
					}
					writer.Write(@"<option value=""");
					writer.Write(item.Id);
					// Marks the option selected when its block ID was posted back.
					if (selected.BinarySearch(item.Id) >= 0)
					{
						writer.Write(@""" selected=""selected");
					}
					writer.Write(@""">");
					HttpUtility.HtmlEncode(item.Name, writer);
					writer.Write(@"</option>");
				}
				if (lastTypeId > 0)
				{
					writer.Write(@"</optgroup>");
				}
				writer.Write(@"</select>");
			}
		}
	}
}
