/*
 * Checks the core image utility on PNGs built in memory. A helper draws a bitmap of the asked size
 * and returns it as a rewound stream. Resize writes into a second stream, which is read back to
 * compare its format and size with the width and height Resize reported. Other tests cover the
 * size arithmetic alone and the JPEG format descriptor.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Nordenex.Services.Image;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The core's image resizing, as uploads and previews use it.
	/// </summary>
	public class CoreImageTests
	{
		private static MemoryStream Png(int width, int height)
		{
			var stream = new MemoryStream();
			using (var bitmap = new Bitmap(width, height))
			{
				bitmap.SetPixel(0, 0, Color.Red);
				bitmap.Save(stream, ImageFormat.Png);
			}
			// Save leaves the position at the end, so the stream is rewound for Resize to read the
			// image from its first byte.
			stream.Position = 0;
			return stream;
		}

		/// <summary>
		/// 80x60 into 20x20 scales by 0.25 to 20x15, and 10x20 into 40x40 doubles to 20x40; with
		/// only one flag set, an image that would need the other direction keeps its size; box
		/// height 0 leaves the height free, so 80x60 at width 40 gives 40x30.
		/// </summary>
		[Theory]
		[InlineData(80, 60, 20, 20, BXImageUtilityResizingMode.Shrinking | BXImageUtilityResizingMode.Stretching, 20, 15)]
		[InlineData(10, 20, 40, 40, BXImageUtilityResizingMode.Shrinking | BXImageUtilityResizingMode.Stretching, 20, 40)]
		[InlineData(10, 20, 40, 40, BXImageUtilityResizingMode.Shrinking, 10, 20)]
		[InlineData(80, 60, 20, 20, BXImageUtilityResizingMode.Stretching, 80, 60)]
		[InlineData(80, 60, 40, 0, BXImageUtilityResizingMode.Shrinking, 40, 30)]
		public void ImagesAreResizedWithinTheBox(int width, int height, int boxWidth, int boxHeight, BXImageUtilityResizingMode mode, int expectedWidth, int expectedHeight)
		{
			var output = new MemoryStream();
			int actualWidth, actualHeight;
			BXImageUtility.Resize(Png(width, height), output, boxWidth, boxHeight, out actualWidth, out actualHeight, mode);
			Assert.Equal(expectedWidth, actualWidth);
			Assert.Equal(expectedHeight, actualHeight);

			output.Position = 0;
			using (Image result = Image.FromStream(output))
			{
				Assert.Equal(ImageFormat.Png.Guid, result.RawFormat.Guid);
				Assert.Equal(new Size(expectedWidth, expectedHeight), result.Size);
			}
		}

		[Fact]
		public void ImageFormatsAndBadSizes()
		{
			using (var image = new Bitmap(4, 4))
				Assert.Throws<ArgumentException>(() => BXImageUtility.Resize(image, 0, 0));
			var jpeg = new BXImageFormatInfo(ImageFormat.Jpeg);
			Assert.Equal("image/jpeg", jpeg.GetMimeType());
			// An existing other extension is replaced, a missing one is added and a matching one
			// is kept.
			Assert.Equal("a/b.jpg", jpeg.AppendFileExtension("a/b.png"));
			Assert.Equal("a/b.jpg", jpeg.AppendFileExtension("a/b"));
			Assert.Equal("a/b.jpg", jpeg.AppendFileExtension("a/b.jpg"));
		}

		/// <summary>
		/// With fit the image stays inside the box and is not enlarged (100x50 stays); without it
		/// the box is covered, 800x600 scaled by 200/600 giving 266.67, reported as 266.
		/// </summary>
		[Theory]
		[InlineData(800, 600, 200, 200, true, 200, 150)]
		[InlineData(800, 600, 200, 200, false, 266, 200)]
		[InlineData(100, 50, 200, 200, true, 100, 50)]
		public void ImageSizeKeepsTheAspectRatio(int width, int height, int boxWidth, int boxHeight, bool fit, int expectedWidth, int expectedHeight)
		{
			int w, h;
			BXImageUtility.CalculateImageSize(width, height, boxWidth, boxHeight, out w, out h, fit);
			Assert.Equal(expectedWidth, w);
			Assert.Equal(expectedHeight, h);
		}
	}
}
