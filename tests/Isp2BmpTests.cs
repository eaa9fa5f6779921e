/*
 * Tests drive the converter end to end: each test writes Intel Hex or raw bin input into its own
 * temp directory, runs the program through its entry point or SmartIspDllEntry with command-line
 * arguments, and checks the captured console text and the BMP files written. Helpers build
 * checksummed hex records, make repeatable byte patterns and decode code bytes back out of a BMP
 * pixel row. The tests share the program's static state and redirect Console.Out, so they run one
 * at a time.
 */
using System;
using System.IO;
using System.Linq;
using MarsIspHex2Bmp;
using Xunit;

// The program's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class Isp2BmpTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test, so every test gets a fresh directory, and Dispose
	/// removes it with everything in it.
	/// </summary>
	readonly string dir = Directory.CreateTempSubdirectory("isp2bmp").FullName;

	public void Dispose()
	{
		Directory.Delete(dir, true);
	}

	/// <summary>
	/// One Intel Hex record line with its checksum.
	/// </summary>
	static string Hex(int type, int addr, params byte[] data)
	{
		byte[] rec = new byte[] { (byte)data.Length, (byte)(addr >> 8), (byte)addr, (byte)type }.Concat(data).ToArray();
		// The checksum is the two's complement of the byte sum, so Hex(1, 0) gives ":00000001FF".
		return ":" + Convert.ToHexString(rec) + ((byte)-rec.Sum(b => b)).ToString("X2");
	}

	static byte[] Bytes(int count, int seed)
	{
		// Seed 1 gives 1, 8, 15, ..., wrapping modulo 256.
		return Enumerable.Range(0, count).Select(i => (byte)(i * 7 + seed)).ToArray();
	}

	static string Capture(Action action)
	{
		TextWriter old = Console.Out;
		StringWriter sw = new StringWriter();
		Console.SetOut(sw);
		try
		{
			action();
		}
		finally
		{
			// Restoring in finally keeps a throwing action from leaving the console redirected for
			// later tests.
			Console.SetOut(old);
		}
		return sw.ToString();
	}

	/// <summary>
	/// Runs the program as its command line does.
	/// </summary>
	static string Run(params string[] args)
	{
		// Calls Main through reflection with the arguments as one string array, as the command
		// line would.
		return Capture(() => typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args }));
	}

	string Path(string name)
	{
		return System.IO.Path.Combine(dir, name);
	}

	/// <summary>
	/// Decodes the code bytes of one row: two colour bytes a code byte, low nibbles 0x08 (linear)
	/// or 0x06 and 0x0A by turns of three (segment).
	/// </summary>
	static byte[] DecodeRow(byte[] bmp, int row, bool linear)
	{
		int width = BitConverter.ToInt32(bmp, 18);
		// Pixels start after the 54-byte header; each row is padded to a multiple of 4 bytes, and
		// the first pixel is skipped. For width 642, a row takes 1928 bytes and holds 960 code
		// bytes.
		int start = 54 + row * ((width * 3 + 3) & ~3) + 3;
		byte[] code = new byte[(width - 2) * 3 / 2];
		for (int i = 0; i < code.Length * 2; i++)
		{
			byte b = bmp[start + i];
			// In segment layout the marker changes with each pixel: pixel 0 has 0x06, pixel 1 has
			// 0x0A, and so on.
			Assert.Equal(linear ? 0x08 : (i / 3 % 2 == 0 ? 0x06 : 0x0A), b & 0x0F);
			// An even byte gives the high nibble and the next byte the low nibble, both taken from
			// their high halves.
			code[i / 2] |= (byte)(i % 2 == 0 ? b & 0xF0 : b >> 4);
		}
		return code;
	}

	[Fact]
	public void NoArgumentsPrintsVersionAndUsage()
	{
		string output = Run();

		Assert.Contains("Isp2Bmp Version: 2.4", output);
		Assert.Contains("Command: Isp2Bmp InputHexBinFile <OutputBmpFile> </PX> </PY>", output);
	}

	[Fact]
	public void HexWithExtendedLinearAddressIsConverted()
	{
		byte[] a = Bytes(16, 1), b = Bytes(16, 2), c = Bytes(16, 3);
		File.WriteAllLines(Path("code.hex"), new[] { Hex(4, 0, 0x00, 0x10), Hex(0, 0x0000, a), Hex(0, 0x0018, b), Hex(0, 0x0200, c), Hex(1, 0) });

		string output = Run(Path("code.hex"), "/px642", "/PY480");

		// The records at 0 and 18H merge into one section of 16 + 8 + 16 = 28H bytes, with the gap
		// filled with 0xFF as data shows.
		Assert.Contains(" 0: StartAddr:   100000H    Size:       28H", output);
		Assert.Contains(" 1: StartAddr:   100200H    Size:       10H", output);
		byte[] bmp = File.ReadAllBytes(Path("code.BMP"));
		Assert.Equal(642, BitConverter.ToInt32(bmp, 18));
		// The negative height makes the rows run top-down, which is why DecodeRow counts rows from
		// offset 54.
		Assert.Equal(-4, BitConverter.ToInt32(bmp, 22));
		byte[] data = a.Concat(Enumerable.Repeat((byte)0xFF, 8)).Concat(b).Concat(c).ToArray();
		byte[] row = DecodeRow(bmp, 2, true);
		Assert.Equal(data, row.Take(data.Length));
		Assert.Equal((byte)-data.Sum(x => x), row[data.Length]);
		Assert.Equal(1, row[row.Length - 2]);
		// The decoded row, checksum included, must sum to zero modulo 256.
		Assert.Equal(0, row.Sum(x => x) % 256);
	}

	[Fact]
	public void HexWithExtendedSegmentAddressUsesSegmentLayout()
	{
		byte[] a = Bytes(16, 4), b = Bytes(16, 5);
		File.WriteAllLines(Path("CODE.HEX"), new[] { Hex(2, 0, 0x10, 0x00), Hex(0, 0x0000, a), Hex(0, 0x0020, b), Hex(1, 0) });

		string output = Run(Path("CODE.HEX"), Path("PIC.BMP"), "/PX642");

		// Segment 1000H shifted left by four gives 10000H, and adding 20H gives 10020H.
		Assert.Contains(" 1: StartAddr:    10020H    Size:       10H", output);
		byte[] bmp = File.ReadAllBytes(Path("PIC.BMP"));
		byte[] header = DecodeRow(bmp, 1, false);
		Assert.Equal(new byte[] { 0x80, 0x02, 0x02, 0x00, 1, 1, 2 }, header.Skip(7).Take(7));
		Assert.Equal(0, header.Take(14 + 2 * 8 + 1).Sum(x => x) % 256);
		Assert.Equal(a.Concat(b), DecodeRow(bmp, 2, false).Take(32));

		// A later file with no 02 or 04 record takes the linear layout again.
		File.WriteAllLines(Path("CODE.HEX"), new[] { Hex(0, 0x0000, a), Hex(0, 0x0020, b), Hex(1, 0) });
		// Running again without an 02 or 04 record must not keep the segment layout from the last
		// run.
		Assert.Contains("Record Section :         1H", Run(Path("CODE.HEX"), Path("PIC.BMP"), "/PX642"));
		DecodeRow(File.ReadAllBytes(Path("PIC.BMP")), 2, true);
	}

	[Fact]
	public void BinIsShrunkIntoRecordSections()
	{
		byte[] a = Bytes(100, 6), b = Bytes(100, 7);
		byte[] ff = Enumerable.Repeat((byte)0xFF, 200).ToArray();
		File.WriteAllBytes(Path("code.bin"), ff.Take(130).Concat(a).Concat(ff).Concat(b).Concat(ff.Take(5)).ToArray());

		string output = Run(Path("code.bin"));

		Assert.Contains("Total Data Size:        C8H", output);
		Assert.Contains("Record Section :         2H", output);
		// The data lies at offsets 130 (82H) and 430 (1AEH) above 80000H, and the 0xFF runs are
		// dropped, leaving C8H bytes in all.
		Assert.Contains(" 0: StartAddr:    80082H    Size:       64H", output);
		Assert.Contains(" 1: StartAddr:    801AEH    Size:       64H", output);
		byte[] bmp = File.ReadAllBytes(Path("code.BMP"));
		Assert.Equal(1278, BitConverter.ToInt32(bmp, 18));
		Assert.Equal(a.Concat(b), DecodeRow(bmp, 2, false).Take(200));
	}

	[Fact]
	public void CodeTallerThanPanelIsSplitIntoPictures()
	{
		byte[] data = Bytes(256, 8);
		File.WriteAllLines(Path("CODE.HEX"), new[] { Hex(4, 0, 0x00, 0x10) }.Concat(Enumerable.Range(0, 16).Select(i => Hex(0, i * 16, data.Skip(i * 16).Take(16).ToArray()))).Append(Hex(1, 0)));

		Run(Path("CODE.HEX"), Path("PIC.BMP"), "/PX66", "/PY5");

		Assert.False(File.Exists(Path("PIC3.BMP")));
		byte[] carried = Enumerable.Range(1, 2).SelectMany(c =>
		{
			byte[] bmp = File.ReadAllBytes(Path("PIC" + c + ".BMP"));
			// With height 5 this decodes rows 2 and 3, giving 94 data bytes each, and byte 94
			// holds the picture number.
			return Enumerable.Range(2, -BitConverter.ToInt32(bmp, 22) - 3).SelectMany(r =>
			{
				byte[] row = DecodeRow(bmp, r, true);
				Assert.Equal(c, row[94]);
				return row.Take(94);
			});
		}).ToArray();
		Assert.Equal(data, carried.Take(256));
	}

	[Fact]
	public void SmartIspDllEntryReturnsPicturesInMemory()
	{
		File.WriteAllLines(Path("CODE.HEX"), new[] { Hex(4, 0, 0x00, 0x10), Hex(0, 0, Bytes(200, 9)), Hex(1, 0) });
		Program.InitBmpOutStruct();

		BmpOutStruct o = Program.SmartIspDllEntry(new[] { Path("CODE.HEX"), Path("PIC.BMP"), "/PX66", "/PY5" });

		Assert.Equal(2, o.totalPicNum);
		for (int c = 1; c <= 2; c++)
			Assert.Equal(File.ReadAllBytes(Path("PIC" + c + ".BMP")), new ReadOnlySpan<byte>(o.pic[c - 1]->ptr, (int)o.pic[c - 1]->len).ToArray());

		// The folder "none" does not exist, so the output cannot be created and no pictures come
		// back.
		string output = Capture(() => o = Program.SmartIspDllEntry(new[] { Path("CODE.HEX"), Path("none/PIC.BMP") }));

		Assert.Contains("### Failed to Create Output File ###", output);
		Assert.Equal(0, o.totalPicNum);
	}

	[Fact]
	public void InputFaultsAreReported()
	{
		File.WriteAllLines(Path("TYPE.HEX"), new[] { Hex(4, 0, 0x00, 0x10), Hex(0, 0, 1, 2), Hex(6, 0, 0x00, 0x02, 0xA0, 0x00) });
		string bad = Hex(0, 0, 1, 2);
		File.WriteAllLines(Path("SUM.HEX"), new[] { Hex(4, 0, 0x00, 0x10), bad.Substring(0, bad.Length - 1) + "0", Hex(1, 0) });

		Assert.Contains("### Parse Error No.F0h in Line: 3", Run(Path("TYPE.HEX")));
		Assert.Contains("### Parse Error No.FEh in Line: 2", Run(Path("SUM.HEX")));
		Assert.Contains("###File Not Found or Cannot Open File###", Run(Path("NONE.HEX")));
		Assert.Contains("###File Not Found or Cannot Open File###", Run(Path("NONE.BIN")));
		// A failed input must leave no BMP behind.
		Assert.Empty(Directory.GetFiles(dir, "*.BMP"));
	}
}
