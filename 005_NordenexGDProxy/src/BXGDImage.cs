/*
 * Wraps a native GD image for managed code. The constructor creates a palette or true-color image
 * through BXGDImport and keeps its pointer. Each drawing, color, text and export call gets that
 * pointer through GetHandle, which throws once the image is disposed. Dispose or the finalizer
 * destroys the native image once. The color channel getters build a new BXGDImageColorMapper on
 * every call, and ImageData lets the native image struct be read straight from the handle.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Nordenex.GDImport;

namespace Nordenex.GDProxy {
	/// <summary>
	/// Mutable coordinate pair used by the pixel overloads and by the corner list that StringFT
	/// fills.
	/// </summary>
	public struct BXGDPoint {
		
		private int x;
		
		private int y;
		
		public BXGDPoint(int x, int y) {
			this.x = x;
			this.y = y;
		}
		
		public int X {
			get { return x; }
			set { x = value; }
		}
		
		public int Y {
			get { return y; }
			set { y = value; }
		}
				
	}
	
	public class BXGDImage : IDisposable {
		private const int MaxColors = 256;
		private int width;
		private int height;
		private HandleRef hRef;
		private bool isDisposed = false;
		/// <summary>
		/// Fields must match the native image struct in order and size, because GetImageData
		/// marshals the struct directly from the handle. Each ByValArray puts MaxColors ints
		/// inline, so changing a SizeConst or reordering fields shifts every later field.
		/// </summary>
		internal struct ImageData {
			public IntPtr pixels;
			public int sx;
			public int sy;
			public int colorsTotal;
			[MarshalAs (UnmanagedType.ByValArray, SizeConst = MaxColors)]
			public int[] red;
			[MarshalAs (UnmanagedType.ByValArray, SizeConst = MaxColors)]
			public int[] green;
			[MarshalAs (UnmanagedType.ByValArray, SizeConst = MaxColors)]
			public int[] blue;
			[MarshalAs (UnmanagedType.ByValArray, SizeConst = MaxColors)]
			public int[] open;
			public int transparent;
			public IntPtr polyInts;
			public int polyAllocated;
			public IntPtr brush;
			public IntPtr tile;
			[MarshalAs (UnmanagedType.ByValArray, SizeConst = MaxColors)]
			public int[] brushColorMap;
			[MarshalAs (UnmanagedType.ByValArray, SizeConst = MaxColors)]
			public int[] tileColorMap;
			public int styleLength;
			public int stylePos;
			public IntPtr style;
			public int interlace;
			public int thick;
			[MarshalAs (UnmanagedType.ByValArray, SizeConst = MaxColors)]
			public int[] alpha;
			public int trueColor;
			public IntPtr tpixels;
			public int alphaBlendingFlag;
			public int saveAlphaFlag;
		}

		public BXGDImage (int width, int height, bool useTrueColor) {
			// A zero pointer means GD could not create the image, so width, height and the handle
			// are stored only after a successful create.
			IntPtr ptr = useTrueColor ? BXGDImport.gdImageCreateTrueColor (width, height) : BXGDImport.gdImageCreate (width, height);
			if (ptr == IntPtr.Zero) {
				throw new InvalidOperationException("Could not create image");
			}
			this.width = width;
			this.height = height;
			this.hRef = new HandleRef (this, ptr);
		}
		
		public int Width {
			get {
				return this.width;
			}
		}
		public int Height {
			get {
				return this.height;
			}
		}
		
		public IntPtr GetHandle () {
			EnsureAlive ();
			return hRef.Handle;
		}
		
		public bool IsDisposed {
			get {
				return this.isDisposed;
			}
		}
		
		private void EnsureAlive () {
			if( this.isDisposed ) {
				throw new InvalidOperationException ("GD image has been disposed");
			}
		}
		
		~BXGDImage () {
			Dispose (false);
		}
		/// <summary>
		/// The managed flag is not read here. Calling this a second time returns at once, so
		/// disposing twice does not destroy the native image twice.
		/// </summary>
		protected virtual void Dispose (bool managed) {

			if (this.isDisposed) {
                return;
			}
			// GetHandle has to run before isDisposed is set, because EnsureAlive would throw if
			// the flag were already true.
			BXGDImport.gdImageDestroy (this.GetHandle ());
			this.isDisposed = true;
		}

		public void Dispose () {
			Dispose (true);
			// The native image is already gone, so the finalizer must not run and try to destroy
			// it again.
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Both images must still be alive, since src.GetHandle throws for a disposed source.
		/// </summary>
		public void Copy (BXGDImage src, int dstX, int dstY, int srcX, int srcY, int w, int h)
		{
			BXGDImport.gdImageCopy (GetHandle (), src.GetHandle(), dstX, dstY, srcX, srcY, w, h);
		}
				
		public BXGDColor ColorAllocate (int r, int g, int b) {
			int index = BXGDImport.gdImageColorAllocate (GetHandle (), r, g, b);
			return new BXGDColor (index, this);
		}
		
		public BXGDColor ColorAllocateAlpha (int r, int g, int b, int a) {
			int index = BXGDImport.gdImageColorAllocateAlpha (GetHandle(), r, g, b, a);
			return new BXGDColor (index, this);
		}
		/// <summary>
		/// An unallocated color is ignored, and a color from another image throws. After the native
		/// release the color is detached, so deallocating it again is a no-op.
		/// </summary>
		public void ColorDeallocate (BXGDColor color) {
			if ( !color.IsAllocated ) {
				return;
			}
			if (color.Image != this) {
				throw new InvalidOperationException ("Color is not allocated by this image");
			}
			BXGDImport.gdImageColorDeallocate (this.GetHandle(), color.Index);
			color.Image = null;
			color.IsAllocated = false;
		}
		
		internal ImageData GetImageData () {
		    // PtrToStructure returns a managed copy, so later drawing does not show up in a value
		    // already returned.
		    return (ImageData)Marshal.PtrToStructure (GetHandle (), typeof (ImageData));
		}
		
		public BXGDImageColorMapper CreateColorMapper () {
			return new BXGDImageColorMapper (this);
		}
		// Operations that are macros in the C library are performed in C#
		public int GetAlpha (BXGDColor color) {
          // Each getter builds a new mapper, so the channel value is read from the image's current
          // state.
          return this.CreateColorMapper ().GetAlpha (color);
		}
		public int GetRed (BXGDColor color) {
		  return this.CreateColorMapper().GetRed (color);
		}
		public int GetGreen (BXGDColor color) {
		  return this.CreateColorMapper().GetGreen (color);
		}
		public int GetBlue (BXGDColor color) {
		  return this.CreateColorMapper().GetBlue (color);
		}
		public void Fill (int x, int y, BXGDColor color) {
			BXGDImport.gdImageFill (GetHandle (), x, y, color.Index);
		}
		
		public void FilledEllipse (int cx, int cy, int w, int h, BXGDColor color) {
			BXGDImport.gdImageFilledEllipse (GetHandle (), cx, cy, w, h, color.Index);
		}
		
		public void Line (int x1, int y1, int x2, int y2, BXGDColor color) {
			BXGDImport.gdImageLine (GetHandle (), x1, y1, x2, y2, color.Index);
		}
		
		public void Rectangle (int x1, int y1, int x2, int y2, BXGDColor color) {
			BXGDImport.gdImageRectangle (GetHandle (), x1, y1, x2, y2, color.Index);
		}
		
		public BXGDColor GetPixel (BXGDPoint point) {
		    // The color is built from the palette index alone, not tied to this image as
		    // ColorAllocate does.
		    return new BXGDColor (BXGDImport.gdImageGetPixel (GetHandle (), point.X, point.Y));
		}
		public BXGDColor GetPixel (int x, int y) {
			return new BXGDColor (BXGDImport.gdImageGetPixel (GetHandle (), x, y));
		}
		public void SetPixel (BXGDPoint point, BXGDColor color) {
			BXGDImport.gdImageSetPixel (GetHandle (), point.X, point.Y, color.Index);
		}
		public void SetPixel (int x, int y, BXGDColor color) {
			BXGDImport.gdImageSetPixel (GetHandle (), x, y, color.Index);
		}
		
		/// <summary>
		/// Passing a zero image pointer when simulate is true makes GD only measure the text. GD
		/// returns null on success and an error message otherwise. Either way the list is rewritten
		/// with the four brect corners in order: points (0,1), (2,3), (4,5) and (6,7).
		/// </summary>
		public string StringFT (IList <BXGDPoint> list, int fg, string fontname, double ptsize, double angle, int x, int y, string message, bool simulate) {
			int[] brect = new int[8];
			string result = BXGDImport.gdImageStringFT (simulate ? IntPtr.Zero : this.GetHandle (), brect, fg, fontname, ptsize, angle, x, y, message);
			// The list must be non-null and writable, and any earlier contents are discarded.
			if( list.Count > 0 ) {
				list.Clear ();
			}
			list.Add (new BXGDPoint (brect[0], brect[1]));
			list.Add (new BXGDPoint (brect[2], brect[3]));
			list.Add (new BXGDPoint (brect[4], brect[5]));
			list.Add (new BXGDPoint (brect[6], brect[7]));
			
			return result;
		}
		
		public void SaveJpeg (Stream stream, int quality) {
			int size;
		    // GD allocates the JPEG buffer and reports its length in size. The bytes are copied
		    // into a managed array and the native buffer is freed before writing, so a failing
		    // stream write does not leave that buffer allocated.
		    IntPtr image = BXGDImport.gdImageJpegPtr (GetHandle(), out size, quality);
			if (image == IntPtr.Zero) {
				throw new InvalidOperationException("Could not create jpeg");
			}
			byte[] buf = new byte[size];
			Marshal.Copy (image, buf, 0, size);
			BXGDImport.gdFree (image);
			stream.Write(buf, 0, size);
		}
		

	}
	
	
	
}
