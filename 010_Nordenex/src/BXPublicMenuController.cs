/*
 * Handles the page-saved message by rebuilding the menu-generation subscriptions tied to that
 * page. For each listener already registered for the same site and path, it clears the cached menu
 * that listener produced, then removes all of them. It then adds a new listener for every page
 * component whose GenerateMenu attribute evaluates true, clears that menu type's cache for the
 * page's directory, and calls Update once at the end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Nordenex.IO;
using Nordenex.UI;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Security;
using Nordenex.DataLayer;
using Nordenex.Configuration;
using Nordenex.Components;
using Nordenex.Services.Text;
using Nordenex.DataTypes;

namespace Nordenex
{
	/// <summary>
	/// The attribute subscribes this class to the page-save message; ReceiveMessage ignores every
	/// other action.
	/// </summary>
	[BXEventListener("Nordenex.Main.OnAfterSavePage")]
	class BXPublicMenuController : IBXMessageReceiver
	{
		#region IBXMessageReceiver Members

		void IBXMessageReceiver.ReceiveMessage(BXCommand command)
		{
			switch (command.Action)
			{
				case "Nordenex.Main.OnAfterSavePage":
					OnAfterPageSave(command);
					break;

				default:
					return;
			}
		}

		#endregion

		#region private

		static void OnAfterPageSave(BXCommand cmd)
		{
			string path = BXPath.NormalizePath((string)cmd.Parameters["path"]);
			BXSite site = (BXSite)cmd.Parameters["site"];
			BXPageProxy page = (BXPageProxy)cmd.Parameters["page"];

			//Удаление собственных событий и кешей меню
			BXComponentEvent eventMenu = BXComponentEventManager.GetByMessage("Nordenex.Main.GeneratePublicMenu");
			BXDynamicExpressionCalculator dyna = new BXDynamicExpressionCalculator();
			dyna.SiteId = site.TextEncoder.Decode(site.Id);

			foreach (BXComponentEventListener listener in eventMenu.Listeners)
			{
				if (listener.SiteId.Equals(site.Id, StringComparison.InvariantCultureIgnoreCase) &&
					listener.Path.Equals(path, StringComparison.InvariantCultureIgnoreCase))
				{
					BXParamsBag<string> parameters = listener.Parameters;
					// The menu type falls back to "left" when the expression yields null.
					string menuType = dyna.Calculate(parameters.GetString("GenerateMenuType")) ?? "left";

					string nextPath = null;

					// With SEF on, the cache path comes from SEFFolder, and if that key is absent
					// nothing is cleared; otherwise it is the page path, or its directory when the
					// page is a Default.aspx.
					if (BXStringUtility.ToBool(dyna.Calculate(parameters.GetString("EnableSEF"))))
					{
						if (parameters.ContainsKey("SEFFolder"))
						{
							nextPath = BXPath.Trim(dyna.Calculate(parameters["SEFFolder"]));
						}
					}
					else
					{
						nextPath = path;
						if (path.EndsWith("/Default.aspx", StringComparison.InvariantCultureIgnoreCase))
						{
							nextPath = BXPath.GetDirectory(path);
						}
					}

					if (!string.IsNullOrEmpty(nextPath))
					{
						// Exceptions from clearing are swallowed, so the loop goes on to the next
						// listener.
						try
						{
							BXPublicMenu.Menu.ClearMenu(site.Id, menuType, nextPath, true);
						}
						catch
						{
						}
					}
				}
			}

			//Удаляем старые субскрайберы для текущей страницы
			eventMenu.Listeners.RemoveAll(delegate(BXComponentEventListener match)
			{
				// This runs after the loop because that loop reads these listeners' parameters,
				// and removing inside a foreach over the same list would break it.
				return (match.SiteId.Equals(site.Id, StringComparison.InvariantCultureIgnoreCase) &&
					match.Path.Equals(path, StringComparison.InvariantCultureIgnoreCase));
			});

			foreach (BXComponentProxy component in page.Components.Values)
			{
				if (BXStringUtility.ToBool(dyna.Calculate(component.Attributes.GetString("GenerateMenu"))))
				{
					BXComponentEventListener listener = new BXComponentEventListener(
						site.Id, path, component.Attributes["ComponentName"]);

					// All attributes are copied so that a later save can read GenerateMenuType,
					// EnableSEF and SEFFolder back from the listener.
					foreach (KeyValuePair<string, string> item in component.Attributes)
					{
						listener.Parameters.Add(item.Key, item.Value);
					}
					eventMenu.Listeners.Add(listener);
					BXPublicMenu.Menu.ClearMenu(site.Id, dyna.Calculate(component.Attributes.GetString("GenerateMenuType")),
						BXPath.GetDirectory(path), true);
				}
			}
			eventMenu.Update();
		}

		#endregion
	}
}
