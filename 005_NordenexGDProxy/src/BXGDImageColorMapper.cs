using System;

namespace Nordenex.GDProxy {
	/// <summary>
	/// Performs libgd's colour component macros (gdImageRed, gdImageGreen, gdImageBlue,
	/// gdImageAlpha) on a snapshot of the image data taken when the mapper is created.
	/// </summary>
	public class BXGDImageColorMapper {
		private BXGDImage.ImageData data;

		public BXGDImageColorMapper (BXGDImage image) {
			this.data = image.GetImageData ();
		}

		// A true-colour value packs alpha (7 bits), red, green and blue as 0x7FRRGGBB; a palette
		// image keeps the components in its tables, indexed by the colour.
		public int GetAlpha (BXGDColor color) {
			return data.trueColor != 0 ? (color.Index & 0x7F000000) >> 24 : data.alpha[color.Index];
		}

		public int GetRed (BXGDColor color) {
			return data.trueColor != 0 ? (color.Index & 0xFF0000) >> 16 : data.red[color.Index];
		}

		public int GetGreen (BXGDColor color) {
			return data.trueColor != 0 ? (color.Index & 0x00FF00) >> 8 : data.green[color.Index];
		}

		public int GetBlue (BXGDColor color) {
			return data.trueColor != 0 ? color.Index & 0x0000FF : data.blue[color.Index];
		}
	}
}
