/*
 * Rating voting configuration for forum posts. It is identified in XML by its tag name and bound
 * to BXForumPostVotingComponent, and its JSON serialization and deserialization both go through
 * BXForumPostVotingConfigJsonConv.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Nordenex.CommunicationUtility.Rating;

namespace Nordenex.Forum.Rating
{
	public class BXForumPostVotingConfig : BXRatingVotingConfig
	{
		public static string GetXmlTagName()
		{
			return "forumPostVotingConfig";
		}

		public override string XmlTagName
		{
			get
			{
				return GetXmlTagName();
			}
		}

		public override Type Type
		{
			get
			{
				return typeof(BXForumPostVotingComponent);
			}
		}

		public override IDictionary<string, object> Serialize(JavaScriptSerializer serializer)
		{
			return new BXForumPostVotingConfigJsonConv().Serialize(this, serializer);
		}

		public override void Deserialize(IDictionary<string, object> dictionary, JavaScriptSerializer serializer)
		{
			// The converter builds a new config from the dictionary, and Assign copies it into
			// this instance, so the current object is updated in place.
			Assign((BXForumPostVotingConfig)new BXForumPostVotingConfigJsonConv().Deserialize(dictionary, this.GetType(), serializer));
		}

		public override JavaScriptConverter[] CreateJsonConverters()
		{
			return new JavaScriptConverter[] { new BXForumPostVotingConfigJsonConv() };
		}
	}
}
