using System;

namespace Nordenex.GDProxy {
	/// <summary>
	/// A colour index of a libgd image: a palette index, or the packed ARGB value of a true-colour
	/// image. A colour allocated by an image keeps that image until BXGDImage.ColorDeallocate.
	/// </summary>
	public class BXGDColor {
		private int index;
		private BXGDImage image;
		private bool isAllocated;

		/// <summary>
		/// A colour allocated in the given image.
		/// </summary>
		public BXGDColor (int index, BXGDImage image) {
			this.index = index;
			this.image = image;
			this.isAllocated = true;
		}

		/// <summary>
		/// A colour value read from an image, owned by no image.
		/// </summary>
		public BXGDColor (int index) {
			this.index = index;
		}

		public int Index {
			get { return index; }
		}

		public BXGDImage Image {
			get { return image; }
			set { image = value; }
		}

		public bool IsAllocated {
			get { return isAllocated; }
			set { isAllocated = value; }
		}
	}
}
