namespace Nordenex.Search
{
	/// <summary>
	/// Represents enumeration of search content fields
	/// </summary>
	public enum BXSearchField
	{
		/// <summary>
		/// Id of search content
		/// </summary>
		Id,
		/// <summary>
		/// Content date
		/// </summary>
		ContentDate,
		/// <summary>
		/// Module Id
		/// </summary>
		ModuleId,
		/// <summary>
		/// Item group
		/// </summary>
		ItemGroup,
		/// <summary>
		/// Item Id
		/// </summary>
		ItemId,
		/// <summary>
		/// Content title
		/// </summary>
		Title,
		/// <summary>
		/// Content body
		/// </summary>
		Body,
		/// <summary>
		/// Start date to search 
		/// </summary>
		DateFrom,
		/// <summary>
		/// End date to search
		/// </summary>
		DateTo,
		/// <summary>
		/// Search parameter 1
		/// </summary>
		Param1,
		/// <summary>
		/// Search parameter 2
		/// </summary>
		Param2,
		/// <summary>
		/// Identifier of update session
		/// </summary>
		UpdateSessionId
	}

	/// <summary>
	/// Represents enumeration of content tag fields
	/// </summary>
	public enum BXContentTagField : int
	{
		/// <summary>
		/// Content tag id
		/// </summary>
		Id,
		/// <summary>
		/// Content tag name
		/// </summary>
		Name,
		/// <summary>
		/// Content tag status
		/// </summary>
		Status,
		/// <summary>
		/// Number of occurrences of the tag in the search body
		/// </summary>
		TagCount,
		/// <summary>
		/// Last tag update date
		/// </summary>
		LastUpdate
	}

	/// <summary>
	/// Represents available content tag statuses
	/// </summary>
	public enum BXContentTagStatus : int
	{
		/// <summary>
		/// Indicates that the tag was rejected by moderator and will not be provided for search since then.
		/// </summary>
		Rejected = -1,
		/// <summary>
		/// Indicates that the status of the tag was not yet determined by anyone (e.g. moderators).
		/// </summary>
		Unknown = 0,
		/// <summary>
		/// Indicates that the tag was approved by moderator and will be provided for search
		/// </summary>
		Approved = 1,
	}

	/// <summary>
	/// Represents available select tags modes
	/// </summary>
	public enum BXSearchQuerySelectTagsMode : int
	{
		/// <summary>
		/// Indicates that tags must not be sent to output
		/// </summary>
		None = 0,
		/// <summary>
		/// Output only tags whose status is Approved.
		/// </summary>
		Approved = 1,
		/// <summary>
		/// Output tags whose status is Approved or Unknown, excluding Rejected ones.
		/// </summary>
		NotRejected = 2,
		/// <summary>
		/// Output tags of any status.
		/// </summary>
		All = 3
	}

	/// <summary>
	/// Represents enumeration of search indexer states
	/// </summary>
	public enum BXSearchIndexerState
	{
		/// <summary>
		/// State cannot be determined
		/// </summary>
		Unknown = 0,
		/// <summary>
		/// Initial state, never started before
		/// </summary>
		Unstarted = 1,
		/// <summary>
		/// Started
		/// </summary>
		Started = 2,
		/// <summary>
		/// Paused
		/// </summary>
		Paused = 3,
		/// <summary>
		/// Interrupted - never stopped
		/// </summary>
		Interrupted = 4,
		/// <summary>
		/// Ready, the last indexing process was successfully finished 
		/// </summary>
		Finished = 5
	}
}
