/*
 * Issues and checks text captchas that are kept either in the ASP.NET runtime cache or in session
 * state. Use Create and then Store to issue a captcha: Store saves a freshly built image and
 * returns the URL that renders it. Use Get to load a stored image by id, then Validate to check
 * the user's answer. Each engine holds two images: the new one that Store saves, and the loaded
 * one that Validate checks. Every Validate outcome that finds a loaded image removes it from
 * storage, so each captcha answers at most one attempt.
 */
using System;
using System.Web.Caching;
using System.Web;
using System.Drawing;

using Nordenex.Services;

namespace Nordenex.UI
{
	/// <summary>
	/// Methods and properties for captcha engine
	/// </summary>
	public class BXCaptchaEngine
	{
		/// <summary>
		/// Seconds a user must wait after rendering before an answer is accepted; a value of 0
		/// turns the check off.
		/// </summary>
		private int timeoutSecondsMin = 2;
		/// <summary>
		/// Lifetime in seconds of a captcha stored in the runtime cache.
		/// </summary>
		private int timeoutSecondsMax = 90;

		public int MinTimeout
		{
			get { return this.timeoutSecondsMin; }
			set
			{
				// The minimum may be at most 15 seconds.
				if (value > 15)
				{
					throw new ArgumentOutOfRangeException("CaptchaTimeout", "Timeout must be less than 15 seconds. Humans aren't that slow!");
				}
				this.timeoutSecondsMin = value;
			}
		}

		public int MaxTimeout
		{
			get { return this.timeoutSecondsMax; }
			set
			{
				// The maximum must be at least 15 seconds. 0 is also allowed, and Store then uses
				// 90 seconds as the lifetime.
				if (value < 15 && value != 0)
				{
					throw new ArgumentOutOfRangeException("CaptchaTimeout", "Timeout must be greater than 15 seconds. Humans can't type that fast!");
				}
				this.timeoutSecondsMax = value;
			}
		}
		

		private BXCaptchaEngineStorage storage;
		/// <summary>
		/// The image that Store saves. It is always newly constructed, so Id and Captcha describe
		/// it and never the loaded one.
		/// </summary>
		private BXCaptchaImage image;
		/// <summary>
		/// The previously stored image fetched by Get. Validate compares against it, and it is null
		/// when nothing was found.
		/// </summary>
		private BXCaptchaImage loadedImage;
		
		public string Id
		{
			get { return this.image.UniqueId; }
		}

		private CaptchaParameters parameters;

		public CaptchaParameters Captcha
		{
			get
			{
				// Built lazily on first access. It wraps the new image, so settings made here
				// change what Store saves.
				if (this.parameters == null)
					parameters = new CaptchaParameters(this.image);
				return this.parameters;
			}
		}

		/// <summary>
		/// Pass-through view of the new image's drawing settings. Each property reads or writes the
		/// image directly, so no state is kept here.
		/// </summary>
		public class CaptchaParameters
		{
			private BXCaptchaImage captcha;
			
			internal CaptchaParameters(BXCaptchaImage image)
			{
				this.captcha = image;
			}

			public string Font
			{
				get { return this.captcha.Font; }
				set { this.captcha.Font = value; }
			}

			public Color BackgroundColor
			{
				get { return this.captcha.BackgroundColor; }
				set { this.captcha.BackgroundColor = value; }
			}

			public Color TextColor
			{
				get { return this.captcha.TextColor; }
				set { this.captcha.TextColor = value; }
			}

			public string Chars
			{
				get { return this.captcha.TextChars; }
				// Chars and RandomTextChars both map to TextChars, so setting either one changes
				// the other.
				set { this.captcha.TextChars = value; }
			}

			public int Length
			{
				get { return this.captcha.TextLength; }
				set { this.captcha.TextLength = value; }
			}

			public int Height
			{
				get { return this.captcha.Height; }
				set { this.captcha.Height = value; }
			}

			public int Width
			{
				get { return this.captcha.Width; }
				set { this.captcha.Width = value; }
			}

