using Nordenex.DataLayer;

namespace Nordenex.Search
{
	/// <summary>
	/// A named search filter offered by a module through "Nordenex.Search.ProvideFilter"; the
	/// form filter holds the module, item group and parameters the module gave.
	/// </summary>
	public class BXSearchContentFilterInfo
	{
		internal BXFormFilter formFilter;

		internal BXSearchContentFilterInfo(BXFormFilter formFilter)
		{
			this.formFilter = formFilter;
		}
	}
}
