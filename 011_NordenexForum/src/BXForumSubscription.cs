/*
 * Maps rows of b_ForumSubscription to an entity whose values live in the base class's store. The
 * Scheme's static constructor declares the columns and three joins, to topic, forum and forum
 * user, that the joined-entity properties load through. Setting TopicId, ForumId or SubscriberId
 * drops the cached joined object, so the next read fetches the one matching the new id.
 * VerifyEntry adjusts OnlyTopic before the base validation runs. BXForumModule deletes these rows
 * directly with SQL by SubscriberId and SiteId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;

using Nordenex.Services.Text;
using Nordenex.DataLayer;

namespace Nordenex.Forum
{
	public class BXForumSubscription : BXEntity<BXForumSubscription, BXForumSubscriptionCollection, BXForumSubscription.Scheme>
	{
		#region Внутренние классы
		public class Scheme : BXScheme<BXForumSubscription.Scheme>
		{
			#region Конструкторы
			static Scheme()
			{
				SetTable("b_ForumSubscription", "FS");
				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("TopicId", new BXTableField("TopicId", SqlDbType.Int, false));
				AddField("ForumId", new BXTableField("ForumId", SqlDbType.Int, false));
				AddField("SubscriberId", new BXTableField("SubscriberId", SqlDbType.Int, false));
				// The default is a lambda, so the server's local time is taken when the default is
				// applied, not when the scheme is built.
				AddField("DateStart", new BXTableField("DateStart", SqlDbType.DateTime, false, n => DateTime.Now)); // по умолчанию текущая дата.
				AddField("OnlyTopic", new BXTableField("OnlyTopic", SqlDbType.Bit, false, true)); // по умолчанию true.
				AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false));
				// Only the Topic join is declared as a left join, so subscriptions without a
				// matching topic are not dropped by this join.
				AddField("Topic", new BXSchemeField("Topic", typeof(BXForumTopic), new BXSchemeFieldBase.BXAssignField(SelectField("TopicId"), "ID", "ST", false, BXSchemeJoinType.Left)));
				AddField("Forum", new BXSchemeField("Forum", typeof(BXForum), new BXSchemeFieldBase.BXAssignField(SelectField("ForumId"), "ID", "SF", false)));
				AddField("Subscriber", new BXSchemeField("Subscriber", typeof(BXForumUser), new BXSchemeFieldBase.BXAssignField(SelectField("SubscriberId"), "ID", "SU", false)));
			}
			#endregion
			#region Свойства
			public BXSchemeFieldBase Id { get { return GetField("ID"); } }
			/// <summary>
			/// These id fields are internal, so only code in this assembly can filter or sort by
			/// them through the scheme.
			/// </summary>
			internal BXSchemeFieldBase TopicId { get { return GetField("TopicId"); } }
			internal BXSchemeFieldBase ForumId { get { return GetField("ForumId"); } }
			internal BXSchemeFieldBase SubscriberId { get { return GetField("SubscriberId"); } }
			public BXSchemeFieldBase DateStart { get { return GetField("DateStart"); } }
			public BXSchemeFieldBase OnlyTopic { get { return GetField("OnlyTopic"); } }
			public BXSchemeFieldBase SiteId { get { return GetField("SiteId"); } }
			public BXForumTopic.Scheme Topic { get { return ((BXSchemeField)GetField("Topic")).Scheme as BXForumTopic.Scheme; } }
			public BXForumUser.Scheme Subscriber { get { return ((BXSchemeField)GetField("Subscriber")).Scheme as BXForumUser.Scheme; } }
			public BXForum.Scheme Forum { get { return ((BXSchemeField)GetField("Forum")).Scheme as BXForum.Scheme; } }
			#endregion
		}
		#endregion
		#region Конструкторы
		public BXForumSubscription()
		{
		}
		public BXForumSubscription(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
		}
		#endregion
		#region Конфигурация модуля
		/// <summary>
		/// Возвращает идентификатор модуля, в котором находится тип.
		/// </summary>
		public override string ModuleId { get { return BXForumModuleConfiguration.Id; } }
		/// <summary>
		/// Возвращает уникальный идентификатор типа сущности данных в модуле.
		/// </summary>
		public override string EntityId { get { return "ForumSubscribe"; } }
		#endregion
		#region Свойства
		public int Id { get { return GetValue<int>("ID"); } set { SetValue("ID", value); } }
		public int TopicId
		{
			get { return GetValue<int>("TopicId"); }
			set
			{
				SetValue("TopicId", value, true);
				// в любом случае нужно сбросить связанный объект -- вдруг смена.
				if (values.ContainsKey("Topic"))
					values.Remove("Topic");
			}
		}
		public BXForumTopic Topic
		{
			get
			{
				// With no positive topic id, null is returned without any lookup.
				if (TopicId <= 0)
					return null;
				return GetJoinedEntity<BXForumTopic, BXForumTopicCollection, BXForumTopic.Scheme>("Topic", "Topic", "TopicId");
			}
		}
		/// <summary>
		/// Unlike Topic, this has no guard on the id before the joined lookup.
		/// </summary>
		public BXForum Forum { get { return GetJoinedEntity<BXForum, BXForumCollection, BXForum.Scheme>("Forum", "Forum", "ForumId"); } }
		public int ForumId
		{
			get { return GetValue<int>("ForumId"); }
			set
			{
				SetValue("ForumId", value, true);
				// в любом случае нужно сбросить связанный объект -- вдруг смена.
				if (values.ContainsKey("Forum"))
					values.Remove("Forum");
			}
		}
		public int SubscriberId
		{
			get { return GetValue<int>("SubscriberId"); }
			set
			{
				// The cached subscriber is removed before the new id is stored, unconditionally,
				// mirroring the TopicId and ForumId setters.
				values.Remove("Subscriber");
				SetValue("SubscriberId", value, true);
			}
		}
		public BXForumUser Subscriber { get { return GetJoinedEntity<BXForumUser, BXForumUserCollection, BXForumUser.Scheme>("Subscriber", "Subscriber", "SubscriberId"); } }
		public DateTime DateStart { get { return GetValue<DateTime>("DateStart"); } set { SetValue("DateStart", value); } }
		public bool OnlyTopic { get { return GetValue<bool>("OnlyTopic"); } set { SetValue("OnlyTopic", value); } }
		public string SiteId { get { return GetValue<string>("SiteId"); } set { SetValue("SiteId", value); } }
		#endregion
		#region Внутренние методы и переопределения
		/// <summary>
		/// Saving with TopicId 15 and OnlyTopic true stores OnlyTopic as false. With TopicId 0 the
		/// flag is kept as set.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			// подписка только на темы для подписки на тему, по определению, не может быть.
			if (TopicId > 0)
				OnlyTopic = false;
			return base.VerifyEntry();
		}
		#endregion
	}
	public class BXForumSubscriptionCollection : BXEntityCollection<BXForumSubscription, BXForumSubscriptionCollection, BXForumSubscription.Scheme>
	{
	}
}
