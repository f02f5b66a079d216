namespace Nordenex.IBlock
{
	/// <summary>
	/// Состояния переиндексации инфоблоков (значение "state" в статусе индексатора).
	/// Этапы идут по возрастанию: прерванный запуск пропускает этапы не выше сохраненного.
	/// </summary>
	internal enum BXIndexingState
	{
		NotStarted = 0,
		DeletingOld = 1,
		Reindexing = 2,
		Indexing = 3,
		DeletingMissing = 4,
		Finished = 5,
		Suspended = 6,
		Error = 7
	}
}
