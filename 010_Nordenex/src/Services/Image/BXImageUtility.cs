using System;
using System.IO;
using System.Web.Hosting;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

using Nordenex.IO;

namespace Nordenex.Services.Image
{
	using Image = System.Drawing.Image;

	/// <summary>
	/// Contains utility functions for image-files processing.
	/// </summary>
	public static class BXImageUtility
	{
		public const string UploadFolder = "upload";

		/// <summary>
		/// Calculates image size during resize saving image aspect ratio.
		/// </summary>
		/// <param name="width">Calculated image width.</param>
		/// <param name="height">Calculated image height.</param>
		/// <param name="fit">Determines fit image into area with maximum possible size.</param>
		/// <exception cref="System.DivideByZeroException">Occurs if any default width or height parameter is less than zero.</exception>
		public static void CalculateImageSize(
			int imageWidth, int imageHeight,
			int defaultWidth, int defaultHeight,
			out int width, out int height, bool fit)
		{
			// Starting from the requested size keeps the outputs set even though both branches
			// below overwrite them; with defaultHeight of 0 the ratios become infinity or NaN
			// rather than throwing, since the division is done in double.
			width = defaultWidth; height = defaultHeight;
			double xyImageRatio = (double)imageWidth / (double)imageHeight;
			double xyDefaultRatio = (double)defaultWidth / (double)defaultHeight;

			// if fit required then setup image in area with size := {max(width, height)}
			// if not setup image in area with size := {min(width, height)}
			bool fitByWidth = (xyImageRatio > xyDefaultRatio) ^ (!fit);

			double wImageRatio = (double)imageWidth / (double)defaultWidth;
			double hImageRatio = (double)imageHeight / (double)defaultHeight;
			// Example: image 800x600 into 200x200 with fit gives ratios 4 and 3, picks 4, result
			// 200x150.
			double fitResizeRatio = (fitByWidth) ? wImageRatio : hImageRatio;		// Whole resize ratio
			
			// Ratios of 1 or less mean the image already fits, so it is never enlarged here.
			if (fitResizeRatio > 1)
			{
				height = (int)Math.Truncate(imageHeight / fitResizeRatio);
				width = (int)Math.Truncate(imageWidth / fitResizeRatio);
			} else
			{
				height = imageHeight;
				width = imageWidth;
			}
		}

		/// <summary>
		/// Resizes image located at file <paramref name="srcPath"/>
		/// </summary>
		public static Image Resize(string srcPath, int width, int height, out ImageFormat srcFormat, out int actualWidth, out int actualHeight)
		{
			// The source is disposed on return, so RawFormat is read before leaving the block; the
			// returned image is a new bitmap and belongs to the caller.
			using (Image srcImage = Image.FromFile(srcPath))
			{
				Image res = Resize(srcImage, width, height, out actualWidth, out actualHeight);
				srcFormat = srcImage.RawFormat;

				return res;
			}
		}

		/// <summary>
		/// Resizes image located at file <paramref name="srcPath"/>
		/// </summary>
		public static void Resize(string srcPath, string dstPath, int width, int height)
		{
			using (Image srcImage = Image.FromFile(srcPath))
			{
				Resize(srcImage, dstPath, width, height);
			}
		}

		/// <summary>
		/// Resizes image located at stream <paramref name="srcStream"/>
		/// </summary>
		public static void Resize(Stream srcStream, string dstPath, int width, int height)
		{
			using (Image srcImage = Image.FromStream(srcStream))
			{
				Resize(srcImage, dstPath, width, height);
			}
		}

		/// <summary>
		/// Resizes given image and saves it in <paramref name="dstPath"/>
		/// </summary>
		public static void Resize(Image src, string dstPath, int width, int height)
		{
			using (Image dstImage = Resize(src, width, height))
			{
				dstImage.Save(dstPath, src.RawFormat);
			}
		}

		/// <summary>
		/// Resizes given image and save it within destination <paramref name="dstStream"/>
		/// </summary>
		public static void Resize(Image src, Stream dstStream, int width, int height)
		{
			using (Image dstImage = Resize(src, width, height))
			{
				dstImage.Save(dstStream, src.RawFormat);
			}
		}

