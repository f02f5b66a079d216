using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using Nordenex.GDImport;
using Nordenex.UI;

namespace Nordenex.GDProxy {
	/// <summary>
	/// Draws the captcha image with libgd. BXCaptchaImage loads this class by name and uses its
	/// static Create and AvailableFontFamilies; if either fails it falls back to GDI+.
	/// </summary>
	public class BXGdCaptchaImageRenderer : BXCaptchaImageRenderer {
		private const int JpegQuality = 90;

		private readonly Random rand = new Random ();

		private BXGdCaptchaImageRenderer () {
		}

		/// <summary>
		/// Switches libgd to fontconfig, so that font family names such as "DejaVu Sans" are
		/// accepted where libgd otherwise wants font file names. The first call into libgd is made
		/// here, so a missing library fails in Create and the caller falls back to GDI+.
		/// </summary>
		public static BXGdCaptchaImageRenderer Create () {
			BXGDImport.gdFTUseFontConfig (1);
			return new BXGdCaptchaImageRenderer ();
		}

		/// <summary>
		/// The font families fontconfig knows, which are the names libgd resolves through it.
		/// </summary>
		public static string[] AvailableFontFamilies {
			get {
				using (InstalledFontCollection fonts = new InstalledFontCollection ()) {
					FontFamily[] families = fonts.Families;
					string[] names = new string[families.Length];
					for (int i = 0; i < families.Length; i++) {
						names[i] = families[i].Name;
					}
					return names;
				}
			}
		}

		public override void RenderToStream (BXCaptchaImage image, Stream stream) {
			using (BXGDImage canvas = Draw (image)) {
				canvas.SaveJpeg (stream, JpegQuality);
			}
		}

		/// <summary>
		/// Background, circles, text and lines (the lines over the text when TextUnderLines is
		/// set, under it otherwise), then the wave distortion and the border.
		/// </summary>
		private BXGDImage Draw (BXCaptchaImage image) {
			BXGDImage canvas = new BXGDImage (image.Width, image.Height, true);
			try {
				canvas.Fill (0, 0, RandomColor (canvas, image.BackgroundColorFrom, image.BackgroundColorTo, 0));

				for (int i = 0; i < image.NumCircles; i++) {
					int d = rand.Next (image.Height / 8, image.Height / 2 + 1);
					canvas.FilledEllipse (rand.Next (image.Width), rand.Next (image.Height), d, d, RandomColor (canvas, image.CircleColorFrom, image.CircleColorTo, 0));
				}

				if (!image.TextUnderLines) {
					DrawLines (canvas, image);
				}
				DrawText (canvas, image);
				if (image.TextUnderLines) {
					DrawLines (canvas, image);
				}

				if (image.NonlinearDistortion) {
					BXGDImage waved = Wave (canvas);
					canvas.Dispose ();
					canvas = waved;
				}

				canvas.Rectangle (0, 0, image.Width - 1, image.Height - 1, canvas.ColorAllocate (image.BorderColor.R, image.BorderColor.G, image.BorderColor.B));
				return canvas;
			} catch {
				canvas.Dispose ();
				throw;
			}
		}

		private void DrawLines (BXGDImage canvas, BXCaptchaImage image) {
			for (int i = 0; i < image.NumLines; i++) {
				canvas.Line (rand.Next (image.Width), rand.Next (image.Height), rand.Next (image.Width), rand.Next (image.Height), RandomColor (canvas, image.LineColorFrom, image.LineColorTo, 0));
			}
		}

