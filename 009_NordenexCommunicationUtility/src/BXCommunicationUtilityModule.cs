/*
 * Connects the communication utility to the host's module system. A static configuration class
 * supplies the module id, resource path, localized name and description, and the one mail event
 * type name. The module class receives broadcast commands whose action names match its listener
 * attributes and sends each one to a handler. The handlers add voting admin menu items when the
 * current principal may operate "RatingVotingAdminManagement", register mail event types, delete
 * the private-message user record before a user is deleted, and return the rating voting provider
 * as a profile extension. Localized text goes through GetMessage overloads.
 */
namespace Nordenex.CommunicationUtility
{
	using System;
	using System.IO;
	using System.Collections.Generic;
	using System.Data.SqlTypes;
	using Nordenex;
	using Nordenex.CommunicationUtility;
	using Nordenex.Configuration;
	using Nordenex.DataLayer;
	using Nordenex.Modules;
	using Nordenex.Security;
	using Nordenex.Services;
	
	public static class BXCommunicationUtilityModuleConfiguration
	{
		internal const string ConstantId = "CommunicationUtility";
		public static readonly string Id = ConstantId;
		/// <summary>
		/// Static fields initialize in textual order, so Id is already set when the module path is
		/// computed from it.
		/// </summary>
		public static readonly string Path = BXConfigurationUtility.GetModulePath(Id);
		
		public static string Name { get { return BXCommunicationUtilityModule.GetMessage("Module.Name"); } }
		public static string Description { get { return BXCommunicationUtilityModule.GetMessage("Module.Description"); } }

		/// <summary>
		/// Returns a fresh array on each call. OnCreateEventTypes turns each name into a mail event
		/// type, deriving its resource keys and event name from it.
		/// </summary>
		public static string[] GetEventTypes()
		{
			return new string[]
			{
				"PrivateMessagesNewMessage"
			};
		}
	}

	/// <summary>
	/// Each attribute subscribes the module to one named event; ReceiveMessage matches the same
	/// names in lowercase.
	/// </summary>
	[BXModuleAsEventListener("Nordenex.Security.OnBeforeDeleteUser", BXCommunicationUtilityModuleConfiguration.ConstantId)]
	[BXModuleAsEventListener("Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu", BXCommunicationUtilityModuleConfiguration.ConstantId)]
	[BXModuleAsEventListener("Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes", BXCommunicationUtilityModuleConfiguration.ConstantId)]
	[BXModuleAsEventListener("Nordenex.Main.User.GetProfileExtensionProviders", BXCommunicationUtilityModuleConfiguration.ConstantId)]
	public class BXCommunicationUtilityModule : BXModule
	{
		public override string ModuleId
		{
			get { return BXCommunicationUtilityModuleConfiguration.Id; }
		}

		public override string Name
		{
			get
			{
				return BXCommunicationUtilityModuleConfiguration.Name;
			}
		}

		public override string Description
		{
			get { return BXCommunicationUtilityModuleConfiguration.Description; }
		}

		public override void ReceiveMessage(BXCommand command)
		{
			// The action is lowercased, so every case label must be all lowercase; an unmatched
			// action adds no result to the command.
			switch (command.Action.ToLowerInvariant())
			{
				case "nordenex.modules.bxsystemevents.registermaileventtypes":
					this.OnCreateEventTypes(command);
					break;
				case "nordenex.security.onbeforedeleteuser":
					this.OnBeforeDeleteUser(command);
					break;
				case "nordenex.main.user.getprofileextensionproviders":
					// Results are keyed by the module's full type name, as in the other handlers.
					command.AddCommandResult(
						this.GetType().FullName,
						new BXCommandResult(BXCommandResultType.Ok, Rating.BXUserProfileRatingVotingProvider.Instance));
					break;
				case "nordenex.modules.bxadminmenumanager.onbuildadminmenu":
					this.OnBuildAdminMenu(command);
					break;
			}
		}