			public BXCaptchaImage.FontWarpFactor FontWarping
			{
				get { return this.captcha.FontWarp; }
				set { this.captcha.FontWarp = value; }
			}

			public BXCaptchaImage.BackgroundNoiseLevel BackgroundNoise
			{
				get { return this.captcha.BackgroundNoise; }
				set { this.captcha.BackgroundNoise = value; }
			}

			public BXCaptchaImage.LineNoiseLevel LineNoise
			{
				get { return this.captcha.LineNoise; }
				set { this.captcha.LineNoise = value; }
			}

			public int TextTransparency
			{
				get { return this.captcha.TextTransparency; }
				set { this.captcha.TextTransparency = value; }
			}

			public Color BackgroundColorFrom
			{
				get { return this.captcha.BackgroundColorFrom; }
				set { this.captcha.BackgroundColorFrom = value; }
			}

			public Color BackgroundColorTo
			{
				get { return this.captcha.BackgroundColorTo; }
				set { this.captcha.BackgroundColorTo = value; }
			}

			public int NumCircles
			{
				get { return this.captcha.NumCircles; }
				set { this.captcha.NumCircles = value; }
			}

			public Color CircleColorFrom
			{
				get { return this.captcha.CircleColorFrom; }
				set {this.captcha.CircleColorFrom = value; }
			}

			public Color CircleColorTo
			{
				get { return this.captcha.CircleColorTo; }
				set { this.captcha.CircleColorTo = value; }
			}

			public bool TextUnderLines
			{
				get { return this.captcha.TextUnderLines; }
				set { this.captcha.TextUnderLines = value; }
			}

			public int NumLines
			{
				get { return this.captcha.NumLines; }
				set { this.captcha.NumLines = value; }
			}

			public Color LineColorFrom
			{
				get { return this.captcha.LineColorFrom; }
				set { this.captcha.LineColorFrom = value; }
			}

			public Color LineColorTo
			{
				get { return this.captcha.LineColorTo; }
				set { this.captcha.LineColorTo = value; }
			}

			public int LeftOffset
			{
				get { return this.captcha.LeftOffset; }
				set { this.captcha.LeftOffset = value; }
			}

			public int FontSize
			{
				get { return captcha.FontSize; }
				set { this.captcha.FontSize = value; }
			}

			public Color FontColorFrom
			{
				get { return captcha.FontColorFrom; }
				set { this.captcha.FontColorFrom = value; }
			}

			public Color FontColorTo
			{
				get { return captcha.FontColorTo; }
				set { this.captcha.FontColorTo = value; }
			}

			public int VertAngleOfDipFrom
			{
				get { return captcha.VertAngleOfDipFrom; }
				set { this.captcha.VertAngleOfDipFrom = value; }
			}

			public int VertAngleOfDipTo
			{
				get { return captcha.VertAngleOfDipTo; }
				set { this.captcha.VertAngleOfDipTo = value; }
			}

			public int SymbolDistanceFrom
			{
				get { return captcha.SymbolDistanceFrom; }
				set { this.captcha.SymbolDistanceFrom = value; }
			}

			public int SymbolDistanceTo
			{
				get { return captcha.SymbolDistanceTo; }
				set { this.captcha.SymbolDistanceTo = value; }
			}

			public bool NonlinearDistortion
			{
				get { return captcha.NonlinearDistortion; }
				set { this.captcha.NonlinearDistortion = value; }
			}

			public Color BorderColor
			{
				get { return captcha.BorderColor; }
				set { this.captcha.BorderColor = value; }
			}

			public string RandomTextChars
			{
				get { return this.captcha.TextChars; }
				set { this.captcha.TextChars = value; }
			}

			public string FontWhitelist
			{
				get { return this.captcha.FontWhitelist; }
				set { this.captcha.FontWhitelist = value; }
			}
		}

		private BXCaptchaEngine(BXCaptchaEngineStorage storage, BXCaptchaImage image)
		{
			this.storage = storage;
			// The image argument becomes the loaded image to check, while a blank image is created
			// for the next Store.
			this.image = new BXCaptchaImage();
			this.loadedImage = image;
		}

