using Nordenex.DataTypes;

namespace Nordenex.UI.Hermitage
{
	/// <summary>
	/// Параметры клиентской панели управления: именованные данные, по которым строятся ее кнопки
	/// (например, "Element", "IBlockId", "SectionId" и подписи кнопок).
	/// </summary>
	public class BXHermitageToolbarSettings
	{
		private BXParamsBag<object> data;

		public BXParamsBag<object> Data
		{
			get { return this.data ?? (this.data = new BXParamsBag<object>()); }
		}
	}
}
