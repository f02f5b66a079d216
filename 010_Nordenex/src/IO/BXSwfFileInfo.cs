using System;
using System.IO;

namespace Nordenex.IO
{
	/// <summary>
	/// Reads the signature, version, declared length and stage size from a Flash file header.
	/// Failures are reported through Error instead of exceptions.
	/// </summary>
	public class BXSwfFileInfo
	{
		private string _path = String.Empty;
		private bool _isCompressed;
		private string _signature = String.Empty;
		private byte _version;
		private uint _fileLength;

		private int _widthInTwips;
		private int _heightInTwips;

		private BXSwfFileInfoError _error;

		#region Constructors

		public BXSwfFileInfo(String path)
		{
			Prepare(path);
		}

        public BXSwfFileInfo(Stream s)
		{
			Prepare(s);
		}

		#endregion

		#region Methods
		/// <summary>
		/// A null or empty path leaves every field at its default with Error still NoError.
		/// </summary>
		private void Prepare(String path)
		{
			if ( String.IsNullOrEmpty(path) )
				return;

			_path = path;

			// check file existence
            Stream s = null;

			try
			{
                s = new FileStream(_path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
			}
            catch (System.IO.FileNotFoundException)
			{
				SetError(BXSwfFileInfoError.NotFound);
				return;
			}
			catch (Exception)
			{
				SetError(BXSwfFileInfoError.GeneralOpeningError);
				return;
			}

			// prepare info about file
			Prepare(s);

			// close stream
			s.Close();
		}

		/// <summary>
		/// Position is reset before and after reading, so a caller's stream can be reused from the
		/// start.
		/// </summary>
		private void Prepare(Stream s)
		{
			if ( s == null )
				return;

			s.Position = 0;

			try
			{
				// read header
				ReadHeader(s);
				if ( this.Error == BXSwfFileInfoError.None )
				{
					// read rect structure
					if ( !_isCompressed )
					{
						ReadRectStructure(s);
					}
					else
					{
						// For compressed files, skips the two-byte zlib header that sits after the
						// 8-byte header. DeflateStream expects raw deflate data, and leaveOpen
						// keeps the caller's stream usable.
						SkipBytes(s, 2);

                        using (System.IO.Compression.DeflateStream ds = new System.IO.Compression.DeflateStream(s, System.IO.Compression.CompressionMode.Decompress, true))
						{
							ReadRectStructure(ds);
						}
					}
				}
			}
			catch (Exception)
			{
				SetError(BXSwfFileInfoError.GeneralReadingError);
			}
			finally
			{
				s.Position = 0;
			}
		}

		private void ReadHeader(Stream s)
		{
			if ( s == null )
				throw new ArgumentNullException("s");

			// Check Signature byte
			byte b = ReadByte(s);

			// A first byte other than the compressed or uncompressed marker stops parsing with the
			// size left at zero.
			if ( b == 0x43 )
				_isCompressed = true;
			else if ( b != 0x46 )
			{
				SetError(BXSwfFileInfoError.UnknownSignature);
				return;
			}

			// Check file signature
			if ( (ReadByte(s) != 0x57) || (ReadByte(s) != 0x53) )
			{
				SetError(BXSwfFileInfoError.UnknownSignature);
				return;
			}

			// Fix up signature
			_signature = _isCompressed ? "CWS" : "FWS";

			// Read version byte
			_version = ReadByte(s);

			// Read file length
			_fileLength = ReadUInt32(s);
		}

		/// <summary>
		/// The first 5 bits give the width of each of the four signed fields. They are read here as
		/// unsigned, so a negative xmin or ymin yields a wrong size. For example, 5-bit fields 0,
		/// 11000, 0, 8000 give 11000 × 8000 twips, which is 550 × 400 pixels.
		/// </summary>
		private void ReadRectStructure(Stream s)
		{
			if ( s == null )
				throw new ArgumentNullException("s");

			// First byte (contains number of bits per rect element, as first 5 bits)
			byte b = ReadByte(s);

			// Fill stack for reading data
			byte bitPerObject = (byte)(b >> 3); // note the 5 bits of UB that we skipped
			byte restBits = (byte)(b & 7); // Fill the remainder of our byte with the rest of our UB data

			restBits <<= 5;

			byte bitsUsed = 0;

			int value = 0;
			int xmin = 0;
			int xmax = 0;
			int ymin = 0;
			int ymax = 0;

			// Three bits of the first byte are already loaded, and the counter is decremented
			// before its check. Starting at 2 therefore makes the next byte load after the three
			// buffered bits are used.
			int bitsLeftInByte = 2; // we've already read three bits, so we should start with 5, but the increment comes first

			for ( int i = 0; i < 4; i++ )
			{
				for ( int j = 0; j < bitPerObject; j++ )
				{
					// Read off the left most bit and shift the rest by one.
					// If that first bit was a one, increment the value
					if ( (restBits & 0x80) == 0x80 )
						value += (1 << (bitPerObject - bitsUsed - 1));

					// Throw out the one we just read off  (and mask to byte)
					restBits <<= 1;
					restBits &= 0xff;

					// Decrement the counters/increment ptr
					bitsLeftInByte -= 1;
					bitsUsed += 1;

					// We're out of bits, go get some more - doesn't work on 30 bit rects
					if ( bitsLeftInByte < 0 )
					{
						restBits = ReadByte(s);
						bitsLeftInByte = 7;
					}
				}
				// End for j

				// Save and reset
				switch ( i )
				{
					case 0:
						xmin = value;
						break;
					case 1:
						xmax = value;
						break; // Width
					case 2:
						ymin = value;
						break;
					case 3:
						ymax = value;
						break; // Height
				}

				bitsUsed = 0;
				value = 0;
			}

			_widthInTwips = xmax - xmin;
			_heightInTwips = ymax - ymin;
		}

		private static byte ReadByte(Stream s)
		{
			if ( s == null )
				throw new ArgumentNullException("s");

			// At end of stream ReadByte returns -1, which becomes 255, so short files are not
			// detected here.
			return (byte)s.ReadByte();
		}

		private static uint ReadUInt32(Stream s)
		{
			if ( s == null )
				throw new ArgumentNullException("s");

			// The four bytes are read little-endian. For example, bytes 10 27 00 00 give 10000.
			return (uint)(s.ReadByte() | (s.ReadByte() << 8) | (s.ReadByte() << 16) | (s.ReadByte() << 24));
		}

		private static void SkipBytes(Stream s, int count)
		{
			if ( s == null )
				throw new ArgumentNullException("s");

			while ( --count >= 0 )
				s.ReadByte();
		}

		#endregion

		#region Properties
		/// <summary>
		/// Путь к файлу.
		/// </summary>
		public String Path
		{
			get { return this._path; }
		}

		/// <summary>
		/// Предназначен ли файл для компрессии (с проверкой сигнатуры).
		/// </summary>
		public Boolean IsCompressed
		{
			get { return this._isCompressed; }
		}

		/// <summary>
		/// Сигнатура файла.
		/// </summary>
		public String Signature
		{
			get { return this._signature; }
		}

		/// <summary>
		/// Версия.
		/// </summary>
		public Byte Version
		{
			get { return this._version; }
		}

		/// <summary>
		/// Длина файла.
		/// </summary>
		public UInt32 FileLength
		{
			get { return this._fileLength; }
		}

		/// <summary>
		/// Ширина.
		/// </summary>
		public int WidthInTwips
		{
			get { return this._widthInTwips; }
		}

		/// <summary>
		/// Ширина.
		/// </summary>
		public int Width
		{
			// Twenty twips make one pixel, and integer division truncates, so 8019 twips give 400.
			get { return this._widthInTwips / 20; }
		}

		/// <summary>
		/// Высота.
		/// </summary>
		public int HeightInTwips
		{
			get { return this._heightInTwips; }
		}

		/// <summary>
		/// Высота.
		/// </summary>
		public int Height
		{
			get { return this._heightInTwips / 20; }
		}

		/// <summary>
		/// Состояние ошибки (последней ошибки загрузки, не общей ошибки всего файла).
		/// </summary>
		public BXSwfFileInfoError Error
		{
			get { return _error; }
		}

		#endregion

		private void SetError(BXSwfFileInfoError error)
		{
			this._error = error;
		}
	}
}