		/// <summary>
		/// Resizes image from <paramref name="srcStream"/> and save a result within <paramref name="dstStream"/>
		/// </summary>
		public static void Resize(Stream srcStream, Stream dstStream, int width, int height)
		{
			Resize(
				srcStream,
				dstStream,
				width,
				height,
				BXImageUtilityResizingMode.Shrinking | BXImageUtilityResizingMode.Stretching);
		}

		/// <summary>
		/// Resizes image within stream <paramref name="srcStream"/> and saves the result within stream <paramref name="dstStream"/>
		/// </summary>
		public static void Resize(Stream srcStream, Stream dstStream, int width, int height, out int actualWidth, out int actualHeight, BXImageUtilityResizingMode mode)
		{
			using (Image srcImage = Image.FromStream(srcStream))
			{
				// Copy the source unchanged when it already has the exact size, or when the mode
				// forbids growing or shrinking and both sides lie on the allowed side; a combined
				// Shrinking | Stretching value matches neither single-mode test, so it always
				// resizes unless sizes are equal.
				if (srcImage.Width == width && srcImage.Height == height ||
					mode == BXImageUtilityResizingMode.Shrinking && srcImage.Width < width && srcImage.Height < height ||
					mode == BXImageUtilityResizingMode.Stretching && srcImage.Width > width && srcImage.Height > height)
				{
					srcImage.Save(dstStream, srcImage.RawFormat);
					actualWidth = srcImage.Width;
					actualHeight = srcImage.Height;
				}
				else
				{
					// The actual size reported is that of the resized bitmap, not the requested
					// one.
					using (Image dstImage = Resize(srcImage, width, height, out actualWidth, out actualHeight))
					{
						dstImage.Save(dstStream, srcImage.RawFormat);
					}
				}
			}
		}

		/// <summary>
		/// Resizes image within stream <paramref name="srcStream"/> to width <paramref name="width"/> and height <paramref name="height"/>
		/// and returns object <see cref="Image"/> representing resized location.
		/// </summary>
		public static Image Resize(Stream srcStream, int width, int height, BXImageUtilityResizingMode mode)
		{
			Image srcImage = Image.FromStream(srcStream);
			bool disposeImage = true;

			try 
			{
				if (srcImage.Width == width && srcImage.Height == height ||
					mode == BXImageUtilityResizingMode.Shrinking && srcImage.Width < width && srcImage.Height < height ||
					mode == BXImageUtilityResizingMode.Stretching && srcImage.Width > width && srcImage.Height > height)
				{
					// The source is handed back as is, so the finally block must not dispose it;
					// the caller then owns it.
					disposeImage = false; // В случае успеха ресурсы освобождает потребитель
					return srcImage;
				}
				else
				{
					// The resized copy is a new bitmap, so the source is disposed in finally.
					return Resize(srcImage, width, height);
				}
			}
			finally 
			{
				if (disposeImage)
					srcImage.Dispose();
			}			
		}

		/// <summary>
		/// Resizes image within stream <paramref name="srcStream"/> and saves the result within stream <paramref name="dstStream"/>
		/// </summary>
		public static void Resize(Stream srcStream, Stream dstStream, int width, int height, BXImageUtilityResizingMode mode)
		{
			using (Image srcImage = Image.FromStream(srcStream))
			{
				if (srcImage.Width == width && srcImage.Height == height ||
					mode == BXImageUtilityResizingMode.Shrinking && srcImage.Width < width && srcImage.Height < height ||
					mode == BXImageUtilityResizingMode.Stretching && srcImage.Width > width && srcImage.Height > height)
				{
					srcImage.Save(dstStream, srcImage.RawFormat);
				}
				else
				{
					using (Image dstImage = Resize(srcImage, width, height))
					{
						dstImage.Save(dstStream, srcImage.RawFormat);
					}
				}
			}
		}

