/*
 * Holds the voting settings for the blog voting component and ties them to the XML tag name
 * "blogVotingRatingConfig" that the factory matches. JSON goes through BXBlogVotingConfigJsonConv
 * in both directions.
 */
namespace Nordenex.Blog.Rating
{
	using System;
	using System.Collections.Generic;

	using System.Web.Script.Serialization;

	using Nordenex;
	using Nordenex.Services.Text;
	using Nordenex.CommunicationUtility.Rating;

	public class BXBlogVotingConfig : BXRatingVotingConfig
	{
		public static string GetXmlTagName() { return "blogVotingRatingConfig"; }

		public override string XmlTagName
		{
			get { return GetXmlTagName(); }
		}

		public override Type Type
		{
			get { return typeof(BXBlogVotingComponent); }
		}

		public override IDictionary<string, object> Serialize(JavaScriptSerializer serializer)
		{
			return new BXBlogVotingConfigJsonConv().Serialize(this, serializer);
		}

		public override void Deserialize(IDictionary<string, object> dictionary, JavaScriptSerializer serializer)
		{
			// The converter builds a new object of this instance's runtime type. Its values are
			// then copied into this one with Assign, so this instance is updated in place.
			this.Assign((BXBlogVotingConfig)new BXBlogVotingConfigJsonConv().Deserialize(dictionary, this.GetType(), serializer));
		}

		public override JavaScriptConverter[] CreateJsonConverters()
		{
			return new JavaScriptConverter[] { new BXBlogVotingConfigJsonConv() };
		}
	}
}
