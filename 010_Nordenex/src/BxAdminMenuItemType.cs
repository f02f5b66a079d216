/// <summary>
/// Numbers four admin menu item groups from one, so zero matches no member.
/// </summary>
public enum BxAdminMenuItemType
{
	Content = 1,
	Settings = 2,
	Services = 3,
	Store = 4
}