		/// <summary>
		/// Each character gets its own colour, tilt and spacing; the text starts LeftOffset pixels
		/// from the left and is centred vertically. TextTransparency (0..100 percent) becomes
		/// libgd's alpha (0 opaque .. 127 transparent).
		/// </summary>
		private void DrawText (BXGDImage canvas, BXCaptchaImage image) {
			string font = ChooseFont (image);
			int alpha = image.TextTransparency * 127 / 100;
			List<BXGDPoint> box = new List<BXGDPoint> (4);
			int x = image.LeftOffset;

			foreach (char c in image.Text) {
				string symbol = c.ToString ();
				double angle = Math.PI * rand.Next (Math.Min (image.VertAngleOfDipFrom, image.VertAngleOfDipTo), Math.Max (image.VertAngleOfDipFrom, image.VertAngleOfDipTo) + 1) / 180.0;
				BXGDColor color = RandomColor (canvas, image.FontColorFrom, image.FontColorTo, alpha);

				// Measured upright, so the spacing does not depend on the tilt.
				string error = canvas.StringFT (box, color.Index, font, image.FontSize, 0, 0, 0, symbol, true);
				if (error != null) {
					throw new InvalidOperationException (error);
				}
				int width = box[1].X - box[0].X;
				int height = box[0].Y - box[2].Y;

				error = canvas.StringFT (box, color.Index, font, image.FontSize, angle, x, (image.Height + height) / 2, symbol, false);
				if (error != null) {
					throw new InvalidOperationException (error);
				}
				x += width + rand.Next (Math.Min (image.SymbolDistanceFrom, image.SymbolDistanceTo), Math.Max (image.SymbolDistanceFrom, image.SymbolDistanceTo) + 1);
			}
		}

		/// <summary>
		/// The captcha's own font if set; otherwise a random whitelisted family that is installed,
		/// or a random whitelisted one (fontconfig then picks the closest font) when none is.
		/// </summary>
		private string ChooseFont (BXCaptchaImage image) {
			if (!string.IsNullOrEmpty (image.Font)) {
				return image.Font;
			}

			List<string> whitelist = new List<string> ();
			foreach (string name in image.FontWhitelist.Split (';')) {
				if (name.Trim ().Length > 0) {
					whitelist.Add (name.Trim ());
				}
			}

			List<string> installed = new List<string> ();
			foreach (string family in AvailableFontFamilies) {
				if (whitelist.Exists (name => string.Equals (name, family, StringComparison.OrdinalIgnoreCase))) {
					installed.Add (family);
				}
			}

			List<string> candidates = installed.Count > 0 ? installed : whitelist;
			if (candidates.Count == 0) {
				candidates.AddRange (AvailableFontFamilies);
			}
			return candidates[rand.Next (candidates.Count)];
		}

		/// <summary>
		/// Moves every pixel along two sine waves, so the text cannot be read back by matching
		/// straight glyph outlines.
		/// </summary>
		private BXGDImage Wave (BXGDImage source) {
			int w = source.Width;
			int h = source.Height;
			double periodX = rand.Next (25, 40);
			double periodY = rand.Next (10, 20);
			double amplitudeX = rand.Next (2, 4);
			double amplitudeY = rand.Next (1, 3);
			double phase = rand.NextDouble () * Math.PI * 2;

			BXGDImage result = new BXGDImage (w, h, true);
			result.Copy (source, 0, 0, 0, 0, w, h);
			for (int y = 0; y < h; y++) {
				for (int x = 0; x < w; x++) {
					int sx = x + (int)(amplitudeX * Math.Sin (2 * Math.PI * y / periodX + phase));
					int sy = y + (int)(amplitudeY * Math.Sin (2 * Math.PI * x / periodY + phase));
					if (sx >= 0 && sx < w && sy >= 0 && sy < h) {
						result.SetPixel (x, y, source.GetPixel (sx, sy));
					}
				}
			}
			return result;
		}

		/// <summary>
		/// A colour whose every component lies between those of from and to, inclusive.
		/// </summary>
		private BXGDColor RandomColor (BXGDImage canvas, Color from, Color to, int alpha) {
			return canvas.ColorAllocateAlpha (
				rand.Next (Math.Min (from.R, to.R), Math.Max (from.R, to.R) + 1),
				rand.Next (Math.Min (from.G, to.G), Math.Max (from.G, to.G) + 1),
				rand.Next (Math.Min (from.B, to.B), Math.Max (from.B, to.B) + 1),
				alpha);
		}
	}
}
