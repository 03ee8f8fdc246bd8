/*
 * Round-trip tests for the HPIUtil.NET archive library. Each test builds an archive or loads one,
 * writes it to bytes with Archive.WriteFile, reopens the bytes with HpiUtil.Open and compares the
 * files it reads back. Sample, Write, ReadAll and AssertSample make up that pipeline, and the
 * editor tests reuse them along with Big. Some tests patch the written bytes to reach the reader's
 * encryption, LZ77, checksum and CRC paths. Others run the external 7z program or read fixtures
 * under data/, relative to the working folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HPIUtil.NET;
using Xunit;

public class ArchiveTests
{
	/// <summary>
	/// Because 251 is prime and 7 is not a multiple of it, each run of 251 bytes holds every value
	/// from 0 to 250 exactly once. For example, i = 36 gives 252 mod 251 = 1, and i = 251 starts
	/// the cycle again at 0.
	/// </summary>
	internal static readonly byte[] Big = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7 % 251)).ToArray();

	/// <summary>a.txt in the root, units/b.fbi (200 000 bytes) and units/deep/c.bos.</summary>
	internal static Archive Sample(short type)
	{
		Archive archive = HpiUtil.Create(type);
		archive.Root.AddFile("a.txt", new MemoryStream(Encoding.ASCII.GetBytes("hello from root\n")));
		SubDir units = archive.Root.AddSubDir("units");
		units.AddFile("b.fbi", new MemoryStream(Big));
		units.AddSubDir("deep").AddFile("c.bos", new MemoryStream(Encoding.ASCII.GetBytes("piece script\n")));
		return archive;
	}

	internal static Dictionary<string, byte[]> ReadAll(Archive archive)
	{
		Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();
		// Keys are full paths with '/' between folders, as AssertSample expects. A repeated
		// FullName overwrites the earlier entry instead of throwing.
		foreach (SubFile file in archive.files)
		{
			MemoryStream data = new MemoryStream();
			file.ReadData(data);
			result[file.FullName] = data.ToArray();
		}
		return result;
	}

	/// <summary>
	/// The whole archive is buffered in memory. The compression defaults to
	/// SubFile.COMPRESSION_ZLIB unless a test asks for a native one.
	/// </summary>
	internal static byte[] Write(Archive archive, short type, short compression = SubFile.COMPRESSION_ZLIB)
	{
		MemoryStream output = new MemoryStream();
		archive.WriteFile(output, type, compression);
		return output.ToArray();
	}

	internal static void AssertSample(Archive archive)
	{
		Dictionary<string, byte[]> files = ReadAll(archive);
		// The keys are sorted ordinally because a Dictionary gives no key order, so the comparison
		// does not depend on the order the archive stores its files.
		Assert.Equal(new[] { "a.txt", "units/b.fbi", "units/deep/c.bos" }, files.Keys.OrderBy(k => k, StringComparer.Ordinal));
		Assert.Equal("hello from root\n", Encoding.ASCII.GetString(files["a.txt"]));
		Assert.Equal(Big, files["units/b.fbi"]);
		Assert.Equal("piece script\n", Encoding.ASCII.GetString(files["units/deep/c.bos"]));
	}

	/// <summary>Checks the files that data/tool.7z, data/default.7z and data/nodirs.zip hold.</summary>
	static void AssertToolFiles(string name)
	{
		Archive archive = HpiUtil.Open(File.OpenRead(Path.Combine("data", name)));
		// This assumes the root's first subfolder is units, and that units' first subfolder is
		// deep, in each of the three fixtures.
		SubDir units = (SubDir)archive.Root.subdirs[0];
		Assert.Equal(new[] { "units", "deep" }, new[] { units.Name, ((SubDir)units.subdirs[0]).Name });
		Dictionary<string, byte[]> files = ReadAll(archive);
		Assert.Equal(3, files.Count);
		Assert.Equal("hello from root\n", Encoding.ASCII.GetString(files["a.txt"]));
		Assert.Equal(string.Concat(Enumerable.Repeat("unit data\n", 50)), Encoding.ASCII.GetString(files["units/b.fbi"]));
		Assert.Equal("piece script\n", Encoding.ASCII.GetString(files["units/deep/c.bos"]));
	}

	internal static void SevenZipTest(byte[] bytes)
	{
		string path = Path.GetTempFileName();
		File.WriteAllBytes(path, bytes);
		// The test needs a 7z program on the PATH. Standard output is read to the end before
		// WaitForExit, so a full pipe cannot block the child process.
		System.Diagnostics.Process p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("7z", "t \"" + path + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
		string output = p.StandardOutput.ReadToEnd();
		p.WaitForExit();
		File.Delete(path);
		Assert.True(p.ExitCode == 0, output);
		// "Files: 3" holds only for archives with three files, such as Sample.
		Assert.Contains("Files: 3", output);
	}

	[Theory]
	[InlineData(HpiUtil.HPI_TA)]
	[InlineData(HpiUtil.HPI_TAK)]
	[InlineData(HpiUtil.ZIP)]
	[InlineData(HpiUtil.SEVENZIP)]
	public void WrittenArchiveOpensBySignature(short type)
	{
		// Each format is written and then reopened with no type given, so Open must tell the type
		// from the bytes alone. FileType confirms that it did.
		byte[] bytes = Write(Sample(type), type);
		Archive reopened = HpiUtil.Open(new MemoryStream(bytes));
		Assert.Equal(type, reopened.FileType);
		AssertSample(reopened);
		Assert.Equal("units", ((SubDir)reopened.Root.subdirs[0]).Name);
	}

	[Theory]
	[InlineData("tool.7z")]
	[InlineData("default.7z")]
	[InlineData("nodirs.zip")]
	public void ToolArchivesOpenWithTheirFolders(string name)
	{
		AssertToolFiles(name);
	}

	[Fact]
	public void SevenZipWithEightFilesAndWideNameReadsBack()
	{
		Archive archive = HpiUtil.Create(HpiUtil.SEVENZIP);
		// Seven one-byte files named f0 to f6, plus the wide name below, give the eight files the
		// test expects.
		for (int i = 0; i < 7; i++)
			archive.Root.AddFile("f" + i + ".txt", new MemoryStream(new byte[] { (byte)i }));
		// U+4E00 holds a zero low byte
		archive.Root.AddFile("\u4e00.txt", new MemoryStream(new byte[] { 7 }));
		Dictionary<string, byte[]> files = ReadAll(HpiUtil.Open(new MemoryStream(Write(archive, HpiUtil.SEVENZIP))));
		Assert.Equal(8, files.Count);
		Assert.Equal(new byte[] { 7 }, files["\u4e00.txt"]);
	}

	/// <summary>data/empty.7z: f1.txt to f9.txt ("file 1\n" ...) and the empty file empty.txt, made by 7z.</summary>
	[Fact]
	public void SevenZipEmptyFileAfterEightFilesIsKept()
	{
		Dictionary<string, byte[]> files = ReadAll(HpiUtil.Open(File.OpenRead(Path.Combine("data", "empty.7z"))));
		Assert.Equal(10, files.Count);
		Assert.Equal("file 9\n", Encoding.ASCII.GetString(files["f9.txt"]));
		Assert.Empty(files["empty.txt"]);
	}

	[Fact]
	public void SevenZipProgramAcceptsWrittenArchive()
	{
		SevenZipTest(Write(Sample(HpiUtil.SEVENZIP), HpiUtil.SEVENZIP));
	}

	[Fact]
	public void UnknownDataThrows()
	{
		Assert.Throws<HPIException>(() => HpiUtil.Open(new MemoryStream(Encoding.ASCII.GetBytes("just some text, no archive"))));
	}

	[Fact]
	public void EncryptedHpiReadsAndWritesAgain()
	{
		byte[] bytes = Write(Sample(HpiUtil.HPI_TA), HpiUtil.HPI_TA);
		int flag = 0x5A;
		// With flag 0x5A the key is ~(360 | 1) = -362, whose low byte is 0x96. Only the first 20
		// header bytes stay plain. After the byte cast, a plain 0 at position 20 becomes 0x14 ^
		// 0x96 ^ 0xFF = 0x7D.
		int key = ~((flag * 4) | (flag >> 6));
		BitConverter.GetBytes(flag).CopyTo(bytes, 12);
		for (int pos = 20; pos < bytes.Length; pos++)
			bytes[pos] = (byte)(pos ^ key ^ ~bytes[pos]);
		Archive encrypted = HpiUtil.Open(new MemoryStream(bytes));
		AssertSample(encrypted);
		// The encrypted archive is written again as plain HPI and read back, so reading the
		// encrypted data also feeds a correct write.
		AssertSample(HpiUtil.Open(new MemoryStream(Write(encrypted, HpiUtil.HPI_TA))));
	}

	/// <summary>An HPI v1 archive holding the one file x, whose only chunk is replaced by chunk.</summary>
	static Archive HpiWithChunk(int size, Func<byte[], byte[]> chunk)
	{
		Archive archive = HpiUtil.Create(HpiUtil.HPI_TA);
		archive.Root.AddFile("x", new MemoryStream(new byte[size]));
		byte[] bytes = Write(archive, HpiUtil.HPI_TA);
		int start = Encoding.ASCII.GetString(bytes).IndexOf("SQSH");
		byte[] replaced = chunk(bytes.Skip(start).Take(BitConverter.ToInt32(bytes, start - 4)).ToArray());
		return HpiUtil.Open(new MemoryStream(bytes.Take(start - 4).Concat(BitConverter.GetBytes(replaced.Length)).Concat(replaced).ToArray()));
	}

	[Fact]
	public void HpiChunkWithLz77Decodes()
	{
		// literals a, b, c, then a copy of 6 bytes from window position 1, then the end mark
		byte[] lz77 = { 0x18, (byte)'a', (byte)'b', (byte)'c', 0x14, 0x00, 0x00, 0x00 };
		// The checksum is the plain sum of the compressed bytes: 24 + 97 + 98 + 99 + 20 = 338. The
		// decoded size of 9 covers "abc" plus the 6-byte copy.
		Archive archive = HpiWithChunk(9, old => Encoding.ASCII.GetBytes("SQSH").Concat(new byte[] { 2, 1, 0 })
			.Concat(BitConverter.GetBytes(lz77.Length)).Concat(BitConverter.GetBytes(9))
			.Concat(BitConverter.GetBytes(lz77.Sum(b => (int)b))).Concat(lz77).ToArray());
		Assert.Equal("abcabcabc", Encoding.ASCII.GetString(ReadAll(archive)["x"]));
	}

	[Fact]
	public void HpiChunkWithWrongChecksumThrows()
	{
		// Byte 15 is the low byte of the checksum field in the layout built above, which has 4 + 3
		// + 4 + 4 bytes before it. So only the checksum disagrees with the data.
		Archive archive = HpiWithChunk(100, old => { old[15]++; return old; });
		Assert.Throws<HPIException>(() => ReadAll(archive));
	}

	[Fact]
	public void ZipEntryWithWrongCrcThrows()
	{
		byte[] bytes = Write(Sample(HpiUtil.ZIP), HpiUtil.ZIP);
		// the CRC of the first entry, in its local header and in the central directory
		bytes[14]++;
		// Both copies are changed so the headers still agree with each other. Open then succeeds,
		// and the failure comes only from ReadAll.
		bytes[Encoding.ASCII.GetString(bytes).IndexOf("PK\u0001\u0002") + 16]++;
		Archive archive = HpiUtil.Open(new MemoryStream(bytes));
		Assert.Throws<HPIException>(() => ReadAll(archive));
	}

	[Theory]
	[InlineData(HpiUtil.HPI_TA, SubFile.COMPRESSION_ZLIB_NATIVE)]
	[InlineData(HpiUtil.HPI_TAK, SubFile.COMPRESSION_ZLIB_NATIVE)]
	[InlineData(HpiUtil.SEVENZIP, SubFile.COMPRESSION_LZMA_NATIVE)]
	public void NativeCompressionReadsBack(short type, short compression)
	{
		byte[] bytes = Write(Sample(type), type, compression);
		AssertSample(HpiUtil.Open(new MemoryStream(bytes)));
		if (type == HpiUtil.SEVENZIP)
			SevenZipTest(bytes);
	}

	[Fact]
	public void RemovedEntriesAreNotWritten()
	{
		// Disposing the root's only file (a.txt) and the folder units/deep removes them, so only
		// units/b.fbi survives the write.
		Archive archive = Sample(HpiUtil.ZIP);
		((SubFile)archive.Root.files[0]).Dispose();
		((SubDir)((SubDir)archive.Root.subdirs[0]).subdirs[0]).Dispose();
		Archive reopened = HpiUtil.Open(new MemoryStream(Write(archive, HpiUtil.ZIP)));
		Assert.Equal(new[] { "units/b.fbi" }, ReadAll(reopened).Keys);
	}

	/// <summary>
	/// Calls keeps the order of the callbacks. WritingReportsProgress expects a start, the file
	/// count (folders are not counted), one name per file in tree order, and then the end.
	/// </summary>
	class RecordingCallback : IHpiUtilCallback
	{
		public readonly List<string> Calls = new List<string>();
		public void StartCompression(short action) { Calls.Add("start " + action); }
		public void SetNumFiles(long numfiles) { Calls.Add("files " + numfiles); }
		public void CompressionProgress(string filename) { Calls.Add(filename); }
		public void EndCompression() { Calls.Add("end"); }
		public short Action { get { return 2; } }
	}

	[Fact]
	public void WritingReportsProgress()
	{
		RecordingCallback callback = new RecordingCallback();
		Archive archive = HpiUtil.Create(HpiUtil.HPI_TA, callback);
		archive.Root.AddFile("a.txt", new MemoryStream(new byte[] { 1 }));
		archive.Root.AddSubDir("units").AddFile("b.fbi", new MemoryStream(new byte[] { 2 }));
		Write(archive, HpiUtil.HPI_TA);
		Assert.Equal(new[] { "start 2", "files 2", "a.txt", "b.fbi", "end" }, callback.Calls);
	}
}