		/// <summary>
		/// Resizes given image to width <paramref name="width"/> and height <paramref name="height"/>
		/// and returns object <see cref="Image"/> representing resized location.
		/// </summary>
		public static Image Resize(Image src, int width, int height)
		{
			int dummy0, dummy1; // unused
			return Resize(src, width, height, out dummy0, out dummy1);
		}

		/// <summary>
		/// Resizes given image to width <paramref name="width"/> and height <paramref name="height"/>
		/// and returns object <see cref="Image"/> representing resized location.
		/// </summary>
		public static Image Resize(Image src, int width, int height, out int actualWidth, out int actualHeight)
		{
			PixelFormat srcFormat = src.PixelFormat;
			// Indexed 8-bit bitmaps take a separate path that currently goes through the same RGB
			// resize.
			if (srcFormat == PixelFormat.Format8bppIndexed && src is Bitmap)
				return ResizeIndexed((Bitmap)src, width, height, out actualWidth, out actualHeight);
			else
				return ResizeRgb(src, width, height, out actualWidth, out actualHeight);
		}

		private static void AdjustSizes(int srcWidth, int srcHeight,
			ref int dstWidth, ref int dstHeight)
		{
			// At least one target side must be positive; a non-positive side is derived from the
			// other to keep proportions.
			if (dstWidth <= 0 && dstHeight <= 0)
				throw new ArgumentException("widht and height");

			if (dstWidth <= 0)
				dstWidth = Convert.ToInt32(srcWidth * ((double)dstHeight / (double)srcHeight));
			else if (dstHeight <= 0)
				dstHeight = Convert.ToInt32(srcHeight * ((double)dstWidth / (double)srcWidth));

			double wFactor = (double)srcWidth / (double)dstWidth;
			double hFactor = (double)srcHeight / (double)dstHeight;
			// The larger factor wins so the result fits inside the box on both sides, e.g. 800x600
			// into 200x200 gives factor 4 and 200x150; smaller sources are enlarged.
			double factor = (wFactor >= hFactor) ? wFactor : hFactor;

			dstWidth = Convert.ToInt32(Math.Truncate(srcWidth / factor));
			dstHeight = Convert.ToInt32(Math.Truncate(srcHeight / factor));
		}

		private static Bitmap ResizeIndexed(Bitmap src, int width, int height,
			out int actualWidth, out int actualHeight)
		{
			return (Bitmap)ResizeRgb(src, width, height, out actualWidth, out actualHeight);
		}

		private static Image ResizeRgb(Image src, int width, int height, out int actualWidth, out int actualHeight)
		{
			actualWidth = width;
			actualHeight = height;

			AdjustSizes(src.Width, src.Height, ref actualWidth, ref actualHeight);
			
			// Индексированные форматы ресайзятся с ошибками - ресайзим 32 bit
			PixelFormat dstFormat = src.PixelFormat;
			// Indexed formats cannot be drawn into through Graphics, so the target becomes 32-bit
			// ARGB.
			switch (dstFormat)
			{
				case PixelFormat.Format1bppIndexed:
				case PixelFormat.Format4bppIndexed:
				case PixelFormat.Format8bppIndexed:
					dstFormat = PixelFormat.Format32bppArgb;
					break;
			}

			Bitmap dst = new Bitmap(actualWidth, actualHeight, dstFormat);
			
			// New bitmap in GDI+ is filled with white color, but newly created
			// jpegs are fully transparent that blocks filling color in them.
			dst.MakeTransparent();

			using (Graphics gfx = Graphics.FromImage(dst))
			{
				gfx.CompositingQuality = CompositingQuality.Default;
				gfx.SmoothingMode = SmoothingMode.Default;
				gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;

				// The white fill covers the requested box, which may exceed the bitmap; drawing
				// outside is clipped, so transparent areas of the source end up white.
				gfx.FillRectangle(Brushes.White, 0, 0, width, height);
				gfx.DrawImage(src, 0, 0, actualWidth, actualHeight);
			}

			return dst;
		}
		
