/*
 * Reuses the shared voting config JSON converter and limits it to BXBlogVotingConfig, the only
 * type it declares support for.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Web.Script.Serialization;

using Nordenex;
using Nordenex.Services.Text;

namespace Nordenex.Blog.Rating
{
	using Nordenex.CommunicationUtility.Rating;

    public class BXBlogVotingConfigJsonConv : BXRatingVotingConfigJsonConv
    {
		public override IEnumerable<Type> SupportedTypes
		{
			get
			{
				return new Type[] { typeof(BXBlogVotingConfig) };
			}
		}
    }
}
