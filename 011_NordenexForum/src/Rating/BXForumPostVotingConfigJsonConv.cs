/*
 * JSON converter that applies the base rating converter logic to BXForumPostVotingConfig, its only
 * supported type.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Nordenex.CommunicationUtility.Rating;

namespace Nordenex.Forum.Rating
{
	public class BXForumPostVotingConfigJsonConv : BXRatingVotingConfigJsonConv
	{
		public override IEnumerable<Type> SupportedTypes
		{
			get
			{
				return new[] { typeof(BXForumPostVotingConfig) };
			}
		}
	}
}
