using System.Collections.Generic;
using System.Web;

using Nordenex.Configuration;
using Nordenex.Services;

namespace Nordenex.Forum
{
	#region Конфигурация модуля

	public static class BXForumModuleConfiguration
	{
		internal const string ConstantId = "forum";
		/// <summary>
		/// Search asks for filters under this event name. The handler matches its lower-cased form
		/// in ReceiveMessage.
		/// </summary>
		internal const string ConstantEventNameSearchProvideFilter = "Nordenex.Search.ProvideFilter";

		public static readonly string Id = ConstantId;

		public static readonly string TopicCustomFieldEntityId = "ForumTopic";

		public static readonly string PostCustomFieldEntityId = "ForumPost";

		/// <summary>
		/// Resolved once when the type is first used. Later changes to the module's configured path
		/// are not picked up.
		/// </summary>
		public static readonly string Path = BXConfigurationUtility.GetModulePath(BXForumModuleConfiguration.Id);

		public static string Name { get { return BXForumModule.GetMessage("Module.Name"); } }
		public static string Description { get { return BXForumModule.GetMessage("Module.Description"); } }

		/// <summary>
		/// Each name returned here is registered as a mail event type by OnCreateEventTypes. The
		/// name also builds its localisation keys and the "Nordenex.Forum." event name, so renaming
		/// one changes all of them.
		/// </summary>
		public static IEnumerable<string> GetEventTypes()
		{
			return new string[]{
					"ForumNewPost",
				};
		}
	}
	#endregion
}