		/// <summary> 
		/// Decreases original image size to fit new size by setting actual width or height.
		/// Resize image is saved in 'upload' subfolder in same folder as original image is.
		/// If original image doesn't exist method returns empty path and calculated sizes.
		/// </summary> 
		/// <param name="image">Original image file of <see cref="BXFile"/> type</param>
		/// <param name="resizeWidth">New image width</param>
		/// <param name="resizeHeight">New image height</param>
		/// <returns>
		/// <see cref="BXImageInfo"/> consists paths to resized image<br />and it's actual sizes.
		/// Except case when source image doesn't exist: in this case return empty path and calculated sizes.
		///</returns>
		public static BXImageInfo GetResizedImage(BXFile image, int resizeWidth, int resizeHeight)
		{
			// Images already within the box are served from their original path with no copy made.
			if (image.Height <= resizeHeight && image.Width <= resizeWidth)
				return new BXImageInfo(image.Width, image.Height, image.FilePath);

			int width = image.Width;
			int height = image.Height;
	
			double xyRatio = (double)width / (double)resizeWidth;
			double yxRatio = (double)height / (double)resizeHeight;
			// Same fit-inside rule as AdjustSizes, computed here so the cached file name can be
			// built before any resize.
			double resizeRatio = (xyRatio >= yxRatio) ? xyRatio : yxRatio;

			int actualWidth = Convert.ToInt32(Math.Truncate(width / resizeRatio));
			int actualHeight = Convert.ToInt32(Math.Truncate(height / resizeRatio));

			string srcFilePath = HostingEnvironment.MapPath(image.FilePath);
			// Cached copies live in the upload subfolder beside the original.
			string dstDirPath = String.Format("{0}{1}{2}",
				srcFilePath.Substring(0, srcFilePath.LastIndexOf(BXPath.DirectorySeparatorChar)),
				BXPath.DirectorySeparatorChar,
				UploadFolder);

			int iDot = image.FileName.LastIndexOf('.');
			// The name carries the computed size, e.g. photo.jpg at 200x150 becomes
			// upload/photo_200x150.jpg, so each size is cached once.
			string dstFilePath = String.Format("{0}{1}{2}_{3}x{4}{5}",
				dstDirPath,
				BXPath.DirectorySeparatorChar,
				(iDot > 0) ? image.FileName.Substring(0, iDot) : image.FileName,
				actualWidth.ToString(), actualHeight.ToString(),
				System.Web.VirtualPathUtility.GetExtension(image.FilePath));

			if (!File.Exists(dstFilePath))
			{
				if (!Directory.Exists(dstDirPath))
					Directory.CreateDirectory(dstDirPath);

				ImageFormat srcFormat = null;
				int dummy1, dummy2;
				if (File.Exists(srcFilePath))
				{
					using (Image resizedImage = Resize(srcFilePath, resizeWidth, resizeHeight, out srcFormat, out dummy1, out dummy2))
					{
						try
						{
							// CreateNew fails if another request wrote the same file first; the
							// empty catch drops that and any other save error, leaving the path
							// returned anyway.
							using (FileStream sink = new FileStream(dstFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
							{
								resizedImage.Save(sink, srcFormat);
							}
						}
						catch { }
					}
				}
				else
				{
					// If original image doesn't exist can't create resized one
					dstFilePath = String.Empty;
				}
			}
			// When the source file is missing the path is empty but the computed sizes are still
			// returned.
			return new BXImageInfo(actualWidth, actualHeight, dstFilePath);
		}
	}

	/// <summary>
	/// Union of <c>filePath</c>, <c>Width</c>, <c>Height</c> information.
	/// </summary>
	public class BXImageInfo
	{
		private int height;
		private int width;
		private string filePath;

		/// <summary>
		/// Image height.
		/// </summary>
		public int Height
		{
			get { return height; }
			set { height = value; }
		}

		/// <summary>
		/// Image width.
		/// </summary>
		public int Width
		{
			get { return width; }
			set { width = value; }
		}

		/// <summary>
		/// Image local path.
		/// </summary>
		public string FilePath
		{
			get { return filePath; }
			set { filePath = value; }
		}

		/// <summary>
		/// Basic constructor.
		/// </summary>
		public BXImageInfo()
		{

		}

		/// <summary>
		/// Constructs image info using predefined values.
		/// </summary>
		public BXImageInfo(int Width, int Height, string FilePath)
		{
			this.width = Width;
			this.height = Height;
			this.filePath = FilePath;
		}

		/// <summary>
		/// Constructs image info using predefined <see cref="BXFile"/> source.
		/// </summary>
		public BXImageInfo(BXFile file)
		{
			this.width = file.Width;
			this.height = file.Height;
			this.filePath = file.FilePath;
		}
	}

	/// <summary>
	/// Инкапсулирует информацию, зависящую от формата изображения.
	/// </summary>
	public class BXImageFormatInfo
	{
		private ImageFormat format;

		public BXImageFormatInfo(ImageFormat format)
		{
			if (format == null)
				throw new ArgumentNullException("format");

			this.format = format;
		}

		public ImageFormat Format
		{
			get { return this.format; }
		}

		public string GetFileExtension()
		{
			return GetFileExtensionByImageFormat(this.format);
		}

		public string GetMimeType()
		{
			return GetMimeTypeByImageFormat(this.format);
		}

		/// <summary>
		/// Добавляет окончание, соответстветствующее текущему формату изображения, к имеющейся строковой информации о местоположении файла.
		/// Если информация о местоположении содержит окончание, соответстветствующее другому формату изображениями, то это окончание будет заменено.
		/// Если указанный путь не содержит ни одного окончания, то окончание будет добавлено.
		/// </summary>
		/// <param name="filePath">Представляет информацию о местоположении файла.</param>
		public string AppendFileExtension(string filePath)
		{
			if (String.IsNullOrEmpty(filePath))
				return String.Empty;

			string ext = GetFileExtension();

			int index = filePath.LastIndexOf('.');
			// An existing matching extension is kept; the comparison is case-sensitive, so ".JPG"
			// is replaced by ".jpg".
			if (index >= 0 && String.Equals(filePath.Substring(index), ext))
				return filePath;
			if (index < 0)
				return filePath + GetFileExtension();
			// Only the text after the last dot is replaced, so a dot inside a folder name with no
			// dot in the file name cuts the path there.
			return filePath.Substring(0, index) + GetFileExtension();
		}

		public static string GetFileExtensionByImageFormat(ImageFormat format)
		{
			if (format == null)
				return String.Empty;

			Guid fmt = format.Guid;

			if (fmt == ImageFormat.Bmp.Guid)
				return ".bmp";

			if (fmt == ImageFormat.Emf.Guid)
				return ".emf";

			if (fmt == ImageFormat.Exif.Guid)
				return ".exif";

			if (fmt == ImageFormat.Gif.Guid)
				return ".gif";

			if (fmt == ImageFormat.Icon.Guid)
				return ".ico";

			if (fmt == ImageFormat.Jpeg.Guid)
				return ".jpg";

			if (fmt == ImageFormat.Png.Guid)
				return ".png";

			if (fmt == ImageFormat.Tiff.Guid)
				return ".tif";

			if (fmt == ImageFormat.Wmf.Guid)
				return ".wmf";

			// Unknown formats, including MemoryBmp, yield an empty extension.
			return String.Empty;
		}

		public static string GetMimeTypeByImageFormat(ImageFormat format)
		{
			if (format == null)
				return String.Empty;

			Guid fmt = format.Guid;

			if (fmt == ImageFormat.Bmp.Guid)
				return "image/bmp";

			// Exif has no entry here, so it returns an empty MIME type.
			if (fmt == ImageFormat.Emf.Guid)
				return "image/x-emf";

			if (fmt == ImageFormat.Gif.Guid)
				return "image/gif";

			if (fmt == ImageFormat.Icon.Guid)
				return "image/x-icon";

			if (fmt == ImageFormat.Jpeg.Guid)
				return "image/jpeg";

			if (fmt == ImageFormat.Png.Guid)
				return "image/png";

			if (fmt == ImageFormat.Tiff.Guid)
				return "image/tiff";

			if (fmt == ImageFormat.Wmf.Guid)
				return "image/wmf";

			return String.Empty;
		}
	}
}
