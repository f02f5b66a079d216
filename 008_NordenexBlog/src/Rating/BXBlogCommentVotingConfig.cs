using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Nordenex.CommunicationUtility.Rating;
using Nordenex.DataLayer;
using Nordenex.Services.Rating;

namespace Nordenex.Blog.Rating
{
  /// <summary>Provides parameters of a <c>BXBlogCommentVotingComponent</c>.</summary>
  /// <seealso cref="BXBlogCommentVotingComponent" />
  public class BXBlogCommentVotingConfig : BXRatingVotingConfig
  {
    /// <summary>Gets the name of the XML element that contains the configuration data. The return value is "blogCommentVotingRatingConfig".</summary>
    public static String GetXmlTagName()
    {
      // This name is what identifies this configuration in stored XML, so changing it stops
      // existing settings from being matched.
      return "blogCommentVotingRatingConfig";
    }

    /// <summary>Overrides the base property. Gets the <see cref="GetXmlTagName" /> value.</summary>
    public override String XmlTagName { get { return GetXmlTagName(); } }
    /// <summary>Overrides the base property. Gets the <see cref="BXBlogCommentVotingComponent" /> type.</summary>
    public override Type Type { get { return typeof(BXBlogCommentVotingComponent); } }

    /// <summary>Overrides the base method. Serializes this instance to a dictionary.</summary>
    /// <seealso cref="JavaScriptSerializer" />
    /// <seealso cref="Nordenex.Services.Rating.BXRatingComponentConfig.Deserialize">BXRatingComponentConfig.Deserialize method</seealso>
    public override IDictionary<String, Object> Serialize(JavaScriptSerializer serializer)
    {
      // Serialization is delegated to the converter so this method and the JSON converter
      // registration produce the same dictionary format.
      return new BXBlogCommentVotingConfigJsonConv().Serialize(this, serializer);
    }
    /// <summary>Overrides the base method. Initializes this instance from a dictionary.</summary>
    /// <seealso cref="JavaScriptSerializer" />
    /// <seealso cref="Nordenex.Services.Rating.BXRatingComponentConfig.Serialize">BXRatingComponentConfig.Serialize method</seealso>
    public override void Deserialize(IDictionary<String, Object> dictionary, JavaScriptSerializer serializer)
    {
      // The converter builds a separate instance, then Assign copies its values into this one, so
      // existing references to this config stay valid.
      Assign((BXBlogCommentVotingConfig)new BXBlogCommentVotingConfigJsonConv().Deserialize(dictionary, this.GetType(), serializer));
    }
    /// <summary>Overrides the base method. Returns the JavaScript converter for this type.</summary>
    public override JavaScriptConverter[] CreateJsonConverters()
    {
      // A new converter on each call; it declares only this config type as supported.
      return new[] { new BXBlogCommentVotingConfigJsonConv() };
    }
  }

  /// <summary>Converts instances of the <see cref="BXBlogCommentVotingConfig">BXBlogCommentVotingConfig</see> type for the purpose of serialization and deserialization.</summary>
  /// <seealso cref="BXBlogCommentVotingConfig" />
  /// <seealso cref="JavaScriptConverter" />
  /// <seealso cref="JavaScriptSerializer" />
  public class BXBlogCommentVotingConfigJsonConv : BXRatingVotingConfigJsonConv
  {
    /// <summary>Overrides the base property. Gets a collection of types supported by this converter.</summary>
    public override IEnumerable<Type> SupportedTypes { get { return new[] { typeof(BXBlogCommentVotingConfig) }; } }
  }
}
