/*
 * Configuration for blog post voting ratings. It gives its own XML tag name and names
 * BXBlogPostVotingComponent as its component type. JSON serialization in both directions is routed
 * through BXBlogPostVotingConfigJsonConv.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Nordenex.Blog.Rating
{
	public class BXBlogPostVotingConfig : Nordenex.CommunicationUtility.Rating.BXRatingVotingConfig
	{
		public static string GetXmlTagName()
		{
			return "blogPostVotingRatingConfig";
		}

		public override string XmlTagName
		{
			get { return GetXmlTagName(); }
		}

		public override Type Type
		{
			get { return typeof(BXBlogPostVotingComponent); }
		}

		//override json serialization
		public override IDictionary<string, object> Serialize(JavaScriptSerializer serializer)
		{
			return (IDictionary<string, object>)(new BXBlogPostVotingConfigJsonConv()).Serialize(this, serializer);
		}

		public override void Deserialize(IDictionary<string, object> dictionary, JavaScriptSerializer serializer)
		{
			// The converter builds a separate instance, requested by GetType() so that a subclass
			// asks for its own type. That result is cast to BXBlogPostVotingConfig and handed to
			// Assign, since the method returns nothing.
			Assign((BXBlogPostVotingConfig)(new BXBlogPostVotingConfigJsonConv()).Deserialize(dictionary, GetType(), serializer));
		}

		public override JavaScriptConverter[] CreateJsonConverters()
		{
			return new JavaScriptConverter[]{new BXBlogPostVotingConfigJsonConv()};
		}
	}
}
