/*
 * Keeps the search index for the site's static page files in step with the file system, under the
 * "nordenex_staticfiles" indexer id. ReceiveMessage routes each listened action to a static
 * handler. Page-save, copy, move and delete events index or drop single files at once, while
 * RunIndexers runs a full, resumable reindex that walks folders through the nested Indexer class.
 * Every indexing path ends in Indexer.IndexFile, which strips markup and sends a
 * Nordenex.Search.IndexContent command, and removal goes through Nordenex.Search.DeleteContent.
 * Progress lives in a state bag carried in the RunIndexers command's parameters. DescribeIndexers
 * turns it into a status message, and it lets an interrupted run pick up at its saved phase,
 * folder and directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.UI;
using Nordenex.Components;
using Nordenex.Modules;

namespace Nordenex.Search
{
	[BXEventListener("Nordenex.Main.OnAfterSavePage")]
	[BXEventListener("Nordenex.Services.OnAfterFileDelete")]
	[BXEventListener("Nordenex.Services.OnAfterFileMove")]
	[BXEventListener("Nordenex.Services.OnAfterFileCopy")]
	[BXEventListener("Nordenex.Search.ProvideUrl")]
	[BXEventListener("Nordenex.Search.GetIndexerOnAfterFileDelete")]
	[BXEventListener("Nordenex.Search.RunIndexers")]
	[BXEventListener("Nordenex.Search.EnumerateIndexers")]
	[BXEventListener("Nordenex.Search.DescribeIndexers")]
	internal class BXAspxIndexController : IBXMessageReceiver
	{
		/// <summary>
		/// Key under which this indexer's state, status, description and result are stored in the
		/// shared bags and result dictionaries, and the id passed to each progress callback.
		/// </summary>
		private const string IndexerId = "nordenex_staticfiles";

		/// <summary>
		/// Phases of a reindex run (the "state" value of the indexer's status). They rise in run
		/// order, so a resumed run skips every phase not above the saved one.
		/// </summary>
		private enum State
		{
			NotStarted = 0,
			Deleting = 1,
			Reindexing = 2,
			IndexingSqlData = 3,
			DeleteMissing = 4,
			Final = 5,
			Suspended = 6,
			Error = 7
		}

		/// <summary>
		/// Answers only for items of module "main" with no item group, which are the ones this
		/// class indexes, and turns the stored item id back into a link.
		/// </summary>
		private static void ProvideUrl(BXCommand cmd)
		{
			if (cmd.Parameters.Get<string>("moduleId") != "main" || !string.IsNullOrEmpty(cmd.Parameters.Get<string>("itemGroup")))
				return;
			string path = cmd.Parameters.Get<string>("itemId");
			string url = BXPath.ToVirtualRelativePath(path);
			// A trailing default.aspx is cut so the folder URL is given: "~/about/default.aspx"
			// loses its last 12 characters and becomes "~/about/".
			if (url.EndsWith("/default.aspx", StringComparison.InvariantCultureIgnoreCase))
				url = url.Remove(url.Length - "default.aspx".Length);
			// The first site returned for the path builds the absolute URL; with no site the
			// application-relative path is resolved instead.
			List<BXSite> sites = BXSite.GetSitesForPath(url);
			if (sites.Count > 0)
				url = sites[0].GetAbsoluteUrl(url, null);
			else
				url = VirtualPathUtility.ToAbsolute(url);
			BXCommandResult result = new BXCommandResult(BXCommandResultType.Success, url);
			cmd.CommandResultDictionary.Add(typeof(BXAspxIndexController).FullName, result);
		}

		/// <summary>
		/// Indexes a page right after it is saved, using the page text carried in the command
		/// instead of reading the file. The success entry is added first and the same result object
		/// goes to IndexFile, which can mark it Error; any later exception, such as a missing
		/// parameter, is swallowed.
		/// </summary>
		private static void OnAfterPageSave(BXCommand cmd)
		{
			try
			{
				BXCommandResult result = new BXCommandResult(BXCommandResultType.Success);
				cmd.CommandResultDictionary.Add(typeof(BXAspxIndexController).FullName, result);

				string path = BXPath.ToVirtualRelativePath(cmd.Parameters["path"] as string);
				BXSite site = cmd.Parameters["site"] as BXSite;
				BXPageProxy pageProxy = cmd.Parameters["page"] as BXPageProxy;

				Regex includeRegex = BXSearchModule.Options.IncludeRegex;
				Regex excludeRegex = BXSearchModule.Options.ExcludeRegex;
				// A limit of 0 or below disables the size check, and 512 KB gives 524288. Here it
				// is compared with the length of the page text in characters.
				int maxSize = BXSearchModule.Options.MaxFileSizeKB * 1024;

				// The page is indexed only when it passes all three tests: size, the include
				// pattern if set, and the exclude pattern if set. The site's encoded id is decoded
				// into the single site id the entry is filed under.
				if (maxSize <= 0 || pageProxy.InnerHtml.Length <= maxSize)
					if (includeRegex == null || includeRegex.IsMatch(path))
						if (excludeRegex == null || !excludeRegex.IsMatch(path))
							Indexer.IndexFile(path, new string[] { site.TextEncoder.Decode(site.Id) }, pageProxy.InnerHtml, null, null, result);


			}
			catch
			{ }
		}

		/// <summary>
		/// Indexes the copy at its new path and leaves the source entry as it was. The result is
		/// keyed by the dictionary's current count, so with two entries already present it is
		/// stored under "2".
		/// </summary>
		private static void OnAfterFileCopy(BXCommand cmd)
		{
			BXCommandResult result = new BXCommandResult(BXCommandResultType.Success);
			cmd.CommandResultDictionary.Add(cmd.CommandResultDictionary.Count.ToString(), result);

			// The path is lowercased before use, so copied files are indexed under a lowercase
			// item id.
			string targetPath = cmd.Parameters.Get<string>("targetPath").ToLowerInvariant();
			string targetVirtPath = BXPath.ToVirtualRelativePath(targetPath);
			FileInfo targetFile = new FileInfo(BXPath.ToPhysicalPath(targetVirtPath));

			Regex includeRegex = BXSearchModule.Options.IncludeRegex;
			Regex excludeRegex = BXSearchModule.Options.ExcludeRegex;
			int maxSize = BXSearchModule.Options.MaxFileSizeKB * 1024;

			// Here the size is read from the file on disk, in bytes, unlike the page-save handler.
			if (maxSize <= 0 || targetFile.Length <= maxSize)
				if (includeRegex == null || includeRegex.IsMatch(targetVirtPath))
					if (excludeRegex == null || !excludeRegex.IsMatch(targetVirtPath))
					{
						// The site is chosen from the path and the host of the current HTTP
						// request, so this handler needs HttpContext.Current.
						BXSite site = BXSite.GetCurrentSite(BXPath.ToVirtualRelativePath(targetPath), HttpContext.Current.Request.Url.Host);
						// The file is read with the configured default encoding, the same one the
						// full reindex uses.
						Indexer.IndexFile(targetPath, new string[] { site.TextEncoder.Decode(site.Id) }, File.ReadAllText(BXPath.ToPhysicalPath(targetPath), BXConfigurationUtility.DefaultEncoding), null, null, result);
					}
		}

		/// <summary>
		/// Handles a move by indexing the target and then removing the source entry. The target
		/// path keeps its case while the source path is lowercased. The single result is added only
		/// at the end, after it may have been replaced by an Error result found in this command's
		/// dictionary.
		/// </summary>
		private static void OnAfterFileMove(BXCommand cmd)
		{
			BXCommandResult result = new BXCommandResult(BXCommandResultType.Success);

			string targetPath = cmd.Parameters.Get<string>("targetPath");
			string targetVirtPath = BXPath.ToVirtualRelativePath(targetPath);
			FileInfo targetFile = new FileInfo(BXPath.ToPhysicalPath(targetVirtPath));

			Regex includeRegex = BXSearchModule.Options.IncludeRegex;
			Regex excludeRegex = BXSearchModule.Options.ExcludeRegex;
			int maxSize = BXSearchModule.Options.MaxFileSizeKB * 1024;

			if (maxSize <= 0 || targetFile.Length <= maxSize)
				if (includeRegex == null || includeRegex.IsMatch(targetVirtPath))
					if (excludeRegex == null || !excludeRegex.IsMatch(targetVirtPath))
					{
						BXSite site = BXSite.GetCurrentSite(BXPath.ToVirtualRelativePath(targetPath), HttpContext.Current.Request.Url.Host);
						Indexer.IndexFile(targetPath, new string[] { site.TextEncoder.Decode(site.Id) }, File.ReadAllText(BXPath.ToPhysicalPath(targetPath), BXConfigurationUtility.DefaultEncoding), null, null, result);
					}

			// The source is removed only if the include and exclude patterns would have indexed
			// it. Its size is not checked because the file has been moved away from that path.
			string sourcePath = cmd.Parameters.Get<string>("sourcePath").ToLowerInvariant();
			string sourceVirtPath = BXPath.ToVirtualRelativePath(sourcePath);
			if (includeRegex == null || includeRegex.IsMatch(sourceVirtPath))
				if (excludeRegex == null || !excludeRegex.IsMatch(sourceVirtPath))
				{
					BXSite site = BXSite.GetCurrentSite(BXPath.ToVirtualRelativePath(sourcePath), HttpContext.Current.Request.Url.Host);
					// Removal goes through the search module by item id, matching the id that
					// IndexFile files entries under.
					new BXCommand("Nordenex.Search.DeleteContent")
						.AddP("moduleId", "main")
						.AddP("itemId", sourcePath)
						.Send();
					// If any result already in this command's dictionary is an Error, the first
					// one found replaces this handler's own result.
					foreach (BXCommandResult tmp in cmd.CommandResultDictionary.Values)
					{
						if (tmp.CommandResult == BXCommandResultType.Error)
						{
							result = tmp;
							break;
						}
					}
				}
			cmd.CommandResultDictionary.Add(cmd.CommandResultDictionary.Count.ToString(), result);
		}

		/// <summary>
		/// Drops a deleted file from the index when the include and exclude patterns say it would
		/// have been indexed. It reports success, or the first Error already present in the
		/// command's results, keyed by the current count.
		/// </summary>
		private static void OnAfterFileDelete(BXCommand cmd)
		{
			BXCommandResult result = new BXCommandResult(BXCommandResultType.Success);

			string path = cmd.Parameters.Get<string>("path").ToLowerInvariant();
			string virtPath = BXPath.ToVirtualRelativePath(path);

			Regex includeRegex = BXSearchModule.Options.IncludeRegex;
			Regex excludeRegex = BXSearchModule.Options.ExcludeRegex;

			if (includeRegex == null || includeRegex.IsMatch(virtPath))
				if (excludeRegex == null || !excludeRegex.IsMatch(virtPath))
				{
					BXSite site = BXSite.GetCurrentSite(BXPath.ToVirtualRelativePath(path), HttpContext.Current.Request.Url.Host);
					new BXCommand("Nordenex.Search.DeleteContent")
						.AddP("moduleId", "main")
						.AddP("itemId", path)
						.Send();
					foreach (BXCommandResult tmp in cmd.CommandResultDictionary.Values)
					{
						if (tmp.CommandResult == BXCommandResultType.Error)
						{
							result = tmp;
							break;
						}
					}
				}
			cmd.CommandResultDictionary.Add(cmd.CommandResultDictionary.Count.ToString(), result);
		}

		/// <summary>
		/// Describes this indexer to the search module: its id, a localized title, an icon and two
		/// delegates. createOptionsControl builds the IndexerOptions input for the reindex form,
		/// and getOptions reads it back into a bag with a "folders" array, the key RunIndexers
		/// reads from its options.
		/// </summary>
		private static void EnumerateIndexers(BXCommand command)
		{
			BXParamsBag<object> description = new BXParamsBag<object>();
			description["id"] = IndexerId;
			description["title"] = BXSearchModule.GetMessage("IndexerTitle");
			description["createOptionsControl"] = new CreateOptionsControlDelegate(IndexerOptions.Create);
			description["getOptions"] = new GetOptionsDelegate(IndexerOptions.GetOptions);
			description["icon"] = BXThemeHelper.AddAbsoluteThemePath("icons/fileman/note.gif");

			command.CommandResultDictionary.Add(IndexerId, new BXCommandResult(BXCommandResultType.Success, description));
		}

		/// <summary>
		/// Signatures of IndexerOptions.Create and IndexerOptions.GetOptions, stored as delegates
		/// in the description bag.
		/// </summary>
		private delegate System.Web.UI.Control CreateOptionsControlDelegate();
		private delegate BXParamsBag<object> GetOptionsDelegate(System.Web.UI.Control control);


		/// <summary>
		/// Runs one full reindex, or continues an interrupted one, in phases: optional clearing,
		/// walking folders, and for update runs deletion of entries this run did not touch. Each
		/// phase writes status["state"] and calls command.Callback so the caller can show progress.
		/// Only phases at or below the saved _oldStatusState run again, so a run stopped while
		/// walking folders skips clearing on the next call and resumes at the saved folder.
		/// </summary>
		private static void RunIndexers(BXCommand command)
		{
			BXParamsBag<object> state = null;
			BXParamsBag<object> status = null;
			try
			{
				string[] indexers = command.Parameters.Get<string[]>("indexers");
				// A null list means every indexer runs; a list without this id leaves the command
				// untouched.
				if (indexers != null && Array.IndexOf<string>(indexers, IndexerId) < 0)
					return;

				// The per-indexer bags are created and stored back into the command's parameters,
				// so whatever this run records stays with the caller for the next call.
				BXParamsBag<object> bigSate = command.Parameters.Get<BXParamsBag<object>>("state");
				if (bigSate == null)
					command.Parameters["state"] = bigSate = new BXParamsBag<object>();
				if ((state = bigSate.Get<BXParamsBag<object>>(IndexerId)) == null)
					bigSate[IndexerId] = state = new BXParamsBag<object>();

				// A state already marked finished makes every later call with it return at once.
				if (state.GetBool("finished"))
					return;

				if ((status = state.Get<BXParamsBag<object>>("status")) == null)
					state["status"] = status = new BXParamsBag<object>();

				BXParamsBag<object> options = state.Get<BXParamsBag<object>>("options");
				string[] folders = null;
				if (options != null)
					folders = options.Get<string[]>("folders");

				// index stays null when no folder list was given, meaning the whole site; in that
				// case it is filled with "~" before the walk.
				List<string> index = null;
				if (folders != null)
				{
					index = new List<string>();
					foreach (string folder in folders)
					{
						if (BXStringUtility.IsNullOrTrimEmpty(folder))
							continue;

						string folderVirtual;
						try
						{
							folderVirtual = BXPath.ToVirtualRelativePath(folder);
						}
						catch
						{
							continue;
						}

						// The list is kept sorted by BXPathComparer by inserting at the complement
						// of BinarySearch's miss index. A folder the comparer finds equal to one
						// already listed is not added again, so "~/docs" given twice yields one
						// entry. Folders that fail to convert are dropped.
						int index1 = index.BinarySearch(folderVirtual, BXPathComparer.Instance);
						if (index1 < 0)
							index.Insert(~index1, folderVirtual);
					}
					// Folders were given but none was usable, so the run ends at once as finished,
					// with nothing cleared or indexed.
					if (index.Count == 0)
					{
						state["finished"] = true;
						status["state"] = (int)State.Final;
						command.Callback(IndexerId);
						return;
					}
				}

				// An update run tags every entry it writes with this session id instead of
				// clearing first. The DeleteMissing phase then removes entries that carry another
				// id.
				int? updateSessionId = null;
				if (command.Parameters.GetBool("updateOnly"))
					updateSessionId = command.Parameters.GetInt("updateSessionId");

				state["started"] = true;
				string[] sites = command.Parameters.Get<string[]>("sites");

				// Clearing happens only on request, never in an update run, and only if the saved
				// phase is not past Deleting, so a resumed run does not clear what it has already
				// re-indexed.
				if (command.Parameters.GetBool("shouldClear") && !updateSessionId.HasValue && state.GetInt("_oldStatusState") <= (int)State.Deleting)
				{
					status["state"] = (int)State.Deleting;
					command.Callback(IndexerId);
					if (index != null)
						foreach (string dir in index)
						{
							BXCommand deleteCmd = new BXCommand("Nordenex.Search.DeleteContent");
							deleteCmd.Parameters["moduleId"] = "main";
							// Entries under one folder are matched by id prefix, so "~/docs"
							// deletes items whose id starts with "~/docs/". Without folders, all
							// content of module main is deleted, limited to the given sites if
							// any.
							deleteCmd.Parameters["filter"] = new BXFormFilter( new BXFormFilterItem("itemId", dir + "/", BXSqlFilterOperators.StartsLike) );
							if (sites != null)
								deleteCmd.Parameters["sites"] = sites;
							deleteCmd.Send();
						}
					else
					{
						BXCommand deleteCmd = new BXCommand("Nordenex.Search.DeleteContent");
						deleteCmd.Parameters["moduleId"] = "main";
						if (sites != null)
							deleteCmd.Parameters["sites"] = sites;
						deleteCmd.Send();
					}
				}

				status["state"] = (int)State.Reindexing;
				command.Callback(IndexerId);
				if (index == null)
				{
					index = new List<string>(); ;
					index.Add("~");
				}

				// One result collects errors from every Indexer of the run; IndexFile and
				// Indexer.Index set it to Error and append exceptions to its list.
				BXCommandResult result = new BXCommandResult(BXCommandResultType.Success);
				// Resuming rests on two saved values: _curFolder names the listed folder where the
				// walk stopped, and _curPath names the directory inside it. Folders before
				// _curFolder are skipped, that folder restarts from _curPath, and every later one
				// runs in full. If _curFolder matches no listed folder, no folder is walked.
				if (state.GetInt("_oldStatusState") <= (int)State.IndexingSqlData)
				{
					string curFolder = state.GetString("_curFolder");
					bool shouldSkip = !String.IsNullOrEmpty(curFolder);
					foreach (string folder in index)
					{
						if (!shouldSkip || BXPathComparer.Instance.Equals(curFolder, folder))
						{
							state["_curFolder"] = folder;
							new Indexer(folder, shouldSkip ? state.GetString("_curPath") : null, sites, command, state, result, updateSessionId).Index();
							shouldSkip = false;
						}
					}
				}

				// Only update runs delete entries missing from this pass, and again only if the
				// saved phase is not past DeleteMissing.
				if (updateSessionId.HasValue && state.GetInt("_oldStatusState") <= (int)State.DeleteMissing)
				{
					status["state"] = (int)State.DeleteMissing;
					command.Callback(IndexerId);
					// The filter is limited by folder prefix unless the walk covered the whole
					// site as the single "~" entry.
					if (index.Count > 1 || index[0] != "~")
					{
						foreach (string dir in index)
						{
							BXCommand deleteCmd = new BXCommand("Nordenex.Search.DeleteContent");
							deleteCmd.Parameters["filter"] = new BXFormFilter(
								new BXFormFilterItem("moduleId", "main", BXSqlFilterOperators.Equal),
								new BXFormFilterItem("itemId", dir + "/", BXSqlFilterOperators.StartsLike),
								new BXFormFilterItem("updateSessionId", updateSessionId.Value, BXSqlFilterOperators.NotEqual)
							);
							if (sites != null)
								deleteCmd.Parameters["sites"] = sites;
							deleteCmd.Send();
						}
					}
					else
					{
						BXCommand deleteCmd = new BXCommand("Nordenex.Search.DeleteContent");
						deleteCmd.Parameters["filter"] = new BXFormFilter(
							new BXFormFilterItem("moduleId", "main", BXSqlFilterOperators.Equal),
							new BXFormFilterItem("updateSessionId", updateSessionId.Value, BXSqlFilterOperators.NotEqual)
						);
						if (sites != null)
							deleteCmd.Parameters["sites"] = sites;
						deleteCmd.Send();
					}
				}

				// finished is set before the callback so the caller sees the final state; the
				// result reaches the dictionary only when the run gets this far.
				status["state"] = (int)State.Final;
				state["finished"] = true;
				command.Callback(IndexerId);


				command.CommandResultDictionary.Add(IndexerId, result);
			}
			catch (ThreadAbortException)
			{
				// On a thread abort, the current phase is saved in _oldStatusState, the status
				// shows Suspended, and the abort continues. The folder path is kept only while a
				// folder was being walked, so DescribeIndexers can name it.
				if (status != null)
				{
					if (status.GetInt("state") != (int)State.IndexingSqlData)
						status["path"] = null;
					if (state != null)
						state["_oldStatusState"] = status["state"];
					status["state"] = (int)State.Suspended;
				}
				throw;
			}
			catch (Exception ex)
			{
				// Other failures save the phase the same way and record the exception type and
				// message for DescribeIndexers. They are logged and not rethrown, and no result
				// entry is added for this indexer.
				if (status != null)
				{
					if (status.GetInt("state") != (int)State.IndexingSqlData)
						status["path"] = null;
					if (state != null)
						state["_oldStatusState"] = status["state"];
					status["state"] = (int)State.Error;
					status["errorType"] = ex.GetType().FullName;
					status["errorMessage"] = ex.Message;
				}
				BXLogService.LogAll(ex, 0, BXLogMessageType.Error, "Search Reindex: " + IndexerId);
			}
		}

		/// <summary>
		/// Turns this indexer's status, taken from the "status" bag keyed by indexer id, into a
		/// localized HTML message. A missing bag or an unknown state value leaves the result
		/// dictionary unchanged; otherwise the entry under IndexerId is set, replacing any earlier
		/// one.
		/// </summary>
		private static void DescribeIndexers(BXCommand command)
		{
			BXParamsBag<object> status = command.Parameters.Get<BXParamsBag<object>>("status");
			if (status == null)
				return;

			BXParamsBag<object> state = status.Get<BXParamsBag<object>>(IndexerId);
			if (state == null)
				return;

			BXParamsBag<object> result = new BXParamsBag<object>();
			int stateValue = state.GetInt("state");
			switch (stateValue)
			{
				case (int)State.NotStarted:
					result["htmlMessage"] = BXSearchModule.GetMessage("Status.NotStarted");
					break;
				case (int)State.Deleting:
					result["htmlMessage"] = BXSearchModule.GetMessage("Status.Deleting");
					break;
				case (int)State.Reindexing:
					result["htmlMessage"] = BXSearchModule.GetMessage("Status.Reindexing");
					break;
				// While a folder is being walked, the message names it. A suspended run names the
				// folder only if one was kept when it stopped, since the abort handler clears the
				// path in other phases.
				case (int)State.IndexingSqlData:
				case (int)State.Suspended:
					string path = state.GetString("path");
					if (stateValue == (int)State.IndexingSqlData)
						result["htmlMessage"] = string.Format(BXSearchModule.GetMessage("Status.ReindexingFolder"), path);
					else
						result["htmlMessage"] = string.IsNullOrEmpty(path) ? BXSearchModule.GetMessage("Status.Suspended") : string.Format(BXSearchModule.GetMessage("Status.SuspendedFolder"), path);
					break;
				case (int)State.DeleteMissing:
					result["htmlMessage"] = BXSearchModule.GetMessage("Status.DeleteMissing");
					break;
				case (int)State.Final:
					result["htmlMessage"] = BXSearchModule.GetMessage("Status.Finished");
					break;
				case (int)State.Error:
					result["htmlMessage"] = string.Format(BXSearchModule.GetMessage("Status.Error"), state.GetString("errorType"), state.GetString("errorMessage"));
					break;
				default:
					return;
			}

			command.CommandResultDictionary[IndexerId] = new BXCommandResult(BXCommandResultType.Success, result);
		}

		/// <summary>
		/// Routes each action to its handler by exact name; an action not listed in the switch does
		/// nothing.
		/// </summary>
		void IBXMessageReceiver.ReceiveMessage(BXCommand command)
		{
			switch (command.Action)
			{
				case "Nordenex.Search.ProvideUrl":
					ProvideUrl(command);
					break;
				case "Nordenex.Main.OnAfterSavePage":
					OnAfterPageSave(command);
					break;
				case "Nordenex.Services.OnAfterFileCopy":
					OnAfterFileCopy(command);
					break;
				case "Nordenex.Services.OnAfterFileMove":
					OnAfterFileMove(command);
					break;
				case "Nordenex.Services.OnAfterFileDelete":
					OnAfterFileDelete(command);
					break;
				case "Nordenex.Search.EnumerateIndexers":
					EnumerateIndexers(command);
					break;
				case "Nordenex.Search.RunIndexers":
					RunIndexers(command);
					break;
				case "Nordenex.Search.DescribeIndexers":
					DescribeIndexers(command);
					break;
			}
		}

		/// <summary>
		/// Form control for the reindex options: a single text box of folders, read back from the
		/// posted form by its UniqueID.
		/// </summary>
		private class IndexerOptions : Control
		{
			private static readonly char[] separators = new char[] { ',', ';' };

			public static Control Create()
			{
				return new IndexerOptions();
			}

			public static BXParamsBag<object> GetOptions(Control control)
			{
				IndexerOptions options = (IndexerOptions)control;

				// The value is read straight from Request.Form, so it is present only on a
				// postback of the page that rendered this control.
				string folders = options.Page.Request.Form[options.UniqueID];
				if (BXStringUtility.IsNullOrTrimEmpty(folders))
					return null;

				// Entries may be split by commas or semicolons and keep their surrounding spaces,
				// so "~/docs; ~/news" gives "~/docs" and " ~/news". Whitespace-only entries are
				// then dropped, and null is returned when nothing is left.
				string[] paths = folders.Split(IndexerOptions.separators, StringSplitOptions.RemoveEmptyEntries);
				if (paths.Length == 0)
					return null;

				paths = Array.FindAll(paths, x => !BXStringUtility.IsNullOrTrimEmpty(x));
				if (paths.Length == 0)
					return null;

				BXParamsBag<object> bag = new BXParamsBag<object>();
				bag["folders"] = paths;
				return bag;
			}

			protected override void Render(HtmlTextWriter writer)
			{
				// Every value written into an attribute is HTML-attribute-encoded, and the posted
				// value is echoed back so the text survives a postback.
				writer.Write(@"<table cellspacing=""0"" cellpadding=""0"" style=""border: 0"">
<tr>
	<td>{3}&nbsp;</td>
	<td><input type=""text"" id=""{0}"" name=""{1}"" value=""{2}""></td>
</tr>
<tr>
	<td>&nbsp;</td>
	<td><small>{4}</small></td>
</tr>
</table>",
HttpUtility.HtmlAttributeEncode(ClientID),
HttpUtility.HtmlAttributeEncode(UniqueID),
HttpUtility.HtmlAttributeEncode(Page.Request.Form[UniqueID] ?? ""),
BXSearchModule.GetMessage("Label.Folders"),
BXSearchModule.GetMessage("Hint.FolderExample"));
			}
		}


		/// <summary>
		/// Walks one folder tree for a reindex run and indexes each file that passes the patterns
		/// and the size limit. It records its position in the shared state and status so the run
		/// can be resumed.
		/// </summary>
		private class Indexer
		{
			private string folder;
			private string startFrom;
			private string[] sites;
			private BXCommand cmd;
			private BXCommandResult result;
			private BXParamsBag<object> state;
			private Regex include;
			private Regex exclude;
			private Regex folderInclude;
			private Regex folderExclude;
			private int maxSize;
			/// <summary>
			/// checkSkip stays true until the walk reaches startFrom; until then directories are
			/// visited but their files are not indexed.
			/// </summary>
			private bool checkSkip;

			private int? updateSessionId;
			private BXParamsBag<object> status;
			/// <summary>
			/// Value taken from the command parameters and passed unchanged to every IndexContent
			/// command.
			/// </summary>
			private object stemCache;

			public Indexer(string folder,
					string startFrom,
					string[] sites,
					BXCommand cmd,
					BXParamsBag<object> state,
					BXCommandResult result,
					int? updateSessionId)
			{
				this.folder = folder;
				this.startFrom = startFrom;
				this.sites = sites;
				this.cmd = cmd;
				this.state = state;
				this.result = result;
				this.updateSessionId = updateSessionId;

				// The patterns and the size limit are read once per Indexer, so a change to the
				// options takes effect from the next listed folder.
				include = BXSearchModule.Options.IncludeRegex;
				exclude = BXSearchModule.Options.ExcludeRegex;
				folderInclude = BXSearchModule.Options.FolderIncludeRegex;
				folderExclude = BXSearchModule.Options.FolderExcludeRegex;
				maxSize = BXSearchModule.Options.MaxFileSizeKB * 1024;
				// status is the bag RunIndexers placed in state before creating any Indexer.
				status = state.Get<BXParamsBag<object>>("status");
				stemCache = cmd.Parameters.Get("stemCache");
			}

			public void Index()
			{
				checkSkip = !String.IsNullOrEmpty(startFrom);
				Index(folder);
			}

			/// <summary>
			/// Walks depth-first, indexing the files of path and then each subdirectory that passes
			/// the folder patterns. It returns false after any exception, and a false from a
			/// subdirectory stops the walk of its remaining siblings and of every level above it,
			/// so one error ends the whole folder.
			/// </summary>
			private bool Index(string path)
			{
				try
				{
					// Paths that IsSubDir places under ~/nordenex are left out together with
					// everything below them.
					if (BXPathComparer.IsSubDir("~/nordenex", path))
						return true;
					DirectoryInfo di = new DirectoryInfo(BXPath.ToPhysicalPath(path));
					// A folder that does not exist counts as done, not as an error.
					if (!di.Exists)
						return true;

					bool skip = false;
					// Before startFrom is reached, files are skipped but subdirectories are still
					// walked, which is how the walk gets down to startFrom.
					if (checkSkip)
					{
						if (!BXPathComparer.Instance.Equals(path, startFrom))
							skip = true;
						else
							checkSkip = false;
					}

					string[] siteIdsArray = null;
					if (!skip)
					{
						// Site ids come from GetSitesForPath and are narrowed to the requested
						// sites, compared case-insensitively. With none left the files here are
						// skipped, though subdirectories are still walked.
						List<string> siteIds = BXSite.GetSitesForPath(path).ConvertAll<string>(delegate(BXSite x) { return x.TextEncoder.Decode(x.Id); });
						if (sites != null)
							siteIds.RemoveAll(delegate(string x) { return !Array.Exists<string>(sites, delegate(string y) { return string.Equals(y, x, StringComparison.InvariantCultureIgnoreCase); }); });
						if (siteIds.Count == 0)
							skip = true;
						else
							siteIdsArray = siteIds.ToArray();
					}
					if (!skip)
					{
						// _curPath and the status path are written before any file is read, so a
						// stop inside this directory resumes at it and reindexes it in full.
						state["_curPath"] = path;
						status["state"] = (int)State.IndexingSqlData;
						status["path"] = path;
						cmd.Callback(IndexerId);
						foreach (FileInfo fi in di.GetFiles())
						{

							string relativeFile = BXPath.Combine(path, fi.Name);
							// A file must match the include pattern if one is set, must miss the
							// exclude pattern, and must be within the size limit in bytes when one
							// is set.
							if (include == null || include.IsMatch(relativeFile))
								if (exclude == null || !exclude.IsMatch(relativeFile))
									if (maxSize <= 0 || fi.Length <= maxSize)
										IndexFile(relativeFile, siteIdsArray, File.ReadAllText(fi.FullName, BXConfigurationUtility.DefaultEncoding), stemCache, updateSessionId, result);
						}
					}
					foreach (DirectoryInfo di1 in di.GetDirectories())
					{
						string folder1 = BXPath.Combine(path, di1.Name);
						if (folderInclude == null || folderInclude.IsMatch(folder1))
							if (folderExclude == null || !folderExclude.IsMatch(folder1))
								if (!Index(folder1))
									return false;
					}


					return true;
				}
				catch (Exception ex)
				{
					// Any exception ends the walk of this branch with false and marks the shared
					// result as Error. The callback still reports the last status set.
					cmd.Callback(IndexerId);
					result.CommandResult = BXCommandResultType.Error;
					if (result.Result == null)
						result.Result = new List<Exception>();
					((List<Exception>)result.Result).Add(ex);
					return false;
				}
			}

			/// <summary>
			/// Strips markup from server files, gathers the title and tags from pages, and sends
			/// one IndexContent command for module main, with the path as both item id and file
			/// permission. Errors reported by the handlers of that command are copied into result
			/// when one is given.
			/// </summary>
			public static void IndexFile(string path,
					string[] siteIds,
					string innerHtml,
					object stemCache,
					int? updateSessionId,
					BXCommandResult result)
			{
				string title = string.Empty;
				List<string> tags = null;

				BXFileType fileType = BXFileInfo.GetFileType(path);

				// Only server file types have markup stripped; other types are indexed with their
				// text as read.
				if ((fileType & BXFileType.Server) != 0)
				{
					if ((fileType & BXFileType.Page) != 0)
					{
						// Title and keyword parsing failures are ignored, leaving an empty title
						// or the tags gathered so far.
						try
						{
							title = BXParser.ParsePageTitle(innerHtml);
						}
						catch
						{ }
						try
						{
							BXParamsBag<string> keywords = BXParser.ParsePageKeywords(innerHtml);
							tags = new List<string>();
							string tagstr;
							// Each site may use its own keyword name for tags. Values from all
							// sites are merged, and "news,sport" adds "news" and "sport" as
							// written, without trimming.
							foreach (string siteId in siteIds)
								if (keywords.TryGetValue(BXSearchModule.Options.PageTagsKeyword[siteId], out tagstr) && !BXStringUtility.IsNullOrTrimEmpty(tagstr))
								{
									if (tags != null)
										tags.AddRange(tagstr.Split(','));
									else
										tags = new List<string>(tagstr.Split(','));
								}
						}
						catch
						{ }
						// Server tags are removed only for pages; scripts, styles and remaining
						// tags are removed for every server type. Decoding comes last, so encoded
						// angle brackets in the text become plain characters and are not stripped
						// as markup.
						innerHtml = BXStringUtility.StripOffServerTags(innerHtml);
					}

					innerHtml = BXStringUtility.StripOffScriptTag(innerHtml);
					innerHtml = BXStringUtility.StripOffStyleTag(innerHtml);
					innerHtml = BXStringUtility.StripOffSimpleTags(innerHtml);
					innerHtml = HttpUtility.HtmlDecode(innerHtml);
				}


				BXCommand indexCmd = new BXCommand("Nordenex.Search.IndexContent");
				indexCmd.Parameters.Add("stemCache", stemCache);
				indexCmd.Parameters.Add("title", title);
				indexCmd.Parameters.Add("body", innerHtml);
				DateTime fileModified;
				// When the last write time cannot be read, the current time is used as the content
				// date.
				try
				{
					fileModified = File.GetLastWriteTime(BXPath.MapPath(path));
				}
				catch
				{
					fileModified = DateTime.Now;
				}
				indexCmd.Parameters.Add("contentDate", fileModified);
				indexCmd.Parameters.Add("moduleId", "main");
				indexCmd.Parameters.Add("itemGroup", String.Empty);
				indexCmd.Parameters.Add("itemId", path);
				indexCmd.Parameters.Add("filePermission", path);
				// sites is left out when no ids are given, and tags may be null for files that are
				// not pages.
				if (siteIds != null)
					indexCmd.Parameters.Add("sites", siteIds);
				indexCmd.Parameters.Add("tags", tags);
				if (updateSessionId.HasValue)
					indexCmd.Parameters.Add("updateSessionId", updateSessionId.Value);
				indexCmd.Send();
				// For each Error from the handlers, the first available detail is kept: the
				// exception, else its message, else the result text, else "Unknown". Each detail
				// that is not already an exception is wrapped in a BXEventException.
				if (result != null)
					foreach (BXCommandResult cmdresult in indexCmd.CommandResultDictionary.Values)
						if (cmdresult.CommandResult == BXCommandResultType.Error)
						{
							result.CommandResult = BXCommandResultType.Error;
							if (result.Result == null)
								result.Result = new List<Exception>();
							if (cmdresult.Exception != null)
								((List<Exception>)result.Result).Add(cmdresult.Exception);
							else if (cmdresult.ExceptionMessage != null)
								((List<Exception>)result.Result).Add(new BXEventException(cmdresult.ExceptionMessage));
							else if (cmdresult.Result != null)
								((List<Exception>)result.Result).Add(new BXEventException(cmdresult.Result.ToString()));
							else
								((List<Exception>)result.Result).Add(new BXEventException("Unknown"));
						}
			}
		}
	}
}
