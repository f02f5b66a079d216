/*
 * Computes a blog's posting-activity rating by passing every value, calculation and configuration
 * call on to a BXBlogPostingActivity record that is loaded on first use. The record is found by
 * activityId or, if none is found, created from ratingId and the blogId taken from the rated item;
 * after a successful lookup, ratingId and blogId take the record's own values. Each member that
 * reads Activity calls EnsureActivityLoaded first, so the record exists before it is used.
 */
using System;
using Nordenex.Services.Rating;

namespace Nordenex.Blog.Rating
{
  /// <summary>Calculates a blog's posting activity rating.</summary>
  public class BXBlogPostingActivityComponent : BXRatingComponent<BXBlogPostingActivityConfig>
  {
    private Int32 activityId;
    private Boolean isActivityLoaded;
    private BXBlogPostingActivity activity;
    private Int32 ratingId;
    private Int32 blogId;

    public BXBlogPostingActivityComponent()
      : base("BlogPostingActivityComponent")
    {
    }
    /// <summary>
    /// ratingId is kept here because it is only needed when no stored record is found and a new one
    /// has to be created.
    /// </summary>
    public BXBlogPostingActivityComponent(Int32 ratingId, BXRatedItem ratedItem)
      : this()
    {
      this.ratingId = ratingId;
      RatedItem = ratedItem;
    }

    /// <summary>Gets the calculator object ID. The value is taken from the <c>ID</c> database column.</summary>
    public Int32 ActivityId
    {
      get { return activityId; }
      private set
      {
        // Zero or negative IDs become 0, meaning no stored record; a changed ID clears the loaded
        // flag and the record so that the next access reloads it. For example, a value of -5 gives
        // 0, and if activityId is already 0, nothing is reset.
        var actual = value > 0 ? value : 0;
        if (activityId == actual)
          return;

        activityId = actual;
        isActivityLoaded = false;
        activity = null;
      }
    }

    private void EnsureActivityLoaded()
    {
      if (isActivityLoaded)
        return;

      if (activityId > 0)
      {
        // A record found by ID overrides ratingId and blogId with its own values.
        activity = BXBlogPostingActivity.GetById(activityId);
        if (activity != null)
        {
          ratingId = activity.RatingId;
          blogId = activity.BlogId;
        }
      }

      // Covers both an activityId of 0 and an ID with no matching record; the new record's ID
      // replaces the old one.
      if (activity == null)
      {
        activity = BXBlogPostingActivity.Create(ratingId, blogId);
        activityId = activity.Id;
      }

      isActivityLoaded = true;
    }

    internal BXBlogPostingActivity Activity { get { return activity; } }

    /// <summary>Gets the rating ID, which is required when creating a <see cref="BXBlogPostingActivity">BXBlogPostingActivity</see>.</summary>
    public Int32 RatingId { get { return ratingId; } }
    /// <summary>Gets the blog ID, taken from the item assigned to <c>RatedItem</c>.</summary>
    public Int32 BlogId { get { return blogId; } }

    protected override void HandleRatedItemChange()
    {
      if (RatedItem != null)
      {
        // Only blog items are accepted, and their identity must parse as an Int32; a null item
        // resets blogId to 0.
        if (!String.Equals(RatedItem.TypeName, "BLOG", StringComparison.Ordinal))
          throw new InvalidOperationException("RatedItem TypeName must be 'BLOG'.");

        Int32 blogId;
        if (!RatedItem.TryGetIdentityAsInt32(out blogId))
          throw new InvalidOperationException(String.Format("Could not parse blog ID from RatedItem Identity '{0}.'", RatedItem.Identity));

        this.blogId = blogId;
      }
      else
        this.blogId = 0;
    }

    protected override void SetValue(Double value)
    {
    }

    public override Double GetValue()
    {
      EnsureActivityLoaded();
      return Activity.GetValue();
    }
    public override DateTime LastCalculatedUtc
    {
      get
      {
        EnsureActivityLoaded();
        return Activity.LastCalculatedUtc;
      }
    }
    public override Boolean IsCalculated
    {
      get
      {
        EnsureActivityLoaded();
        return Activity.IsCalculated;
      }
    }
    public override Boolean TryPutUnderCalculation()
    {
      EnsureActivityLoaded();

      // Only marks the record for recalculation; the work itself happens in Calculate.
      Activity.IsCalculated = false;

      return true;
    }
    public override void Calculate(Boolean force)
    {
      EnsureActivityLoaded();
      Activity.Calculate(force);
    }

    public override Int32 RefreshInterval { get { return 1440; } protected set { throw new NotSupportedException(); } }
    public override BXRatingComponentDependency[] GetDependencies()
    {
      return new BXRatingComponentDependency[0];
    }
    public override Boolean IsDependencySetupSupported { get { return false; } }
    public override void SetDependencies(BXRatingComponentDependency[] items)
    {
    }

    protected override void InitializeConfig()
    {
      EnsureActivityLoaded();
      // Config is filled from the stored record, and HandleConfigChange writes later changes back
      // to it.
      this.Config.Assign(Activity.GetConfig());
    }
    protected override void HandleConfigChange()
    {
      EnsureActivityLoaded();
      Activity.SetConfig(this.Config);
    }

    public override Boolean NeedToPersistState
    {
      get
      {
        EnsureActivityLoaded();
        // State needs persisting only once the record is no longer new.
        return !Activity.IsNew;
      }
    }
  }
}
