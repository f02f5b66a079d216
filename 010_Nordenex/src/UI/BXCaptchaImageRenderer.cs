using System.IO;

namespace Nordenex.UI
{
	/// <summary>
	/// Повторно используемая подсистема визуализации изображений CAPCHA.
	/// Отвечает за генерацию графики по определённому формату изображений 
	/// CAPCHA.
	/// </summary>
	public abstract class BXCaptchaImageRenderer
	{
		/// <summary>
		/// Записывает в поток результирующее изображение картинки CAPCHA
		/// </summary>
		/// <param name="image">Объект, содержащий изображения картинки CAPCHA</param>
		/// <param name="stream">Поток для вывода изображения CAPCHA</param>
		public abstract void RenderToStream(BXCaptchaImage image, Stream stream);
	}
}
