/*
 * Layout enums for popup menus and the public panel; the menu layout values are distinct powers of
 * two.
 */
namespace Nordenex.UI.Hermitage
{
	public enum BXHermitagePopupMenuLayoutFlag
	{
		Auxiliary = 1,
		DeveloperOnly = 2,
		Main = 4
	}

	public enum BXHermitagePublicPanelMenuSize
	{
		Small = 0,
		Large = 1
	}

	public enum BXHermitagePublicPanelSectionLayout
	{
		Undefined = 0,
		Horizontal = 1,
		Vertical = 2,
		Mixed = 3
	}
}
