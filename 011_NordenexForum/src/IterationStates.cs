namespace Nordenex.Forum
{
	/// <summary>
	/// Phases of a forum reindex run (the "state" value of the indexer's status). They rise in run
	/// order, so a resumed run skips every phase below the saved one.
	/// </summary>
	internal enum IterationStates
	{
		NotStarted = 0,
		DeletingContent = 1,
		IndexingContent = 2,
		IndexSpecificContent = 3,
		DeletingMissingContent = 4,
		Finished = 5,
		Aborted = 6,
		Error = 7
	}
}
