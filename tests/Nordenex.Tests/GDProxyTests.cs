/*
 * Draws with BXGDImage through libgd, reads the pixels back, checks palette colour ownership and
 * disposal, and renders captchas through the renderer found by reflection. gdFTUseFontConfig is a
 * process-wide setting, so the tests that switch it change it for every later test. Decode reads
 * the JPEG output back through System.Drawing, which is why those colour checks use ranges.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using Nordenex.GDImport;
using Nordenex.GDProxy;
using Nordenex.UI;
using Xunit;

namespace Nordenex.Tests
{
	// Images drawn by Debian's libgd through the part's P/Invoke layer, and the captcha renderer the
	// core loads by name. One class, so that libgd's process-wide font setting is changed by one
	// test at a time.
	public class GDProxyTests
	{
		/// <summary>
		/// The font file that StringFT is given directly.
		/// </summary>
		private const string DejaVuSans = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";

		private static Bitmap Decode(byte[] jpeg)
		{
			return new Bitmap(new MemoryStream(jpeg));
		}

		/// <summary>
		/// Components are in red, green, blue, alpha order, as libgd reports them for the colour.
		/// Alpha 0 is opaque.
		/// </summary>
		private static int[] Components(BXGDImage image, BXGDColor color)
		{
			return new[] { image.GetRed(color), image.GetGreen(color), image.GetBlue(color), image.GetAlpha(color) };
		}

		#region Drawing

		[Fact]
		public void ImageIsDrawnWrittenAndSavedAsJpeg()
		{
			byte[] jpeg;
			// A true-colour image; the palette test passes false.
			using (BXGDImage image = new BXGDImage(120, 40, true))
			{
				image.Fill(0, 0, image.ColorAllocate(255, 255, 255));
				image.FilledEllipse(20, 20, 16, 16, image.ColorAllocate(200, 0, 0));
				image.Line(0, 39, 119, 39, image.ColorAllocate(0, 0, 255));
				image.Rectangle(0, 0, 119, 38, image.ColorAllocate(0, 128, 0));
				image.SetPixel(new BXGDPoint(60, 5), image.ColorAllocateAlpha(10, 20, 30, 64));

				Assert.Equal(new[] { 200, 0, 0, 0 }, Components(image, image.GetPixel(20, 20)));
				Assert.Equal(new[] { 0, 0, 255, 0 }, Components(image, image.GetPixel(new BXGDPoint(50, 39))));
				Assert.Equal(new[] { 0, 128, 0, 0 }, Components(image, image.GetPixel(119, 20)));
				// A half-transparent colour is blended into the white below it.
				int[] blended = Components(image, image.GetPixel(60, 5));
				// Alpha 64 is about half of libgd's 0–127 range. The blended pixel must fall
				// between the drawn colour and white and still be opaque.
				Assert.True(blended[0] > 10 && blended[0] < 255 && blended[2] > 30 && blended[2] < 255 && blended[3] == 0);

				// The list starts with an extra point. After the call it holds exactly four:
				// libgd's bounding box corners, lower-left, lower-right, upper-right and
				// upper-left.
				List<BXGDPoint> box = new List<BXGDPoint> { new BXGDPoint(-1, -1) };
				// A null return means success; on failure libgd's message comes back (see the
				// missing font test).
				Assert.Null(image.StringFT(box, image.ColorAllocate(0, 0, 0).Index, DejaVuSans, 14, 0, 40, 30, "Ab3", false));
				Assert.Equal(4, box.Count);
				Assert.True(box[1].X > box[0].X && box[0].Y > box[2].Y);

				MemoryStream stream = new MemoryStream();
				image.SaveJpeg(stream, 90);
				jpeg = stream.ToArray();
			}

			// FF D8 is the JPEG start-of-image marker.
			Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { jpeg[0], jpeg[1] });
			using (Bitmap bitmap = Decode(jpeg))
			{
				Assert.Equal(new Size(120, 40), bitmap.Size);
				Color ellipse = bitmap.GetPixel(20, 20);
				// Loose limits because JPEG compression shifts the colours.
				Assert.True(ellipse.R > 150 && ellipse.G < 60 && ellipse.B < 60);
				Assert.True(bitmap.GetPixel(110, 20).GetBrightness() > 0.9f);
			}
		}

		[Fact]
		public void PaletteColoursComeFromTheImageTablesAndAreDeallocatedOnlyByTheirImage()
		{
			using (BXGDImage image = new BXGDImage(10, 10, false))
			using (BXGDImage other = new BXGDImage(10, 10, false))
			{
				image.ColorAllocate(1, 2, 3);
				BXGDColor color = image.ColorAllocateAlpha(10, 20, 30, 64);
				// The first allocation took index 0, so this one gets 1.
				Assert.Equal(1, color.Index);
				Assert.Equal(new[] { 10, 20, 30, 64 }, Components(image, color));

				// A colour can only be freed by its own image; the failed call leaves it
				// allocated.
				Assert.Throws<InvalidOperationException>(() => other.ColorDeallocate(color));
				Assert.True(color.IsAllocated);

				image.ColorDeallocate(color);
				Assert.False(color.IsAllocated);
				Assert.Null(color.Image);
				// Freeing it a second time is allowed.
				image.ColorDeallocate(color);
				// The freed slot is handed out again.
				Assert.Equal(1, image.ColorAllocate(40, 50, 60).Index);
			}
		}

		[Fact]
		public void MeasuringDrawsNothingAndAMissingFontIsReportedByLibgd()
		{
			using (BXGDImage image = new BXGDImage(60, 30, true))
			{
				List<BXGDPoint> box = new List<BXGDPoint>();
				// The last argument true only measures. The pixel keeps the new image's black
				// (0,0,0,0).
				Assert.Null(image.StringFT(box, image.ColorAllocate(255, 255, 255).Index, DejaVuSans, 14, 0, 5, 25, "W", true));
				Assert.Equal(4, box.Count);
				Assert.Equal(new[] { 0, 0, 0, 0 }, Components(image, image.GetPixel(10, 20)));

				// Without fontconfig a font is a file; the renderer's Create turns fontconfig on again.
				BXGDImport.gdFTUseFontConfig(0);
				Assert.Equal("Could not find/open font", image.StringFT(box, 0, "/nonexistent/font.ttf", 14, 0, 5, 25, "W", false));
			}
		}

		[Fact]
		public void DisposedImageRefusesEveryCallAndDisposesOnce()
		{
			BXGDImage image = new BXGDImage(5, 5, true);
			BXGDColor color = image.ColorAllocate(1, 1, 1);
			image.Dispose();
			// A second Dispose does not throw.
			image.Dispose();

			Assert.True(image.IsDisposed);
			Assert.Throws<InvalidOperationException>(() => image.GetHandle());
			Assert.Throws<InvalidOperationException>(() => image.SetPixel(1, 1, color));
			Assert.Throws<InvalidOperationException>(() => image.SaveJpeg(new MemoryStream(), 80));
		}

		#endregion

		#region Captcha

		[Fact]
		public void CaptchaRendererIsLoadedByNameAndWritesTheCaptchaAsJpeg()
		{
			// As BXCaptchaImage finds it: the assembly by name, then Create and AvailableFontFamilies.
			Type type = Assembly.Load("Nordenex.GDProxy").GetType("Nordenex.GDProxy.BXGdCaptchaImageRenderer", false);
			MethodInfo create = type.GetMethod("Create", BindingFlags.Public | BindingFlags.Static);
			PropertyInfo families = type.GetProperty("AvailableFontFamilies", BindingFlags.Public | BindingFlags.Static);
			BXCaptchaImageRenderer renderer = (BXCaptchaImageRenderer)create.Invoke(null, new object[0]);
			Assert.Contains("DejaVu Sans", (string[])families.GetValue(null, new object[0]));

			BXCaptchaImage captcha = new BXCaptchaImage();
			captcha.NumCircles = 3;
			captcha.NumLines = 2;
			captcha.BorderColor = Color.FromArgb(0, 0, 255);
			MemoryStream stream = new MemoryStream();
			renderer.RenderToStream(captcha, stream);

			using (Bitmap bitmap = Decode(stream.ToArray()))
			{
				// The JPEG has the captcha's own width and height.
				Assert.Equal(new Size(captcha.Width, captcha.Height), bitmap.Size);
				// The middle of the left edge must be the blue border.
				Color border = bitmap.GetPixel(0, captcha.Height / 2);
				Assert.True(border.B > 150 && border.R < 100 && border.G < 100);

				// The text is drawn in the dark font colours on the light background.
				int dark = 0;
				// The one-pixel border is left out of the dark-pixel count.
				for (int x = 1; x < captcha.Width - 1; x++)
					for (int y = 1; y < captcha.Height - 1; y++)
						if (bitmap.GetPixel(x, y).GetBrightness() < 0.3f)
							dark++;
				Assert.True(dark > 50, "no text drawn");
			}
		}

		[Fact]
		public void CaptchaFontComesFromTheCaptchaOrItsWhitelist()
		{
			BXCaptchaImageRenderer renderer = BXGdCaptchaImageRenderer.Create();
			BXCaptchaImage captcha = new BXCaptchaImage();
			captcha.NonlinearDistortion = false;

			// A family fontconfig doesn't know is matched to the closest installed one.
			captcha.FontWhitelist = "no such family";
			MemoryStream whitelisted = new MemoryStream();
			renderer.RenderToStream(captcha, whitelisted);
			Assert.True(whitelisted.Length > 0);

			// Without fontconfig the captcha's own font must be a font file.
			BXGDImport.gdFTUseFontConfig(0);
			captcha.Font = "/nonexistent/font.ttf";
			Assert.Throws<InvalidOperationException>(() => renderer.RenderToStream(captcha, new MemoryStream()));
			// Turns fontconfig back on so that later tests can find fonts by family name again.
			BXGDImport.gdFTUseFontConfig(1);
		}

		#endregion
	}
}
