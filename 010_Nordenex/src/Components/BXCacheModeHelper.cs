using System;

namespace Nordenex.Components
{
	/// <summary>
	/// <para>Вспомогательные функции для типа <see cref="BXCacheMode"/>.</para>
	/// </summary>
	internal static class BXCacheModeHelper
	{
		#region Methods
		/// <summary>
		/// <para>Локализованное представление объекта.</para>
		/// </summary>
		/// <param name="item">
		/// <para>Объект <see cref="BXCacheMode"/>.</para>
		/// </param>
		/// <returns>
		/// <para>Локализованное представление объекта.</para>
		/// </returns>
		public static string GetLocalizedName(BXCacheMode item)
		{
			// The resource key is built from the enum member name in the main module, as
			// "Main.Enum.CacheMode." followed by the name.
			return Nordenex.Services.BXLoc.GetModuleMessage("main", string.Format("Main.Enum.CacheMode.{0}", Enum.GetName(typeof(BXCacheMode), item)));
		}
		#endregion
	}
}
