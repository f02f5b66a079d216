using System;
using Nordenex.CommunicationUtility.Rating;
using Nordenex.Services.Rating;

namespace Nordenex.Blog.Rating
{
  /// <summary>Calculates a blog comment's rating based on overall votes.</summary>
  public class BXBlogCommentVotingComponent : BXRatingComponent<BXBlogCommentVotingConfig>
  {
    /// <summary>
    /// Created lazily and reset when the rated item changes, so it always refers to the current
    /// comment.
    /// </summary>
    private BXRatingVotingGroupTotalInfo info;
    private BXRatingComponentDependency[] dependencies;

    /// <summary>Initializes a new instance of the <c>BXBlogCommentVotingComponent</c> class.</summary>
    public BXBlogCommentVotingComponent()
      : base("BlogCommentVotingComponent")
    {
    }
    /// <summary>Initializes a new instance of the <c>BXBlogCommentVotingComponent</c> class with ID of the rated item.</summary>
    /// <param name="ratedItem">Represents the blog comment for which this rating component will calculate its value.</param>
    public BXBlogCommentVotingComponent(BXRatedItem ratedItem)
      : this()
    {
      RatedItem = ratedItem;
    }

    internal BXRatingVotingGroupTotalInfo InternalInfo
    {
      // Votes are read from the "BLOGCOMMENT" group; this must match the group named in
      // Dependencies.
      get { return info ?? (info = new BXRatingVotingGroupTotalInfo(RatedItem, "BLOGCOMMENT")); }
    }
    /// <summary>Gets rating source component dependency collection. The collection holds a single dependency on blog comment votes.</summary>
    public BXRatingComponentDependency[] Dependencies
    {
      // Created once and reused on later calls.
      get { return dependencies ?? (dependencies = new BXRatingComponentDependency[] { new BXRatingVotingDependency("BLOGCOMMENT") }); }
    }

    protected override void HandleRatedItemChange()
    {
      // Forces InternalInfo to be rebuilt for the new item on its next use.
      info = null;
    }

    /// <summary>Overrides the base method.</summary>
    protected override void SetValue(Double value)
    {
    }

    /// <summary>Overrides the base method.</summary>
    public override Double GetValue()
    {
      // A comment with no vote totals rates 0 rather than failing.
      if (!InternalInfo.Exists)
        return 0;

      // Total vote value scaled by the configured coefficient, e.g. a total of 7 with a
      // coefficient of 0.5 gives 3.5.
      return InternalInfo.TotalValue * Config.Coefficient;
    }
    /// <summary>Overrides the base property. Gets the current date and time, because the rating value is always actual.</summary>
    public override DateTime LastCalculatedUtc { get { return DateTime.UtcNow; } }
    /// <summary>Overrides the base property. Since this rating component takes data directly from votes, the return value is <c>true</c> in case of success.</summary>
    public override Boolean IsCalculated { get { return true; } }
    /// <summary>Overrides <see cref="BXRatingComponent{TConfig}.Calculate" />.</summary>
    public override void Calculate(Boolean force)
    {
    }
    /// <summary>Overrides <see cref="BXRatingComponent{TConfig}.TryPutUnderCalculation" />. Blog comment rating cannot be put under calculation.</summary>
    /// <returns><c>false</c> always.</returns>
    public override Boolean TryPutUnderCalculation()
    {
      return false;
    }

    /// <summary>Overrides the base property. Always 0.</summary>
    public override Int32 RefreshInterval { get { return 0; } protected set { throw new NotSupportedException(); } }
    /// <summary>Overrides <see cref="BXRatingComponent{TConfig}.GetDependencies" />. Returns the <see cref="Dependencies" /> value.</summary>
    public override BXRatingComponentDependency[] GetDependencies()
    {
      return Dependencies;
    }
    /// <summary>Overrides the base property. Always <c>false</c>.</summary>
    public override Boolean IsDependencySetupSupported { get { return false; } }
    /// <summary>Overrides <see cref="BXRatingComponent{TConfig}.SetDependencies" />. Always does nothing.</summary>
    public override void SetDependencies(BXRatingComponentDependency[] items)
    {
    }
  }
}
