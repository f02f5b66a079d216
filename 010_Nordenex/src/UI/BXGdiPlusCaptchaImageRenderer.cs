/*
 * Draws a CAPTCHA image with GDI+ and writes it to a stream as JPEG. CreateBitmap paints the
 * layers in order: a background of random colour, random circles, lines and text (lines go over
 * the text when TextUnderLines is set, under it otherwise), an optional wave distortion, and a
 * border. Every random choice comes from one Random instance per renderer. Each colour, angle and
 * gap is drawn from an inclusive range between the image's From and To values, whichever is
 * larger.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;

namespace Nordenex.UI
{
	/// <summary>
	/// Визуализатор изображений CAPTCHA средствами GDI+ (используется, когда библиотека GD
	/// недоступна). Рисует фон, круги, линии (над текстом или под ним, см. TextUnderLines), текст,
	/// волновое искажение и рамку.
	/// </summary>
	public class BXGdiPlusCaptchaImageRenderer : BXCaptchaImageRenderer
	{
		/// <summary>
		/// Quality value passed to the JPEG encoder when one is found.
		/// </summary>
		private const long JpegQuality = 90L;

		private readonly Random rand = new Random();

		/// <summary>
		/// Семейства шрифтов, установленные в системе.
		/// </summary>
		public static string[] AvailableFontFamilies
		{
			get
			{
				// The collection is disposed; only the copied names leave the block.
				using (InstalledFontCollection fonts = new InstalledFontCollection())
				{
					FontFamily[] families = fonts.Families;
					string[] names = new string[families.Length];
					for (int i = 0; i < families.Length; i++)
						names[i] = families[i].Name;
					return names;
				}
			}
		}

		public override void RenderToStream(BXCaptchaImage image, Stream stream)
		{
			using (Bitmap bitmap = CreateBitmap(image))
			{
				ImageCodecInfo jpeg = null;
				// Keeps the last encoder whose FormatID is JPEG.
				foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
					if (codec.FormatID == ImageFormat.Jpeg.Guid)
						jpeg = codec;

				if (jpeg == null)
				{
					// Without a JPEG encoder the image is saved with the default JPEG settings.
					bitmap.Save(stream, ImageFormat.Jpeg);
					return;
				}

				using (EncoderParameters parameters = new EncoderParameters(1))
				{
					parameters.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);
					bitmap.Save(stream, jpeg, parameters);
				}
			}
		}

		/// <summary>
		/// Рисует изображение CAPTCHA с текущим текстом.
		/// </summary>
		public Bitmap CreateBitmap(BXCaptchaImage image)
		{
			// The caller owns the returned bitmap; RenderToStream disposes it through its using
			// block.
			Bitmap canvas = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
			try
			{
				using (Graphics g = Graphics.FromImage(canvas))
				{
					g.SmoothingMode = SmoothingMode.AntiAlias;
					g.TextRenderingHint = TextRenderingHint.AntiAlias;

					using (Brush background = new SolidBrush(RandomColor(image.BackgroundColorFrom, image.BackgroundColorTo, 255)))
						g.FillRectangle(background, 0, 0, image.Width, image.Height);

					for (int i = 0; i < image.NumCircles; i++)
					{
						// Diameter between Height/8 and Height/2 inclusive; a height of 40 gives 5
						// to 20. Centres may fall near the edge, so circles can be cut off.
						int d = rand.Next(image.Height / 8, image.Height / 2 + 1);
						using (Brush circle = new SolidBrush(RandomColor(image.CircleColorFrom, image.CircleColorTo, 255)))
							g.FillEllipse(circle, rand.Next(image.Width) - d / 2, rand.Next(image.Height) - d / 2, d, d);
					}

					if (!image.TextUnderLines)
						DrawLines(g, image);
					DrawText(g, image);
					if (image.TextUnderLines)
						DrawLines(g, image);
				}

				// The distortion builds a new bitmap, so the old one is disposed and replaced.
				if (image.NonlinearDistortion)
				{
					Bitmap waved = Wave(canvas);
					canvas.Dispose();
					canvas = waved;
				}

				// The border is drawn after the wave so its edges stay straight. It uses Width-1
				// and Height-1 because DrawRectangle covers one pixel more than the size given.
				using (Graphics g = Graphics.FromImage(canvas))
				using (Pen border = new Pen(image.BorderColor))
					g.DrawRectangle(border, 0, 0, image.Width - 1, image.Height - 1);

				return canvas;
			}
			catch
			{
				// On any failure the partly drawn bitmap is released before the exception goes on.
				canvas.Dispose();
				throw;
			}
		}

		private void DrawLines(Graphics g, BXCaptchaImage image)
		{
			for (int i = 0; i < image.NumLines; i++)
				using (Pen line = new Pen(RandomColor(image.LineColorFrom, image.LineColorTo, 255)))
					g.DrawLine(line, rand.Next(image.Width), rand.Next(image.Height), rand.Next(image.Width), rand.Next(image.Height));
		}

		/// <summary>
		/// Каждый символ получает свой цвет, наклон и отступ; текст начинается с LeftOffset и
		/// центрируется по вертикали. TextTransparency (0..100 %) задает прозрачность.
		/// </summary>
		private void DrawText(Graphics g, BXCaptchaImage image)
		{
			// Turns 0..100 % into alpha. For example, 0 gives 255 (opaque), 100 gives 0, and 50
			// gives 255 - 12750/100 = 128.
			int alpha = 255 - image.TextTransparency * 255 / 100;
			float x = image.LeftOffset;

			using (FontFamily family = new FontFamily(ChooseFont(image)))
			using (Font font = new Font(family, image.FontSize, FontStyle.Regular, GraphicsUnit.Pixel))
			{
				foreach (char c in image.Text)
				{
					string symbol = c.ToString();
					// Degrees, inclusive of both bounds whichever of From and To is larger.
					float angle = rand.Next(Math.Min(image.VertAngleOfDipFrom, image.VertAngleOfDipTo), Math.Max(image.VertAngleOfDipFrom, image.VertAngleOfDipTo) + 1);
					SizeF size = g.MeasureString(symbol, font, PointF.Empty, StringFormat.GenericTypographic);

					GraphicsState state = g.Save();
					// Moves the origin to the character's centre, at the image's vertical middle,
					// so the rotation turns the symbol about itself.
					g.TranslateTransform(x + size.Width / 2, image.Height / 2f);
					g.RotateTransform(-angle);
					using (Brush brush = new SolidBrush(RandomColor(image.FontColorFrom, image.FontColorTo, alpha)))
						g.DrawString(symbol, font, brush, -size.Width / 2, -size.Height / 2, StringFormat.GenericTypographic);
					// Restoring the state keeps this symbol's rotation from affecting the next
					// one.
					g.Restore(state);

					// Advances by the symbol width plus a random gap; with SymbolDistanceFrom 2
					// and To 5 the gap is 2 to 5 pixels.
					x += size.Width + rand.Next(Math.Min(image.SymbolDistanceFrom, image.SymbolDistanceTo), Math.Max(image.SymbolDistanceFrom, image.SymbolDistanceTo) + 1);
				}
			}
		}

		/// <summary>
		/// Шрифт CAPTCHA, если задан; иначе случайное установленное семейство из белого списка,
		/// иначе любое установленное.
		/// </summary>
		private string ChooseFont(BXCaptchaImage image)
		{
			if (!string.IsNullOrEmpty(image.Font))
				return image.Font;

			List<string> whitelist = new List<string>();
			// Names are split on ';' and trimmed, and blanks are dropped, so "Arial; ;Verdana"
			// yields Arial and Verdana.
			foreach (string name in (image.FontWhitelist ?? string.Empty).Split(';'))
				if (name.Trim().Length > 0)
					whitelist.Add(name.Trim());

			List<string> installed = new List<string>();
			string[] available = AvailableFontFamilies;
			// Matching ignores case, but the installed spelling of the name is kept.
			foreach (string family in available)
				if (whitelist.Exists(name => string.Equals(name, family, StringComparison.OrdinalIgnoreCase)))
					installed.Add(family);

			// No whitelisted family installed means any installed family may be chosen.
			if (installed.Count == 0)
				installed.AddRange(available);
			if (installed.Count == 0)
				return FontFamily.GenericSansSerif.Name;
			return installed[rand.Next(installed.Count)];
		}

		/// <summary>
		/// Сдвигает точки вдоль двух синусоид, чтобы буквы нельзя было распознать по прямым контурам.
		/// </summary>
		private Bitmap Wave(Bitmap source)
		{
			int w = source.Width;
			int h = source.Height;
			double periodX = rand.Next(25, 40);
			double periodY = rand.Next(10, 20);
			double amplitudeX = rand.Next(2, 4);
			double amplitudeY = rand.Next(1, 3);
			double phase = rand.NextDouble() * Math.PI * 2;

			// Starts as a copy, so pixels whose shifted source falls outside the image keep their
			// original colour.
			Bitmap result = new Bitmap(source);
			for (int y = 0; y < h; y++)
			{
				for (int x = 0; x < w; x++)
				{
					// The horizontal shift depends on the row and the vertical shift on the
					// column. Each is truncated toward zero, so an amplitude of 3 shifts by at
					// most 2 pixels.
					int sx = x + (int)(amplitudeX * Math.Sin(2 * Math.PI * y / periodX + phase));
					int sy = y + (int)(amplitudeY * Math.Sin(2 * Math.PI * x / periodY + phase));
					if (sx >= 0 && sx < w && sy >= 0 && sy < h)
						result.SetPixel(x, y, source.GetPixel(sx, sy));
				}
			}
			return result;
		}

		/// <summary>
		/// Цвет, каждая составляющая которого лежит между составляющими from и to.
		/// </summary>
		private Color RandomColor(Color from, Color to, int alpha)
		{
			// Each channel is chosen separately within its inclusive range, while alpha is passed
			// in unchanged.
			return Color.FromArgb(
				alpha,
				rand.Next(Math.Min(from.R, to.R), Math.Max(from.R, to.R) + 1),
				rand.Next(Math.Min(from.G, to.G), Math.Max(from.G, to.G) + 1),
				rand.Next(Math.Min(from.B, to.B), Math.Max(from.B, to.B) + 1));
		}
	}
}
