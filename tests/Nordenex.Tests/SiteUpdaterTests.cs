/*
 * Tests the updater's pieces that run outside a hosted site: version parsing and ordering, package
 * validation, extraction, manifest persistence, directory copy and XML escaping. Package gzips
 * whatever its callback writes through WriteEntry. This lets a test place a wrong checksum, a
 * version field or a false description in any entry. Each test works in its own temp folder, dir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using SiteUpdater;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// xUnit makes one instance per test, so the constructor and Dispose give each test a fresh
	/// folder.
	/// </summary>
	public class SiteUpdaterTests : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), "nx-siteupdater-" + Guid.NewGuid().ToString("N"));

		public SiteUpdaterTests()
		{
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			// Attributes are reset first, because a recursive delete can fail on read-only files
			// like the one the copy test marks.
			foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
				File.SetAttributes(file, FileAttributes.Normal);
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// Uses the updater's own Crc32, so the stamps match what ValidatePackage accepts.
		/// </summary>
		private static uint Crc(byte[] data)
		{
			using (BXUpdaterHelper.Crc32 crc = new BXUpdaterHelper.Crc32())
			{
				crc.ComputeHash(data);
				return crc.CrcValue;
			}
		}

		// One package entry: a 5 character length, the stamp "size|name|crc[|version]", the content.
		private static void WriteEntry(Stream stream, string name, byte[] content, string version = null, uint? crc = null)
		{
			// A given crc replaces the computed one so a test can plant a bad checksum; for
			// example, crc 1 on the 7 bytes of "content" gives the stamp 7|main\a.txt|00000001.
			string stamp = string.Format("{0}|{1}|{2:X8}", content.Length, name, crc ?? Crc(content));
			// The optional fourth field is the entry's version, which extraction hands to the
			// callback as args.Version.
			if (version != null)
				stamp += "|" + version;
			// The stamp length is left-padded to five characters, so a 21 character stamp gets the
			// header "   21".
			byte[] header = Encoding.ASCII.GetBytes(stamp.Length.ToString().PadLeft(5));
			byte[] stampBytes = Encoding.ASCII.GetBytes(stamp);
			stream.Write(header, 0, header.Length);
			stream.Write(stampBytes, 0, stampBytes.Length);
			stream.Write(content, 0, content.Length);
		}

		private static MemoryStream Package(Action<Stream> entries)
		{
			MemoryStream result = new MemoryStream();
			// The gzip leaves result open, so disposing it writes the compressed tail without
			// closing the MemoryStream; Position is then rewound for the reader.
			using (GZipStream gzip = new GZipStream(result, CompressionMode.Compress, true))
				entries(gzip);
			result.Position = 0;
			return result;
		}

		[Fact]
		public void VersionsCompareNumericallyPartByPart()
		{
			// Parts compare as numbers, so 10 beats 9, where a text comparison would not.
			Assert.True(new BXUpdaterVersion("1.10.0") > new BXUpdaterVersion("1.9.5"));
			// A missing part counts as 0.
			Assert.True(new BXUpdaterVersion("1.2") <= new BXUpdaterVersion("1.2.0"));
			Assert.True(new BXUpdaterVersion("1.2") >= new BXUpdaterVersion("1.2.0"));
			Assert.True(null < new BXUpdaterVersion("0.0.1"));
			// ToString(3) trims spaces, pads a missing part with 0 and drops any fourth part.
			Assert.Equal("1.2.0", new BXUpdaterVersion(" 1.2 ").ToString(3));
			Assert.Equal("4.5.6", new BXUpdaterVersion("4.5.6.7").ToString(3));
			Assert.Throws<FormatException>(() => new BXUpdaterVersion("1.x.3"));
			Assert.Throws<FormatException>(() => new BXUpdaterVersion(""));
		}

		[Fact]
		public void PackageValidationChecksCrcAndDescription()
		{
			// This is the well-known CRC-32 check value for "123456789".
			Assert.Equal(0xCBF43926u, Crc(Encoding.ASCII.GetBytes("123456789")));

			byte[] file = Encoding.UTF8.GetBytes("content");
			// The description may start with a byte order mark.
			byte[] description = Encoding.UTF8.GetBytes("\uFEFF<DATA><FILES COUNT=\"1\" SIZE=\"7\"/></DATA>");
			BXUpdaterDownloader.ValidatePackage(Package(s =>
			{
				WriteEntry(s, "main\\a.txt", file);
				WriteEntry(s, "/update_info.xml", description);
			}));

			// Only the file's stamp crc changes (to 1), and validation throws a plain Exception
			// with code [05-1].
			Exception e = Assert.Throws<Exception>(() => BXUpdaterDownloader.ValidatePackage(Package(s =>
			{
				WriteEntry(s, "main\\a.txt", file, crc: 1);
				WriteEntry(s, "/update_info.xml", description);
			})));
			Assert.Equal("Bad file format [05-1]", e.Message);

			// The description names more files than the package holds.
			e = Assert.Throws<Exception>(() => BXUpdaterDownloader.ValidatePackage(Package(s =>
			{
				WriteEntry(s, "main\\a.txt", file);
				// COUNT is 2 while only one file entry comes before the description.
				WriteEntry(s, "/update_info.xml", Encoding.UTF8.GetBytes("<DATA><FILES COUNT=\"2\" SIZE=\"7\"/></DATA>"));
			})));
			Assert.Equal("Bad file format [07]", e.Message);
		}

		[Fact]
		public void ExtractWritesOnlyTheModulesFilesAndPassesSkippedOnesToThePreprocessor()
		{
			List<string> commands = new List<string>();
			using (MemoryStream package = Package(s =>
			{
				WriteEntry(s, "main\\lib\\a.txt", Encoding.UTF8.GetBytes("A"));
				WriteEntry(s, "main\\1.0.1.command", Encoding.UTF8.GetBytes("DeleteFiles|~/x|y"), "1.0.1");
				WriteEntry(s, "forum\\b.txt", Encoding.UTF8.GetBytes("B"));
			}))
			{
				// The callback records a .command entry's version and content and returns false,
				// so that entry is not written. forum\b.txt is not written either, even though the
				// callback would return true, because only main's entries are extracted.
				BXUpdaterModifier.ExtractUpdateFromStorage(package, "module", "main", dir, args =>
				{
					if (args.Path.EndsWith(".command"))
					{
						commands.Add(args.Version + ":" + Encoding.UTF8.GetString(args.Content));
						return false;
					}
					return true;
				});
			}

			Assert.Equal("A", File.ReadAllText(Path.Combine(Path.Combine(Path.Combine(dir, "main"), "lib"), "a.txt")));
			Assert.False(File.Exists(Path.Combine(Path.Combine(dir, "main"), "1.0.1.command")));
			Assert.False(Directory.Exists(Path.Combine(dir, "forum")));
			Assert.Equal(new[] { "1.0.1:DeleteFiles|~/x|y" }, commands);
		}

		[Fact]
		public void ManifestStateSurvivesSaveAndLoad()
		{
			string path = Path.Combine(dir, "_updater_manifest.config");

			// No manifest file exists yet, so Load returns the defaults Idle and Complete.
			BXUpdaterManifest fresh = BXUpdaterManifest.Load(path);
			Assert.Equal(BXUpdaterPhasesType.Idle, fresh.State.Type);
			Assert.Equal(BXUpdaterPhases.Complete, fresh.State.Phase);

			fresh.State.Type = BXUpdaterPhasesType.Updating;
			fresh.State.Phase = BXUpdaterPhases.UnPacking;
			fresh.State.DownloadDestination = "dest";
			fresh.RequiredModules = new BXUpdaterList<string>(new List<string> { "main", "forum" });
			// Update writes the manifest to path, and the second Load reads it back.
			fresh.Update();

			BXUpdaterManifest loaded = BXUpdaterManifest.Load(path);
			Assert.Equal(BXUpdaterPhasesType.Updating, loaded.State.Type);
			Assert.Equal(BXUpdaterPhases.UnPacking, loaded.State.Phase);
			Assert.Equal("dest", loaded.State.DownloadDestination);
			Assert.Equal(new[] { "main", "forum" }, loaded.RequiredModules);
			// No language selection means all languages.
			Assert.Null(loaded.RequiredLanguages);
		}

		[Fact]
		public void CopyDirectoryMovesOverReadOnlyFilesAndLeavesScriptsOut()
		{
			string source = Path.Combine(dir, "src");
			string target = Path.Combine(dir, "dst");
			Directory.CreateDirectory(Path.Combine(source, "sub"));
			Directory.CreateDirectory(target);
			File.WriteAllText(Path.Combine(source, "a.txt"), "new");
			File.WriteAllText(Path.Combine(Path.Combine(source, "sub"), "b.txt"), "b");
			File.WriteAllText(Path.Combine(source, "v1.0.2.sqlupdater"), "sql");
			File.WriteAllText(Path.Combine(target, "a.txt"), "old");
			File.SetAttributes(Path.Combine(target, "a.txt"), FileAttributes.ReadOnly);

			// The pattern \d\.sqlupdater matches v1.0.2.sqlupdater, so that script stays in source
			// while the other files move and a.txt replaces the read-only copy.
			BXUpdaterHelper.CopyDirectory(source, target, BXUpdaterHelper.BXCopyType.Recursive, BXUpdaterHelper.BXCopyMode.MoveWithOverwrite, new[] { @"\d\.sqlupdater" });

			Assert.Equal("new", File.ReadAllText(Path.Combine(target, "a.txt")));
			Assert.True(File.Exists(Path.Combine(Path.Combine(target, "sub"), "b.txt")));
			Assert.False(File.Exists(Path.Combine(target, "v1.0.2.sqlupdater")));
			Assert.False(File.Exists(Path.Combine(source, "a.txt")));
			Assert.True(File.Exists(Path.Combine(source, "v1.0.2.sqlupdater")));
		}

		[Fact]
		public void XmlDecoderReversesXmlEncode()
		{
			string text = "<name a=\"1\">Tom & 'Jerry'</name> &lt;";
			// Every & is escaped, including the one in the existing &lt;, which becomes &amp;lt;.
			// That lets XmlDecoder restore the text exactly; null encodes to an empty string.
			Assert.Equal("&lt;name a=&quot;1&quot;&gt;Tom &amp; &apos;Jerry&apos;&lt;/name&gt; &amp;lt;", BXUpdaterHelper.XmlEncode(text));
			Assert.Equal(text, BXUpdaterHelper.XmlDecoder(BXUpdaterHelper.XmlEncode(text)));
			Assert.Equal("", BXUpdaterHelper.XmlEncode(null));
		}
	}
}
