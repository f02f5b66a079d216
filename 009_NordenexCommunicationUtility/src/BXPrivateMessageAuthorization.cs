/*
 * Computes a fixed set of private-message permission flags for the current request's user, an
 * optional message and an optional topic, and exposes them as read-only properties. All flags are
 * set once, in the constructor. The principal comes from HttpContext.Current.User; if it is not a
 * BXPrincipal, every flag stays false. Flags named "This" combine a general operation check with
 * an ownership test against the currentUserId passed in, not an id taken from the principal.
 */
using System.Web;

using Nordenex.Security;

namespace Nordenex.CommunicationUtility {
	public class BXPrivateMessageAuthorization {
		private BXPrincipal principal;

		private int currentUserId;

		private bool canRead = false;
		private bool canCreateTopic = false;
		private bool canReply = false;
		private bool canEditThisMessage;
		private bool canEditMessage;
		private bool canEditTopic;
		private bool canEditThisTopic;
		private bool canManageFolders;
		private bool canReadThisTopic;
		private bool canReadThisMessage;
		private bool canEditOwnTopics;
		private bool canEditOwnMessages;
		private bool canDeleteOwnTopics;
		private bool canDeleteThisTopic;

		public BXPrivateMessageAuthorization(BXPrivateMessage message, BXPrivateMessageMapping topic, int currentUserId) {
			this.principal = HttpContext.Current.User as BXPrincipal;
			this.currentUserId = currentUserId;

			// Every other flag is computed only inside this block, so when read permission is
			// missing all flags keep their default false, CanManageFolders included.
			this.canRead = principal != null && principal.IsCanOperate("PMessagesRead");
			if (this.canRead) {
				this.canCreateTopic = principal != null && principal.IsCanOperate("PMessagesTopicCreate");
				this.canReply = principal != null && principal.IsCanOperate("PMessagesReply");

				canEditMessage = principal != null && principal.IsCanOperate("PMessagesMessageEdit");
				canEditTopic = principal != null && principal.IsCanOperate("PMessagesTopicEdit");

				// Editing a given topic is allowed by the general topic-edit operation, or for the
				// topic's starter (topic.Topic.StarterId) by the own-topic-edit operation; a null
				// topic or null topic.Topic leaves only the general right.
				canEditThisTopic = canEditTopic || (principal != null && topic != null && topic.Topic != null && topic.Topic.StarterId == currentUserId && principal.IsCanOperate("PMessagesOwnTopicEdit"));
				canEditThisMessage = canEditMessage || (principal != null && message != null && message.FromId == currentUserId && principal.IsCanOperate("PMessagesOwnMessageEdit"));

				canManageFolders = principal != null && principal.IsCanOperate("PMessagesFolderManage");

				// These two ownership flags involve no operation check: a message counts when its
				// FromId equals currentUserId, and a topic mapping counts when its UserId does.
				canReadThisMessage = message != null && message.FromId == currentUserId;

				canReadThisTopic = topic != null && topic.UserId == currentUserId;

				canEditOwnMessages = principal != null && principal.IsCanOperate("PMessagesOwnMessageEdit");
				canEditOwnTopics = principal != null && principal.IsCanOperate("PMessagesOwnTopicEdit");

				canDeleteOwnTopics = principal != null && principal.IsCanOperate("PMessagesOwnTopicDelete");
				// Ownership here is tested on the mapping's UserId rather than the starter id, and
				// no general delete operation grants it for other users' topics.
				canDeleteThisTopic = principal != null && principal.IsCanOperate("PMessagesOwnTopicDelete") && topic != null && topic.UserId == currentUserId;
			}
		}

		public bool CanEditOwnTopics {
			get { return canEditOwnTopics; }
		}
		public bool CanEditOwnMessages {
			get { return canEditOwnMessages; }
		}
		public bool CanReadThisTopic {
			get { return canReadThisTopic; }
		}
		public bool CanReadThisMessage {
			get { return canReadThisMessage; }
		}
		public bool CanRead {
			get { return canRead; }
		}
		public bool CanCreateTopic {
			get { return canCreateTopic; }
		}
		public bool CanReply {
			get { return canReply; }
		}
		public bool CanEditThisMessage {
			get { return canEditThisMessage; }
		}
		public bool CanEditMessage {
			get { return canEditMessage; }
		}
		public bool CanEditThisTopic {
			get { return canEditThisTopic; }
		}
		public bool CanEditTopic {
			get { return canEditTopic; }
		}
		public bool CanManageFolders {
			get { return canManageFolders; }
		}
		public bool CanDeleteOwnTopics {
			get { return canDeleteOwnTopics; }
		}
		public bool CanDeleteThisTopic {
			get { return canDeleteThisTopic; }
		}
	}
}