		#region Handlers
		private void OnBuildAdminMenu(BXCommand command)
		{
			// When the permission check fails this collection stays empty, yet it is still
			// returned as an Ok result.
			BXAdminMenuItemCollection items = new BXAdminMenuItemCollection();

			// Voting admin section
			if ((System.Web.HttpContext.Current.User as BXPrincipal).IsCanOperate("RatingVotingAdminManagement"))
			{
				// Shared by the root item and the list item, so opening the section lands on the
				// voting list.
				string rootUrl = "/nordenex/admin/VotingList.aspx";

				BXAdminMenuItem votingRoot = new BXAdminMenuItem("menu_voting", GetMessage("AdminMenuItem.VotingTitle"), rootUrl, "global_menu_services");
				votingRoot.ModuleId = ModuleId;
				votingRoot.Icon = "voting_menu_icon";
				votingRoot.PageIcon = "voting_title_icon";
				items.Add(votingRoot);

				// "menu_voting" is the id of votingRoot above, which makes this a child of that
				// section.
				BXAdminMenuItem votingListItem = new BXAdminMenuItem(
					"menu_voting_list",
					GetMessage("AdminMenuItem.VotingListTitle"),
					rootUrl,
					"menu_voting",
					new[] { "/nordenex/admin/VotingView.aspx" },
					10,
					false,
					ModuleId);
				items.Add(votingListItem);

				BXAdminMenuItem votingVoteListItem = new BXAdminMenuItem(
					"menu_vote_list",
					GetMessage("AdminMenuItem.VoteListTitle"),
					"/nordenex/admin/VoteList.aspx",
					"menu_voting",
					new[] { "/nordenex/admin/VoteEdit.aspx" },
					15,
					false,
					ModuleId);
				items.Add(votingVoteListItem);
			}

			command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Ok, items));
		}

		private void OnBeforeDeleteUser(BXCommand command)
		{
			// A missing parameter yields 0, so no lookup or delete happens for absent or
			// non-positive ids.
			int userId = command.Parameters.GetInt("UserId", 0);
			if (userId > 0)
			{
				BXPrivateMessageUser msgUser = BXPrivateMessageUser.GetById(userId);
				if (msgUser != null)
					msgUser.Delete();
			}
		}

		private void OnCreateEventTypes(BXCommand command)
		{
			foreach (var et in BXCommunicationUtilityModuleConfiguration.GetEventTypes())
			{
				// For "PrivateMessagesNewMessage" this registers NameLid
				// "EventType.PrivateMessagesNewMessage.Name" and the event
				// "Nordenex.CommunicationUtility.PrivateMessagesNewMessage".
				BXMailEventTypeManager.Register(new BXMailEventType(et)
				{
					ModuleId = BXCommunicationUtilityModuleConfiguration.ConstantId,
					NameLid = "EventType." + et + ".Name",
					DescriptionLid = "EventType." + et + ".Description",
					Events =
					{
						"Nordenex.CommunicationUtility." + et
					}
				});
			}

			command.AddCommandResult(this.GetType().FullName, new BXCommandResult(BXCommandResultType.Ok));
		}

		public override BXModuleInstaller GetInstaller()
		{
			return new BXCommunicationUtilityModuleInstaller(this);
		}
		#endregion

		/// <summary>
		/// The three shorter overloads fill in a null file and/or encode=false and delegate to the
		/// four-argument form.
		/// </summary>
		public static string GetMessage(string key)
		{
			return GetMessage(null, key, false);
		}

		public static string GetMessage(string key, bool encode)
		{
			return GetMessage(null, key, encode);
		}

		public static string GetMessage(string file, string key)
		{
			return GetMessage(file, key, false);
		}

		public static string GetMessage(string file, string key, bool encode)
		{
			// An empty key is rejected with ArgumentNullException as well as a null one.
			if (string.IsNullOrEmpty(key))
				throw new ArgumentNullException("key");

			// A null or empty file reads module-wide messages by module id; otherwise the file
			// name is appended to the module path.
			string result = string.IsNullOrEmpty(file) ?
				BXLoc.GetModuleMessage(BXCommunicationUtilityModuleConfiguration.Id, key) :
				BXLoc.GetMessage(BXCommunicationUtilityModuleConfiguration.Path + file, key);

			if (encode)
				result = System.Web.HttpUtility.HtmlEncode(result);

			return result;
		}
	}
}
