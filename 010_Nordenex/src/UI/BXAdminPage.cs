using System;

namespace Nordenex.UI
{
	/// <summary>
	/// <para>Базовый класс страниц панели управления.</para>
	/// </summary>
	public class BXAdminPage : BXPage
	{
	}
}
