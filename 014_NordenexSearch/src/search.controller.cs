/*
 * Receives platform messages and dispatches them by action name to handlers that maintain the
 * b_Search_Content index. The handlers add or refresh one item, bulk-update item fields, test
 * whether matching content exists, delete by filter, check tags, start or stop reindexing, and
 * rebuild file-role rows when file access changes. Most handlers read named values from the
 * command's parameter bag, take an optional transaction under "sqlTransaction", and report through
 * a BXCommandResult keyed by this controller's full type name. Three handlers register that result
 * first and catch every exception into it. The rest add a result at the end or none, and let
 * exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Nordenex.Components;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Diagnostics;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services.Text;
using Nordenex.UI;

namespace Nordenex.Search
{
	/// <summary>
	/// Each message listed here needs a matching lowercase case in ReceiveMessage; a message listed
	/// without one is received and then ignored.
	/// </summary>
	[BXEventListener("Nordenex.Search.IndexContent")]
	[BXEventListener("Nordenex.Main.OnAfterSavePage")]
	[BXEventListener("Nordenex.Main.Site.OnAfterDelete")]
	[BXEventListener("Nordenex.Security.FileAuthorizationStateChanged")]
	[BXEventListener("Nordenex.Search.FullReindex")]
	[BXEventListener("Nordenex.Search.StopReindex")]
	[BXEventListener("Nordenex.Search.GetInvalidTags")]
	[BXEventListener("Nordenex.Search.DeleteContent")]
	[BXEventListener("Nordenex.Search.UpdateContentParameters")]
	[BXEventListener("Nordenex.Search.HasContent")]
	class BXSearchController: IBXMessageReceiver
	{
		/// <summary>
		/// Creates or refreshes the stored search record identified by moduleId, itemGroup and
		/// itemId. A record whose stored ContentDate is not older than contentDate is left as it
		/// is; only its updateSessionId is rewritten, so it still carries the current session.
		/// Otherwise every indexed field is rebuilt from the parameters and saved.
		/// </summary>
		private static void IndexContent(BXCommand cmd)
		{
			BXParamsBag<object> result = new BXParamsBag<object>();
			BXCommandResult cmdResult = new BXCommandResult(BXCommandResultType.Added);
			cmdResult.Result = result;
			// The result is registered before any work, so a caller that gets an early return or
			// exception still finds an entry, with Exception and ExceptionMessage set.
			cmd.CommandResultDictionary.Add(typeof(BXSearchController).FullName, cmdResult);

			BXParamsBag<object> prms = cmd.Parameters;
			BXSqlTransaction transaction = prms.Get<BXSqlTransaction>("sqlTransaction");
			string summStr = null;
			try
			{
				DateTime dateInput;
				string scModule;
				string scGroup;
				string scId;
				// The four identifying values are required; failures other than the three caught
				// below, such as a null value reaching ToString, fall through to the outer catch
				// as "Unknown error".
				try
				{
					dateInput = (DateTime)prms["contentDate"];
					scModule = prms["moduleId"].ToString();
					scGroup = prms["itemGroup"].ToString(); 
					scId = prms["itemId"].ToString();
				}
				catch (KeyNotFoundException kex)
				{
					cmdResult.Exception = kex;
					cmdResult.ExceptionMessage = "Parameters: (contentDate, moduleId, itemGroup, itemId) must be provided";
					return;
				}
				catch (ArgumentNullException nex)
				{
					cmdResult.Exception = nex;
					cmdResult.ExceptionMessage = "Parameters: (contentDate, moduleId, itemGroup, itemId) couldn't be null";
					return;
				}
				catch (InvalidCastException iex)
				{
					cmdResult.Exception = iex;
					cmdResult.ExceptionMessage = "Invalid parameter 'contentDate'";
					return;
				}

				string title = prms.GetString("title") ?? "";
				string body = prms.GetString("body") ?? "";

				object p;
				// j ends as one past the highest param key present, so gaps survive: only "param2"
				// given yields a length-2 array with paramArr[0] null, while only "param1" yields
				// length 1.
				string[] paramArr = new string[2];
				int j = 0;
				for (int i = 0; i < 2; i++)
				{
					if (prms.TryGetValue("param" + (i + 1).ToString(), out p))
					{
						paramArr[i] = (p == null) ? null : p.ToString();
						j = i + 1;
					}
				}
				Array.Resize<string>(ref paramArr, j);

				//Get update session id
				int? updateSessionId = null;
				object m;
				// A value that cannot be converted to int is ignored, leaving the session id null
				// as if it were absent.
				if (prms.TryGetValue("updateSessionId", out m) && m != null)
				{
					try
					{
						updateSessionId = Convert.ToInt32(m);
					}
					catch { }
				}

				BXSearchContent s = BXSearchContentManager.GetById(transaction, scModule, scGroup, scId);
				// Example: stored ContentDate equal to contentDate counts as not newer, so the
				// result is Unchanged and title, body and sites are not rewritten.
				if (s != null && s.ContentDate >= dateInput)
				{
					cmdResult.CommandResult = BXCommandResultType.Unchanged;
					if(updateSessionId != null)
					{
						using (BXSqlCommand c = new BXSqlCommand(
							"UPDATE b_Search_Content SET updateSessionId = @updateSessionId WHERE id = @id"))
						{
							c.InTransaction(transaction);
							c.AddParameter("@updateSessionId", SqlDbType.Int, updateSessionId.Value);
							c.AddParameter("@id", SqlDbType.Int, s.Id);
							c.ExecuteNonQuery();
						}
					}
					return;
				}

				if (s == null)
					s = BXSearchContentManager.Create(scModule, scGroup, scId, transaction);

				// Passes along whatever the caller supplied under "stemCache"; the record uses it
				// while building searchable content.
				s.stemCache = prms.Get<Dictionary<string, BXParamsBag<string>>>("stemCache");

				// An explicit "searchableContent" replaces the title + body + additionalContent
				// concatenation; a text that is whitespace-only after either route is stored as
				// null.
				summStr = prms.GetString("searchableContent");
				if (summStr == null)
					summStr = String.Concat(title, " ", body, " ", prms.GetString("additionalContent"));

				if (BXStringUtility.IsNullOrTrimEmpty(summStr))
					summStr = null;

				s.ContentDate = dateInput;
				s.Title = title;
				s.Body = body;
				s.SetSearchableContent(summStr);

				// Without a DateTime under "dateFrom" or "dateTo", the record gets the widest
				// range, MinValue to MaxValue, even if it had narrower dates before.
				s.DateFrom = DateTime.MinValue;
				if (prms.ContainsKey("dateFrom") && prms["dateFrom"] is DateTime)
					s.DateFrom = (DateTime)prms["dateFrom"];

				s.DateTo = DateTime.MaxValue;
				if (prms.ContainsKey("dateTo") && prms["dateTo"] is DateTime)
					s.DateTo = (DateTime)prms["dateTo"];

				// Sites are rebuilt from scratch: a missing key or a value that is not
				// IEnumerable<string> leaves the record with no sites, and repeated site ids are
				// added once.
				s.Sites.Clear();
				{
					IEnumerable<string> enu = null;
					if (prms.ContainsKey("sites"))
						enu = prms["sites"] as IEnumerable<string>;
					if (enu != null)
						foreach (string site in enu)
							if (!s.Sites.Contains(site))
								s.Sites.Add(site);
				}

				// Param1 and Param2 are only overwritten when supplied, so an existing record
				// keeps its old values for params that are absent.
				if (paramArr.Length > 0)
					s.Param1 = paramArr[0];

				if (paramArr.Length > 1)
					s.Param2 = paramArr[1];

				IDictionary<string, object> op = prms.Get<IDictionary<string, object>>("operationPermission");

				// With no operationPermission, or a null operationName, the permission is reset to
				// null name and empty module and external ids.
				if (op != null && op["operationName"] != null)
				{
					s.OperationPermission.OperationName = (string)op["operationName"];
					s.OperationPermission.ModuleId = op["moduleId"].ToString();
					s.OperationPermission.ExternalId = op["externalId"].ToString();
				}
				else
				{
					s.OperationPermission.OperationName = null;
					s.OperationPermission.ModuleId = String.Empty;
					s.OperationPermission.ExternalId = String.Empty;
				}

				string filePermission = prms.Get<string>("filePermission");
				if (filePermission != null)
				{
					// Stored as a lowercase virtual-relative path; RebuildContentFileRoles reads
					// this FilePermission when assigning roles. If the key is absent, an existing
					// record keeps its previous value.
					s.FilePermission = BXPath.ToVirtualRelativePath(filePermission).ToLowerInvariant();
				}

				object tagsCandidate;
				// Tags are only touched when the key exists; a value that is not
				// IEnumerable<string> reaches SetTags as null.
				if (prms.TryGetValue("tags", out tagsCandidate))
					s.SetTags(tagsCandidate as IEnumerable<string>);

				if(updateSessionId != null)
				{
					s.UpdateSessionId = updateSessionId.Value;
				}
				BXSearchContentManager.Update(s, transaction);
				cmdResult.CommandResult = BXCommandResultType.Changed;
			}
			catch (Exception ex)
			{
				cmdResult.Exception = ex;
				cmdResult.ExceptionMessage = "Unknown error";
			}
		}

		private static void UpdateContentParameters(BXCommand cmd)
		{
			BXParamsBag<object> result = new BXParamsBag<object>();
			BXCommandResult cmdResult = new BXCommandResult(BXCommandResultType.Added);
			cmdResult.Result = result;
			cmd.CommandResultDictionary.Add(typeof(BXSearchController).FullName, cmdResult);

			BXParamsBag<object> prms = cmd.Parameters;
			try
			{
				using (BXSqlCommand sqlCmd = new BXSqlCommand().InTransaction(prms.Get<BXSqlTransaction>("sqlTransaction")))
				{
					StringBuilder setFields = new StringBuilder();
					CheckSet("newItemGroup", "itemGroup", SqlDbType.NVarChar, prms, sqlCmd, setFields);
					CheckSet("newItemId", "itemId", SqlDbType.NVarChar, prms, sqlCmd, setFields);
					CheckSet("newDateFrom", "dateFrom", SqlDbType.DateTime, prms, sqlCmd, setFields);
					CheckSet("newDateTo", "dateTo", SqlDbType.DateTime, prms, sqlCmd, setFields);
					// The SET side uses "@param1"/"@param2" while WHERE uses the "@where_" prefix,
					// so the same column may appear in both without a parameter name clash.
					for (int i = 0; i < 2; i++)
					{
						CheckSet("newParam" + (i + 1).ToString(), "param" + (i + 1).ToString(), SqlDbType.NVarChar, prms, sqlCmd, setFields);
					}

					object newUpdateSessionId;
					if (prms.TryGetValue("newUpdateSessionId", out newUpdateSessionId) && newUpdateSessionId != null)
					{
						if (setFields.Length != 0)
							setFields.Append(", ");
						setFields.Append("updateSessionId = @updateSessionId");
						sqlCmd.AddParameter("@updateSessionId", SqlDbType.Int, Convert.ToInt32(newUpdateSessionId));
					}

					// Nothing to update: return before any SQL runs, leaving the result as Added
					// rather than Changed.
					if (setFields.Length == 0)
						return;

					StringBuilder whereFields = new StringBuilder();
					CheckWhere("moduleId", SqlDbType.VarChar, prms, sqlCmd, whereFields);
					CheckWhere("itemGroup", SqlDbType.NVarChar, prms, sqlCmd, whereFields);
					CheckWhere("itemId", SqlDbType.NVarChar, prms, sqlCmd, whereFields);
					for (int i = 0; i < 2; i++)
					{
						CheckWhere("param" + (i + 1).ToString(), SqlDbType.NVarChar, prms, sqlCmd, whereFields);
					}

					object updateSessionId;
					if (prms.TryGetValue("updateSessionId", out updateSessionId) && updateSessionId != null)
					{
						if (whereFields.Length != 0)
							whereFields.Append(" AND ");
						whereFields.Append("updateSessionId = @where_updateSessionId");
						sqlCmd.AddParameter("@where_updateSessionId", SqlDbType.Int, Convert.ToInt32(updateSessionId));
					}

					sqlCmd.CommandText =
						"UPDATE b_Search_Content SET " + setFields.ToString() +
						(whereFields.Length != 0 ? " WHERE " + whereFields.ToString() : "");
					sqlCmd.ExecuteNonQuery();
				}
				cmdResult.CommandResult = BXCommandResultType.Changed;
			}
			catch (Exception ex)
			{
				cmdResult.Exception = ex;
				cmdResult.ExceptionMessage = "Unknown error";
			}
		}

		/// <summary>
		/// Answers whether any b_Search_Content row matches an optional "filter" ANDed with
		/// equality tests for every parameter key that is also a field name in
		/// BXSearchContentManager.schema.
		/// </summary>
		private static void HasContent(BXCommand cmd)
		{
			BXParamsBag<object> result = new BXParamsBag<object>();
			BXCommandResult cmdResult = new BXCommandResult(BXCommandResultType.Added);
			cmdResult.Result = result;
			cmd.CommandResultDictionary.Add(typeof(BXSearchController).FullName, cmdResult);

			BXParamsBag<object> prms = cmd.Parameters;
			try
			{
				BXSearchContentGroupFilter filterGroup = new BXSearchContentGroupFilter(BXFilterExpressionCombiningLogic.And);
				BXFormFilter baseFilter = prms.Get<BXFormFilter>("filter");
				if (baseFilter != null)
					filterGroup.Add((BXSearchContentFilter)baseFilter);

				object value;
				foreach (string field in BXSearchContentManager.schema.Keys)
				{
					if (prms.TryGetValue(field, out value))
						filterGroup.Add(new BXSearchContentFilterItem(field, BXSqlFilterOperators.Equal, value));
				}

				using (BXSqlCommand cmd2 = new BXSqlCommand().InTransaction(prms.Get<BXSqlTransaction>("sqlTransaction")))
				{
					// "TOP(1) 1" returns the value 1 for at least one match and no row otherwise,
					// which ExecuteScalar gives back as null.
					StringBuilder whereString = new StringBuilder("SELECT TOP(1) 1 FROM b_Search_Content content");
					if(!filterGroup.CheckEmpty())
					{
						whereString.Append(" WHERE ");
						filterGroup.MakeWhere(whereString, cmd2.Parameters);
					}
					cmd2.CommandText = whereString.ToString();
					object scalarResult = cmd2.ExecuteScalar();
					// Result first holds the empty bag and is then overwritten here with the bool;
					// the askers (the info-block and blog synchronizers) read an Ok answer.
					cmdResult.Result = scalarResult != null && !Convert.IsDBNull(scalarResult);
					cmdResult.CommandResult = BXCommandResultType.Ok;
				}
			}
			catch (Exception ex)
			{
				cmdResult.Exception = ex;
				cmdResult.ExceptionMessage = "Unknown error";
			}
		}

		private static void CheckSet(string key, string field, SqlDbType type, BXParamsBag<object> p, BXSqlCommand cmd, StringBuilder set)
		{
			object valueBoxed;
			if (!p.TryGetValue(key, out valueBoxed))
				return;
			if (valueBoxed == null)
				return;
			if (set.Length != 0)
				set.Append(", ");
			set.Append(field);
			set.Append(" = @");
			set.Append(field);
			cmd.AddParameter("@" + field, type, valueBoxed);
		}

		private static void CheckWhere(string key, SqlDbType type, BXParamsBag<object> p, BXSqlCommand cmd, StringBuilder where)
		{
			object valueBoxed;
			if (!p.TryGetValue(key, out valueBoxed))
				return;
			string value = (valueBoxed == null) ? null : valueBoxed.ToString();
			if (valueBoxed == null)
				return;
			if (where.Length != 0)
				where.Append(" AND ");
			where.Append(key);
			where.Append(" = @where_");
			where.Append(key);
			cmd.AddParameter("@where_" + key, type, valueBoxed);
		}

		/// <summary>
		/// Rebuilds the "Nordenex.Search.ProvideURL" listeners for the saved page: every listener
		/// for this site and path (compared case-insensitively) is removed, then one is added per
		/// component whose DisplaySearchResults evaluates to true, carrying all of that component's
		/// attributes as listener parameters. e.Update stores the new list; missing "path", "site"
		/// or "page" values throw to the caller.
		/// </summary>
		private static void OnAfterPageSave(BXCommand cmd)
		{
			string path = BXPath.NormalizePath(
				(string)((BXParamsBag<object>)cmd.Parameters)["path"]);
			BXSite site = (BXSite)((BXParamsBag<object>)cmd.Parameters)["site"];
			BXPageProxy pageProxy = (BXPageProxy)((BXParamsBag<object>)cmd.Parameters)["page"];

			BXComponentEvent e = BXComponentEventManager.GetByMessage("Nordenex.Search.ProvideURL");
			e.Listeners.RemoveAll(
				match => match.SiteId.Equals(site.Id, StringComparison.InvariantCultureIgnoreCase) 
				  && match.Path.Equals(path, StringComparison.InvariantCultureIgnoreCase));

			BXDynamicExpressionCalculator calc = new BXDynamicExpressionCalculator();
			// The calculator evaluates DisplaySearchResults expressions in the context of the
			// decoded id of the saved page's site.
			calc.SiteId = ((BXEntity)site).TextEncoder.Decode(site.Id);

			foreach (BXComponentProxy cmp in pageProxy.Components.Values)
			{
				if (BXStringUtility.ToBool(calc.Calculate(cmp.Attributes.GetString("DisplaySearchResults"))))
				{
					BXComponentEventListener el = new BXComponentEventListener(site.Id, path, cmp.Attributes["ComponentName"]);
					foreach (KeyValuePair<string, string> p in cmp.Attributes)
						el.Parameters.Add(p.Key, p.Value);
					e.Listeners.Add(el);
				}
			}

			e.Update();
		}

		private static void OnSiteAfterDelete(BXCommand command)
		{
			// Removes the deleted site from stored content; this message uses the keys "ID" and
			// "Transaction", not "sqlTransaction".
			BXSearchContentManager.ClearSites(
				new string[] { ((BXParamsBag<object>)command.Parameters).GetString("ID") },
				((BXParamsBag<object>)command.Parameters).Get<BXSqlTransaction>("Transaction")
				);
		}

		private static void FileAuthorizationStateChanged(BXCommand command)
		{
			SortedDictionary<string, BXParamsBag<Dictionary<int, bool>>> AuthorizationState
				= BXFileAuthorizationManager.BuildAuthorizationState();

			RebuildContentFileRoles(AuthorizationState);
		}

		/// <summary>
		/// Replaces all of b_Search_ContentFileRoles inside one new transaction: it deletes every
		/// row, then for each record with a filePermission computes a role set from the
		/// authorization state and inserts one row per role. State entries are visited in sorted
		/// key order, so a later matching entry overrides an earlier one. Example: "/" allows role
		/// 2 and "/docs" denies it, both matching "/docs/a.aspx"; 2 is added then removed, and no
		/// row is written.
		/// </summary>
		private static void RebuildContentFileRoles(SortedDictionary<string, BXParamsBag<Dictionary<int, bool>>> state)
		{
			List<int> roles = new List<int>();
			StringBuilder rolesString = new StringBuilder();

			using (BXSqlTransaction trans = new BXSqlTransaction())
			{
				using (BXSqlCommand clearCommand = new BXSqlCommand("DELETE FROM b_Search_ContentFileRoles").InTransaction(trans))
				{
					clearCommand.ExecuteNonQuery();
				}

				BXFormFilter filter = new BXFormFilter(
					new BXFormFilterItem("filePermission", null, BXSqlFilterOperators.NotEqual)
				);
				foreach (BXSearchContent record in BXSearchContentManager.Enumerate(filter, null, new string[] { "id", "filePermission" }, null))
				{
					string path = record.FilePermission;
					// Executable files are checked against the "ReadExecutable" access list and
					// all others against "ReadNonExecutable".
					string access = (BXFileInfo.GetFileType(path) & BXFileType.Executable) != 0 ? "ReadExecutable" : "ReadNonExecutable";

					foreach (KeyValuePair<string, BXParamsBag<Dictionary<int, bool>>> node in state)
					{
						if (BXPathComparer.IsSubDir(node.Key, path))
						{
							Dictionary<int, bool> accessList;
							if (node.Value.TryGetValue(access, out accessList))
							{
								foreach (KeyValuePair<int, bool> ace in accessList)
								{
									// roles stays sorted so BinarySearch works, and ~index is the
									// insertion point. Example: roles [1,5], allow 3: BinarySearch
									// returns ~1, insertion at 1 gives [1,3,5].
									int index = roles.BinarySearch(ace.Key);
									if (ace.Value)
									{
										if (index < 0)
											roles.Insert(~index, ace.Key);
									}
									else
									{
										if (index >= 0)
											roles.RemoveAt(index);
									}
								}
							}
						}
					}

					if(roles.Count != 0)
					{
						foreach (int role in roles)
						{
							if (rolesString.Length != 0)
								rolesString.Append(',');
							rolesString.Append(role);
						}
						// The IN list holds only integer role ids; selecting from b_Roles keeps
						// ids that exist there, so roles missing from b_Roles produce no rows.
						using (BXSqlCommand addCommand = new BXSqlCommand(string.Format(
							"INSERT INTO b_Search_ContentFileRoles SELECT @contentId, id FROM b_Roles WHERE ID IN ({0})",
							rolesString
							)).InTransaction(trans))
						{
							addCommand.PushParam("@contentId", SqlDbType.Int, record.Id);
							addCommand.ExecuteNonQuery();
						}
						// Both buffers are reset per record so the next record starts with an
						// empty role set; when Count is 0 they are already empty.
						roles.Clear();
						rolesString.Length = 0;
					}
				}

				// The delete and all inserts share this transaction, which is committed only after
				// every record is processed.
				trans.Commit();
			}
		}

		private static void FullReindex(BXCommand command)
		{
			// "reindexFromStart" defaults to false when not supplied.
			BXSearchContentIndexer.Start(command.Parameters.Get<bool>("reindexFromStart", false));
		}

		private static void StopReindex(BXCommand command)
		{
			BXSearchContentIndexer.Stop();
		}

		/// <summary>
		/// Deletes content matching equality filters built from moduleId, itemGroup, itemId,
		/// updateSessionId and param1/param2, plus any items from "filter", limited by "sites". The
		/// Changed result carries whatever Delete returns, and exceptions are not caught here.
		/// </summary>
		private static void DeleteContent(BXCommand command)
		{
			BXParamsBag<object> prms = command.Parameters;
			BXFormFilter filters = new BXFormFilter();

			if (prms.ContainsKey("moduleId"))
				filters.Add(new BXFormFilterItem("moduleId", prms.GetString("moduleId")));
			if (prms.ContainsKey("itemGroup"))
				filters.Add(new BXFormFilterItem("itemGroup", prms.GetString("itemGroup")));
			if (prms.ContainsKey("itemId"))
				filters.Add(new BXFormFilterItem("itemId", prms.GetString("itemId")));
			if (prms.ContainsKey("updateSessionId"))
				filters.Add(new BXFormFilterItem("updateSessionId", prms.GetInt("updateSessionId")));

			BXFormFilter filter = prms.Get<BXFormFilter>("filter");
			if (filter != null)
				foreach (BXFormFilterItem item in filter)
					filters.Add(item);

			string[] paramArr = new string[2];
			object p;
			int j = 0;
			for (int i = 0; i < 2; i++)
			{
				if (prms.TryGetValue("param" + (i + 1).ToString(), out p))
				{
					paramArr[i] = (p == null) ? null : p.ToString();
					j = i + 1;
				}
			}
			// Same gap rule as in IndexContent: only "param2" given also adds a param1 = null
			// condition.
			for (int i = 0; i < j; i++)
				filters.Add(new BXFormFilterItem("param" + (i + 1).ToString(), paramArr[i]));

			command.AddCommandResult(typeof(BXSearchController).FullName,
				new BXCommandResult(BXCommandResultType.Changed, BXSearchContentManager.Delete(
					filters,
					prms.Get<IEnumerable<string>>("sites"),
					prms.Get<BXSqlTransaction>("sqlTransaction")
					)));
		}

		/// <summary>
		/// Returns the caller's original tag spellings whose normalized form is still of Unknown
		/// status. A null "tags" gives Unchanged with null; no normalized tags or no unknown tags
		/// give Changed with null.
		/// </summary>
		private static void GetInvalidTags(BXCommand command)
		{
			BXParamsBag<object> prms = command.Parameters;
			IEnumerable<string> tags = prms.Get<IEnumerable<string>>("tags");
			if (tags == null)
			{
				command.AddCommandResult(typeof(BXSearchController).FullName,
					new BXCommandResult(BXCommandResultType.Unchanged, null));
				return;
			}

			List<string> tagStringList = new List<string>(tags);
			List<string> normalizedTags = new List<string>();
			BXSearchContent.ProcessTags(tagStringList, normalizedTags);
			if (normalizedTags.Count == 0)
			{
				command.AddCommandResult(typeof(BXSearchController).FullName,
					new BXCommandResult(BXCommandResultType.Changed, null));
				return;
			}

			BXContentTagCollection unknownTags = BXContentTag.GetInvalidTags(normalizedTags, BXContentTagStatus.Unknown,
				BXTextEncoder.EmptyTextEncoder, prms.Get<BXSqlTransaction>("sqlTransaction"));

			if (unknownTags.Count == 0)
			{
				command.AddCommandResult(typeof(BXSearchController).FullName,
					new BXCommandResult(BXCommandResultType.Changed, null));
				return;
			}

			List<string> result = new List<string>();

			foreach (string tag in tagStringList)
			{
				// Each original tag is normalized again and compared by name, so two spellings
				// that normalize to the same unknown tag are both returned.
				if (unknownTags.Exists(input => input.Name == BXContentTag.NormalizeTag(tag)))
				{
					result.Add(tag);
				}
			}

			command.AddCommandResult(typeof(BXSearchController).FullName,
				new BXCommandResult(BXCommandResultType.Changed, result));
		}

		#region IBXMessageReceiver Members

		/// <summary>
		/// The action is lowercased with the invariant culture before matching, so message names
		/// match regardless of case; an unmatched action does nothing and adds no result.
		/// </summary>
		void IBXMessageReceiver.ReceiveMessage(BXCommand command)
		{
			switch (command.Action.ToLowerInvariant())
			{
				case "nordenex.search.indexcontent":
					IndexContent(command);
					break;

				case "nordenex.main.onaftersavepage":
					OnAfterPageSave(command);
					break;

				case "nordenex.main.site.onafterdelete":
					OnSiteAfterDelete(command);
					break;

				case "nordenex.security.fileauthorizationstatechanged":
					FileAuthorizationStateChanged(command);
					break;

				case "nordenex.search.fullreindex":
					FullReindex(command);
					break;

				case "nordenex.search.stopreindex":
					StopReindex(command);
					break;

				case "nordenex.search.deletecontent":
					DeleteContent(command);
					break;

				case "nordenex.search.updatecontentparameters":
					UpdateContentParameters(command);
					break;

				case "nordenex.search.getinvalidtags":
					GetInvalidTags(command);
					break;

				case "nordenex.search.hascontent":
					HasContent(command);
					break;
			}
		}

		#endregion
	}
}
