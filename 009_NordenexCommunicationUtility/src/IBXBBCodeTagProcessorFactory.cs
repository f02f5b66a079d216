namespace Nordenex.CommunicationUtility
{
	using System.Web;

	/// <summary>
	/// Provides interface to create tag processing object.
	/// </summary>
	public interface IBXBBCodeTagProcessorFactory
	{
		/// <summary>
		/// Creates an instance of <see cref="BXBBCodeTagProcessor" /> class.
		/// </summary>
		/// <returns>Tag processing object.</returns>
		BXBBCodeTagProcessor Produce();
	}
}
