/*
 * Keeps a static map from message names to component listeners, loads it from the
 * b_ComponentEvents table when the class is first used, and keeps it in step with that table.
 * ProcessCommand looks up the listeners for a command's action and runs the component of each
 * listener on the matching site with its stored parameters. GetList and Count query the table
 * directly, with an optional filter and sort, while GetByMessage reads only the map. Update,
 * Delete and Clear change the table and then reload or drop the matching map entries. RefreshPages
 * removes stale listeners, then sends save-page commands for each .aspx page outside the excluded
 * folders.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Nordenex.DataTypes;
using Nordenex.DataLayer;
using Nordenex.UI;
using Nordenex.Components;
using Nordenex.IO;
using System.Web;
using System.IO;
using System.Web.Hosting;

namespace Nordenex.Modules
{
	#region predsignature
	public static class BXComponentEventManager
	{
		/// <summary>
		/// Column names and SQL types of b_ComponentEvents. Filter keys and sort keys are checked
		/// against it, and CreateParameter takes parameter types from it.
		/// </summary>
		internal static BXParamsBag<BXFieldDescription> schema = InitSchema();

		/// <summary>
		/// Cached listeners per message, read by ProcessCommand and GetByMessage and rewritten by
		/// Load, Update, Delete and Clear.
		/// </summary>
		internal static BXParamsBag<List<BXComponentEventListener>> innerStorage =
			new BXParamsBag<List<BXComponentEventListener>>();

		static BXComponentEventManager()
		{
			// Runs after the field initializers, so schema and innerStorage exist before Load
			// fills the map; an exception here surfaces as TypeInitializationException.
			Load();
		}

		//–––––––––––––––– Helpers

		private static BXParamsBag<BXFieldDescription> InitSchema()
		{
			return new BXParamsBag<BXFieldDescription>
			{
				{ "message", new BXFieldDescription("message", SqlDbType.NVarChar) },
				{ "siteId", new BXFieldDescription("siteId", SqlDbType.VarChar) },
				{ "path", new BXFieldDescription("path", SqlDbType.NVarChar) },
				{ "componentName", new BXFieldDescription("componentName", SqlDbType.VarChar) },
				{ "parameters", new BXFieldDescription("parameters", SqlDbType.NVarChar) }
			};
		}

		private static SqlParameter CreateParameter(BXSqlCommand cmd, string name, object value)
		{
			// An existing @name parameter is reused, which lets the insert loop in Update change
			// values between executions; on reuse the value is assigned as given, without the
			// null-to-DBNull step.
			SqlParameter par;
			if (cmd.Parameters.Contains("@" + name))
			{
				par = cmd.Parameters["@" + name];
				par.Value = value;
				return par;
			}

			// Names in schema get their declared SQL type and null becomes DBNull; for any other
			// name, SqlParameter infers the type from the value.
			if (schema.ContainsKey(name))
			{
				par = new SqlParameter("@" + name, schema[name].fieldType);
				par.Value = value ?? DBNull.Value;
			}
			else
				par = new SqlParameter("@" + name, value);

			return cmd.Parameters.Add(par);
		}

		private static BXSqlCommand MakeGetListCommand(BXFormFilter filter, BXOrderBy_old sortOrder, BXQueryParams queryParams)
		{
			BXSqlCommand cmd = new BXSqlCommand();

			// With empty where and order parts the text is just select * from b_ComponentEvents
			// followed by spaces.
			string commandText = "select	{0} from {1} {2} {3}";

			string selectSet = "*";
			string tableName = "b_ComponentEvents";
			string wherePart = MakeWherePart(filter, cmd);
			string orderByPart = string.Empty;
			if (sortOrder != null)
			{
				string orderBy = BXDatabaseHelper.GetOrderBy(sortOrder, schema);
				if (!string.IsNullOrEmpty(orderBy))
					orderByPart = string.Format("ORDER BY {0}", orderBy);
			}

			cmd.CommandText = string.Format(
				commandText,
				selectSet,
				tableName,
				wherePart,
				orderByPart);

			return cmd;
		}

		private static string MakeWherePart(BXFormFilter filter, BXSqlCommand cmd)
		{
			// Filter items whose names are missing from schema are dropped and the rest are joined
			// with AND. Their parameters are added to cmd together with the clause, and an empty
			// string comes back when the filter is null or gives no condition.
			string wherePart = string.Empty;

			if (filter != null)
			{
				SqlDbType fieldType;
				BXSqlFilterCollection collection = new BXSqlFilterCollection();
				foreach (BXFormFilterItem item in filter)
				{
					if (schema.ContainsKey(item.filterName))
					{
						fieldType = schema[item.filterName].fieldType;
						collection.Add(new BXSqlFilter(item.filterName, item.filterOperator, item.filterValue, fieldType));
					}
				}

				BXSqlFilterAnd sqlFilter = new BXSqlFilterAnd(collection);

				string str = sqlFilter.FilterString;
				if (!string.IsNullOrEmpty(str))
				{
					wherePart = string.Format("WHERE {0}", str);
					foreach (SqlParameter par in sqlFilter.FilterParameter)
						cmd.Parameters.Add(par);
				}
			}

			return wherePart;
		}

		private static void LoadFromDataReader(BXSqlDataReader data)
		{
			// Only appends rows, grouped by message, and never clears the map, so callers clear or
			// remove entries first to avoid duplicate listeners.
			while (data.Read())
			{
				string message;

				message = data.ValueRaw<string>("message");
				if (!innerStorage.ContainsKey(message))
					innerStorage.Add(message, new List<BXComponentEventListener>());

				BXComponentEventListener item = new BXComponentEventListener(
					data.ValueRaw<string>("siteId"),
					data.ValueRaw<string>("path"),
					data.ValueRaw<string>("componentName"));
				// The parameters column holds text that BXParamsBag parses; Update writes it back
				// with Parameters.ToString().
				item.parameters = new BXParamsBag<string>(data.ValueRaw<string>("parameters"));

				innerStorage[message].Add(item);
			}
		}

		//–––––––––––––––– /Helpers

		//–––––––––––––––– Message processor
		internal static void ProcessCommand(BXCommand cmd)
		{
			List<BXComponentEventListener> listeners;
			// A command whose action has no cached listeners returns at once.
			if (!innerStorage.TryGetValue<List<BXComponentEventListener>>(cmd.Action, out listeners))
				return;

			string siteId = cmd.SiteId;
			// Without a site on the command, the current site is used; if BXSite.Current throws or
			// is null, the empty id matches only listeners stored with an empty siteId.
			if (siteId == null)
			{
				BXSite currentSite = null;
				try
				{
					currentSite = BXSite.Current;
				}
				catch
				{
				}
				siteId = (currentSite == null) ? string.Empty : currentSite.TextEncoder.Decode(currentSite.Id);
			}

			// Stored parameter values are evaluated on every call with this calculator, set to the
			// resolved site id.
			BXDynamicExpressionCalculator calc = new BXDynamicExpressionCalculator();
			calc.SiteId = siteId;

			BXComponent component;
			foreach (BXComponentEventListener item in innerStorage[cmd.Action])
			{
				if (String.Equals(siteId, item.SiteId, StringComparison.OrdinalIgnoreCase))
				{
					// The instance is disposed in finally even if ProcessMessage throws; a null
					// instance is skipped.
					component = item.GetComponentInstance();
					try
					{
						if (component == null)
							continue;

						// Parameters are rebuilt from the listener's stored values, and @site is
						// written last so it overrides any stored @site.
						component.Parameters.Clear();
						foreach (var kvp in item.Parameters)
							component.Parameters.Add(kvp.Key, calc.Calculate(kvp.Value));
						component.Parameters["@site"] = siteId;
						component.ProcessMessage(cmd, false, BXPath.ToVirtualRelativePath(item.Path));
					}
					finally
					{
						if (component != null)
							component.Dispose();
					}
				}
			}
		}
		//–––––––––––––––– /Message processors

		public static void Load()
		{
			// Clearing first makes this a full reload, since LoadFromDataReader only appends.
			innerStorage.Clear();
			using (BXSqlCommand cmd = new BXSqlCommand("SELECT * FROM b_ComponentEvents"))
			using (BXSqlDataReader data = cmd.ExecuteReader())
				LoadFromDataReader(data);
		}

		public static BXComponentEventCollection GetList()
		{
			return GetList(null, null, null);
		}

		public static BXComponentEventCollection GetList(BXFormFilter filter)
		{
			return GetList(filter, null, null);
		}

		public static BXComponentEventCollection GetList(BXFormFilter filter, BXOrderBy_old sortOrder)
		{
			return GetList(filter, sortOrder, null);
		}

		public static BXComponentEventCollection GetList(BXFormFilter filter, BXOrderBy_old sortOrder, BXQueryParams queryParams)
		{
			// Reads the table, not the cache, and builds one BXComponentEvent per message; the
			// filter is kept on each event, and Update later uses it to choose the rows to delete.
			BXParamsBag<BXComponentEvent> result = new BXParamsBag<BXComponentEvent>();

			using (BXSqlCommand cmd = MakeGetListCommand(filter, sortOrder, queryParams))
			using (BXSqlDataReader data = cmd.ExecuteReader())
			{
				while (data.Read())
				{
					string message;

					message = data.ValueRaw<string>("message");
					if (!result.ContainsKey(message))
						result.Add(message, new BXComponentEvent(message, filter));

					BXComponentEventListener item = new BXComponentEventListener(
						data.ValueRaw<string>("siteId"),
						data.ValueRaw<string>("path"),
						data.ValueRaw<string>("componentName"));
					item.parameters = new BXParamsBag<string>(data.ValueRaw<string>("parameters"));

					result[message].Listeners.Add(item);
				}
			}

			return new BXComponentEventCollection(result.Values);
		}

		public static BXComponentEvent GetByMessage(string message)
		{
			// Built from the cache, not the database; each listener is added through Clone, and an
			// unknown message gives an event with no listeners.
			BXComponentEvent result = new BXComponentEvent(message, null);
			if (innerStorage.ContainsKey(message))
			{
				foreach (BXComponentEventListener l in innerStorage[message])
					result.Listeners.Add(l.Clone());
			}
			return result;
		}

		public static void Update(BXComponentEvent item)
		{
			// Deletes the rows matched by item.filter and inserts one row per listener inside one
			// transaction, then reloads only this message into the cache.
			using (BXSqlTransaction transaction = new BXSqlTransaction())
			{
				using (BXSqlCommand cmd = new BXSqlCommand().InTransaction(transaction))
				{
					cmd.CommandText = "DELETE FROM b_ComponentEvents " + MakeWherePart(item.filter, cmd);
					cmd.ExecuteNonQuery();
				}

				using (BXSqlCommand cmd = new BXSqlCommand().InTransaction(transaction))
				{
					cmd.CommandText = "INSERT INTO b_ComponentEvents (message, siteId, path, componentName, parameters) VALUES (@message, @siteId, @path, @componentName, @parameters)";

					// message is set once; the loop reuses the same command and changes the other
					// four values before each insert.
					CreateParameter(cmd, "message", item.Message);

					foreach (BXComponentEventListener l in item.Listeners)
					{
						CreateParameter(cmd, "siteId", l.SiteId);
						CreateParameter(cmd, "path", l.Path);
						CreateParameter(cmd, "componentName", l.ComponentName);
						CreateParameter(cmd, "parameters", l.Parameters.ToString());

						cmd.ExecuteNonQuery();
					}
				}

				transaction.Commit();
			}

			// The cache entry is rebuilt after the commit, from a new query limited to this
			// message.
			innerStorage.Remove(item.Message);
			using (BXSqlCommand cmd = new BXSqlCommand("SELECT * FROM b_ComponentEvents WHERE message = @message"))
			{
				CreateParameter(cmd, "message", item.Message);
				using (BXSqlDataReader data = cmd.ExecuteReader())
					LoadFromDataReader(data);
			}
		}

		public static int Delete(string message)
		{
			int result;
			// Returns the number of rows deleted; the cache entry is dropped even when no row
			// matched.
			using (BXSqlCommand cmd = new BXSqlCommand("DELETE FROM b_ComponentEvents WHERE message = @message"))
			{
				CreateParameter(cmd, "message", message);
				result = cmd.ExecuteNonQuery();
			}

			if (innerStorage.ContainsKey(message))
				innerStorage.Remove(message);

			return result;
		}

		public static int Clear()
		{
			int result;
			using (BXSqlCommand cmd = new BXSqlCommand("DELETE FROM b_ComponentEvents"))
				result = cmd.ExecuteNonQuery();

			innerStorage.Clear();

			return result;
		}

		public static int Count()
		{
			return Count(null);
		}

		public static int Count(BXFormFilter filter)
		{
			using (BXSqlCommand cmd = new BXSqlCommand())
			{
				// Counts distinct messages, which matches the number of events GetList returns for
				// the same filter; COUNT yields an int, so the cast unboxes it.
				cmd.CommandText = "SELECT COUNT(DISTINCT message) FROM b_ComponentEvents " + MakeWherePart(filter, cmd);
				return (int)cmd.ExecuteScalar();
			}
		}

		//–––––––––––––––– Auto update
		
		private static void RefreshDirectory(string appRelativePath, DirectoryInfo dir, string siteId, string[] exceptions)
		{
			// Exceptions are app-relative folder paths with a trailing slash, compared
			// case-insensitively; a match skips that folder and everything below it.
			foreach (string item in exceptions)
			{
				if (String.Equals(appRelativePath, item, StringComparison.InvariantCultureIgnoreCase))
					return;
			}

			if (!String.IsNullOrEmpty(siteId))
			{
				// With a site id given, folders whose resolved site differs are skipped along with
				// their subfolders; this reads the host of the current HTTP request, so a request
				// context is needed.
				BXSite currSite = BXSite.GetCurrentSite(appRelativePath, HttpContext.Current.Request.Url.Host);
				if (!String.Equals(siteId, currSite.TextEncoder.Decode(currSite.Id), StringComparison.OrdinalIgnoreCase))
					return;
			}

			String physicalPath;
			List<BXSite> sites;
			BXSite site;
			BXPageProxy page;
			foreach (FileInfo item in dir.GetFiles("*.aspx"))
			{
				physicalPath = VirtualPathUtility.Combine(appRelativePath, item.Name);
				sites = BXSite.GetSitesForPath(physicalPath);
				// Pages not mapped to any site fall back to the default site.
				site = (sites.Count > 0) ? sites[0] : BXSite.DefaultSite;
				page = BXParser.ParsePage(physicalPath, ComponentUnserializationMode.Default);

				// Each page raises OnSavePage and then OnAfterSavePage with the same path, site
				// and parsed page.
				new BXCommand("Nordenex.Main.OnSavePage")
					.AddP("path", physicalPath)
					.AddP("site", site)
					.AddP("page", page)
					.Send();
				new BXCommand("Nordenex.Main.OnAfterSavePage")
					.AddP("path", physicalPath)
					.AddP("site", site)
					.AddP("page", page)
					.Send();
			}

			// Child paths are built by appending the folder name and a slash, the same form as the
			// exception entries, for example ~/upload/.
			foreach (DirectoryInfo item in dir.GetDirectories())
				RefreshDirectory(appRelativePath + item.Name + "/", item, siteId, exceptions);
		}

		public static void RefreshPages(string siteId)
		{
			// First removes each stored listener whose path belongs to a site matching its own
			// siteId, limited to siteId when one is given, then walks the pages and sends save
			// commands.
			foreach(BXComponentEvent ev in GetList())
			{
				int i, count = ev.Listeners.Count;

				// Очищаем пути к компонентам
				for (i = count - 1; i >= 0; i--)
				{
					// The loop runs backwards so that RemoveAt does not shift the indexes still to
					// be visited.
					BXComponentEventListener listener = ev.Listeners[i];
					List<BXSite> sites = BXSite.GetSitesForPath(listener.Path);
					if (sites.Exists(
						delegate(BXSite x)
						{
							return String.Equals(x.TextEncoder.Decode(x.Id), listener.SiteId, StringComparison.OrdinalIgnoreCase);
						}))
					{
						if (String.IsNullOrEmpty(siteId) || String.Equals(listener.SiteId, siteId, StringComparison.OrdinalIgnoreCase))
							ev.Listeners.RemoveAt(i);
					}
				}

				// Обновляем компонент
				if (ev.Listeners.Count == 0)
					Delete(ev.Message);
				else if (ev.Listeners.Count != count)
					ev.Update();
			}

			//Получить список папок сайта
			String startPoint = "~/";
			// If no site is found, the walk starts at the application root.
			BXSite site = BXSite.GetById(siteId);
			if (site != null)
				startPoint = site.DirectoryVirtualPath;

			// The root-level folders ~/nordenex/ and ~/upload/ are skipped with everything beneath
			// them.
			RefreshDirectory(
				startPoint,
				new DirectoryInfo(BXPath.MapPath(startPoint)),
				siteId,
				new String[] { "~/nordenex/", VirtualPathUtility.AppendTrailingSlash("~/upload") }
			);
		}
		//–––––––––––––––– /Auto update

	}
	#endregion
}
