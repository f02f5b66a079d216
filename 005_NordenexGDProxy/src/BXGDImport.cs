using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Nordenex.GDImport {
	/// <summary>
	/// P/Invoke declarations of the libgd functions that BXGDImage calls. The library is named
	/// bgd as on Windows (bin/bgd.dll); under Mono the dllmap in Nordenex.GDProxy.dll.config
	/// maps it to Debian's libgd.so.3.
	/// </summary>
	public static class BXGDImport {
		private const string LibraryName = "bgd";

		[DllImport (LibraryName)]
		public static extern IntPtr gdImageCreate (int sx, int sy);

		[DllImport (LibraryName)]
		public static extern IntPtr gdImageCreateTrueColor (int sx, int sy);

		[DllImport (LibraryName)]
		public static extern void gdImageDestroy (IntPtr im);

		[DllImport (LibraryName)]
		public static extern void gdImageCopy (IntPtr dst, IntPtr src, int dstX, int dstY, int srcX, int srcY, int w, int h);

		[DllImport (LibraryName)]
		public static extern int gdImageColorAllocate (IntPtr im, int r, int g, int b);

		[DllImport (LibraryName)]
		public static extern int gdImageColorAllocateAlpha (IntPtr im, int r, int g, int b, int a);

		[DllImport (LibraryName)]
		public static extern void gdImageColorDeallocate (IntPtr im, int color);

		[DllImport (LibraryName)]
		public static extern void gdImageFill (IntPtr im, int x, int y, int color);

		[DllImport (LibraryName)]
		public static extern void gdImageFilledEllipse (IntPtr im, int cx, int cy, int w, int h, int color);

		[DllImport (LibraryName)]
		public static extern void gdImageLine (IntPtr im, int x1, int y1, int x2, int y2, int color);

		[DllImport (LibraryName)]
		public static extern void gdImageRectangle (IntPtr im, int x1, int y1, int x2, int y2, int color);

		[DllImport (LibraryName)]
		public static extern int gdImageGetPixel (IntPtr im, int x, int y);

		[DllImport (LibraryName)]
		public static extern void gdImageSetPixel (IntPtr im, int x, int y, int color);

		/// <summary>
		/// Returns a buffer allocated by libgd holding size bytes of JPEG data; it is released
		/// with gdFree.
		/// </summary>
		[DllImport (LibraryName)]
		public static extern IntPtr gdImageJpegPtr (IntPtr im, out int size, int quality);

		[DllImport (LibraryName)]
		public static extern void gdFree (IntPtr m);

		/// <summary>
		/// With a non-zero flag, font names given to gdImageStringFT are fontconfig patterns
		/// (family names); returns 0 when libgd was built without fontconfig.
		/// </summary>
		[DllImport (LibraryName)]
		public static extern int gdFTUseFontConfig (int flag);

		[DllImport (LibraryName, EntryPoint = "gdImageStringFT")]
		private static extern IntPtr gdImageStringFTNative (IntPtr im, int[] brect, int fg, string fontlist, double ptsize, double angle, int x, int y, byte[] text);

		/// <summary>
		/// libgd reads the text as UTF-8, so it is passed as NUL-terminated UTF-8 bytes. It returns
		/// null on success or a static error message that must not be freed, so the message is
		/// copied instead of being marshalled (and freed) as a returned string.
		/// </summary>
		public static string gdImageStringFT (IntPtr im, int[] brect, int fg, string fontlist, double ptsize, double angle, int x, int y, string text) {
			IntPtr error = gdImageStringFTNative (im, brect, fg, fontlist, ptsize, angle, x, y, Encoding.UTF8.GetBytes (text + "\0"));
			return error == IntPtr.Zero ? null : Marshal.PtrToStringAnsi (error);
		}
	}
}
