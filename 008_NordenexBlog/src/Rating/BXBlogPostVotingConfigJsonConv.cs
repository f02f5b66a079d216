/*
 * A JSON converter that reuses the base rating-config conversion but lists BXBlogPostVotingConfig
 * as its only supported type.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.Blog.Rating
{
	public class BXBlogPostVotingConfigJsonConv : Nordenex.CommunicationUtility.Rating.BXRatingVotingConfigJsonConv
	{
		public override IEnumerable<Type> SupportedTypes
		{
			get
			{
				return new Type[]{typeof(BXBlogPostVotingConfig)};
			}
		}
	}
}
