using System;
using System.Data;
using Nordenex.DataLayer;

namespace Nordenex.CommunicationUtility
{
    /// <summary>
    /// Topic of private messages, stored in b_PrivateMessageTopics; its messages refer to it by
    /// TopicId and its members' mappings place it in their folders.
    /// </summary>
    public class BXPrivateMessageTopic : BXEntity<BXPrivateMessageTopic, BXPrivateMessageTopicCollection, BXPrivateMessageTopic.Scheme>
    {
        public class Scheme : BXScheme<BXPrivateMessageTopic.Scheme>
        {
            private const string tableAlias = "PMT";
            static Scheme()
            {
                SetTable("b_PrivateMessageTopics", tableAlias);
                AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
                AddField("StarterId", new BXTableField("StarterId", SqlDbType.Int, false));
                AddField("FirstMessageId", new BXTableField("FirstMessageId", SqlDbType.BigInt, false, 0L));
            }
        }

        public BXPrivateMessageTopic() : base() { }

        public override string ModuleId { get { return "CommunicationUtility"; } }
        public override string EntityId { get { return "PrivateMessageTopic"; } }

        /// <summary>
        /// Id of the user who started the topic.
        /// </summary>
        public int StarterId
        {
            get { return GetValue<int>("StarterId"); }
        }

        /// <summary>
        /// Id of the first message saved into the topic; 0 while the topic has none.
        /// </summary>
        public long FirstMessageId
        {
            get { return GetValue<long>("FirstMessageId"); }
        }

        /// <summary>
        /// Asks the stored procedure to bring the topic's stored counts in step with its messages.
        /// When conn is null a connection is opened here and closed in the finally block; a
        /// connection passed in by the caller is left open.
        /// </summary>
        internal static void Synchronize(int topicId, BXSqlConnection conn)
        {
            if (topicId <= 0) throw new ArgumentOutOfRangeException("topicId");
            bool connectionCreated = false;
            try
            {
                if (conn == null)
                {
                    connectionCreated = true;
                    conn = new BXSqlConnection();
                    conn.Open();
                }
                BXSqlCommand cmd = new BXSqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "PrivateMessages_SynchronizeTopic";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.AddParameter("@TopicId", SqlDbType.Int, topicId);
                cmd.ExecuteNonQuery();
            }
            finally
            {
                if (connectionCreated && conn != null)
                {
                    conn.Close();
                    conn = null;
                }
            }
        }
    }

    public class BXPrivateMessageTopicCollection : BXEntityCollection<BXPrivateMessageTopic, BXPrivateMessageTopicCollection, BXPrivateMessageTopic.Scheme> { }
}