		private void RemoveLoadedImage()
		{
			if (loadedImage == null)
				return;

			// Any storage value other than HttpRuntime uses session state, and the same rule
			// applies in Store and Get.
			switch (storage)
			{
				case BXCaptchaEngineStorage.HttpRuntime:
					HttpRuntime.Cache.Remove(loadedImage.UniqueId);
					break;

				default:
					HttpContext.Current.Session.Remove(loadedImage.UniqueId);
					break;
			}

			// Clearing the field makes repeated calls harmless and stops a second Validate from
			// matching the same image.
			loadedImage = null;
		}

		public string Validate(string input)
		{
			// A missing, expired or already used image reports expiry, with MaxTimeout inserted
			// into the message.
			if (this.loadedImage == null)
			{
				return string.Format(BXLoc.GetModuleMessage("main", "Captcha.Expiried"),  this.MaxTimeout);
			}

			if (this.MinTimeout > 0)
			{
				// Rejects answers that arrive too soon. For example, with MinTimeout 2 and
				// RenderedAt 10:00:00, an answer at 10:00:01 fails because 10:00:02 is later, and
				// the image is consumed.
				if (this.loadedImage.RenderedAt.AddSeconds(this.MinTimeout) > DateTime.Now)
				{
					RemoveLoadedImage();
					return string.Format(BXLoc.GetModuleMessage("main", "Captcha.QuickStart"), this.MinTimeout);
				}
			}

			// Compares case-insensitively, so "ab3k" matches "AB3K".
			if (!string.Equals(input, this.loadedImage.Text, StringComparison.InvariantCultureIgnoreCase))
			{
				RemoveLoadedImage();
				return BXLoc.GetModuleMessage("main", "Captcha.WrongCode");
			}

			// Success also consumes the image, and the caller receives null instead of an error
			// message.
			RemoveLoadedImage();
			return null;
		}

		public string Store()
		{
			// Drops any loaded image before saving the new one, so an engine never leaves both
			// stored.
			RemoveLoadedImage();

			switch (this.storage)
			{
				case BXCaptchaEngineStorage.HttpRuntime:
					// Uses absolute expiry of MaxTimeout seconds, or 90 when it is 0, with no
					// sliding expiry. NotRemovable keeps the entry from being evicted under memory
					// pressure before it expires.
					HttpRuntime.Cache.Add(this.Id, this.image, null,
						DateTime.Now.AddSeconds(Convert.ToDouble(this.MaxTimeout == 0 ? 90 : this.MaxTimeout)), TimeSpan.Zero,
						CacheItemPriority.NotRemovable, null);
					break;
				default:
					HttpContext.Current.Session.Add(this.Id, this.image);
					break;
			}
			// The URL carries the image id as guid and adds an empty s parameter only for session
			// storage.
			return VirtualPathUtility.ToAbsolute("~/CaptchaImage.aspx") + "?guid=" + Id + (this.storage == BXCaptchaEngineStorage.Session ? "&s=" : null);
		}

		public static BXCaptchaEngine Create(BXCaptchaEngineStorage storage)
		{
			// Has no loaded image, so Validate on this engine reports expiry.
			return new BXCaptchaEngine(storage, null);
		}

		/// <summary>
		/// Returns new avaiable CaptchaEngine
		/// </summary>
		/// <param name="storage">Where captcha will be stored</param>
		/// <param name="id">Identifier of the previously stored captcha</param>
		/// <returns></returns>
		public static BXCaptchaEngine Get(BXCaptchaEngineStorage storage, string id)
		{
			BXCaptchaImage image = null;
			// A null or empty id skips the lookup, and the engine is built with no loaded image.
			if (!string.IsNullOrEmpty(id))
			{
				switch (storage)
				{
					case BXCaptchaEngineStorage.HttpRuntime:
						image = (BXCaptchaImage)HttpRuntime.Cache[id];
						break;

					default:
						image = (BXCaptchaImage)HttpContext.Current.Session[id];
						break;
				}
			}

			return new BXCaptchaEngine(storage, image);
		}
	}
}
