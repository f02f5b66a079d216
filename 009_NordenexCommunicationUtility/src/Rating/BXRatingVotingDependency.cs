/*
 * Marks a rating component as depending on the votings of one rated item type, naming
 * BXRatingVotingComponent as the component it targets. The item type name travels through XML as
 * the "ratedItemTypeName" attribute, which is written and read symmetrically, so a saved
 * dependency reads back with the same name.
 */
using System;
using System.Xml;

using Nordenex.Services.Rating;

namespace Nordenex.CommunicationUtility.Rating
{
	/// <summary>
	/// Dependency of a rating component on the rating votings of one rated item type
	/// (e.g. "FORUMPOST" or "BLOG").
	/// </summary>
	public class BXRatingVotingDependency : BXRatingComponentDependency
	{
		/// <summary>
		/// Never null: the constructor and the XML reader both turn a null name into an empty
		/// string, so the attribute is always written.
		/// </summary>
		private string ratedItemTypeName = string.Empty;

		public BXRatingVotingDependency()
		{
		}

		public BXRatingVotingDependency(string ratedItemTypeName)
		{
			this.ratedItemTypeName = ratedItemTypeName ?? string.Empty;
		}

		public static string GetDependencyTypeName() { return "RatingVotingDependency"; }

		public override string TypeName
		{
			get { return GetDependencyTypeName(); }
		}

		public override string TargetComponentTypeName
		{
			get { return typeof(BXRatingVotingComponent).FullName; }
		}

		protected override void WriteAdditionalXmlAttributes(XmlWriter writer)
		{
			writer.WriteAttributeString("ratedItemTypeName", ratedItemTypeName);
		}

		protected override void ReadAdditionalXmlAttributes(XmlReader reader)
		{
			ratedItemTypeName = reader.GetAttribute("ratedItemTypeName") ?? string.Empty;
		}
	}
}
