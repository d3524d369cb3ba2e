/*
 * Runs the built program as a child process over a temporary folder of fake disc images and checks
 * its output by reading the PBP layout directly: the SFO title, the multi-disc table and single
 * blocks. The helpers use the same offsets PbpManager writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace BinToPbp.Tests
{
	public class ProgramTests
	{
		/// <summary>
		/// Run the built program as its users do, return its exit code
		/// </summary>
		static int Run(params string[] args)
		{
			var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BinToPbp.dll"));
			foreach (var arg in args)
				start.ArgumentList.Add(arg);
			using (var process = Process.Start(start))
			{
				// Drain standard output before waiting so a full pipe cannot block the child and
				// hang the test.
				process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		/// <summary>
		/// PARAM.SFO's second value, after CATEGORY's "ME"
		/// </summary>
		static string Title(byte[] pbp)
		{
			// Offset 0x28+12 is the SFO's data table offset; +4 skips the padded "ME\0" value.
			var title = 0x28 + BitConverter.ToInt32(pbp, 0x28 + 12) + 4;
			return Encoding.UTF8.GetString(pbp, title, Array.IndexOf(pbp, (byte)0, title) - title);
		}

		/// <summary>
		/// Block n of the disc at offset disc, inflated unless stored whole
		/// </summary>
		static byte[] Block(byte[] pbp, int disc, int n)
		{
			var index = disc + 0x4000 + 32 * n;
			var block = new MemoryStream(pbp, disc + 0x100000 + BitConverter.ToInt32(pbp, index), BitConverter.ToUInt16(pbp, index + 4));
			var output = new MemoryStream();
			// Only a stored length of 0x9300 means raw; any shorter length is deflated data.
			if (block.Length == 0x9300)
				block.CopyTo(output);
			else
				new DeflateStream(block, CompressionMode.Decompress).CopyTo(output);
			return output.ToArray();
		}

		[Fact]
		public void WritesOnePbpPerGame()
		{
			var source = Directory.CreateTempSubdirectory().FullName;
			var destination = Path.Combine(source, "out");
			var disc2 = new byte[1000];
			new Random(2).NextBytes(disc2);
			// Disc 1 is one byte over a block, so its block 1 is the zero-padded tail; disc 2 is
			// one short random block; the text file must yield no output.
			File.WriteAllBytes(Path.Combine(source, "Game (Disc 1).bin"), new byte[0x9300 + 1]);
			File.WriteAllBytes(Path.Combine(source, "Game (Disc 2).bin"), disc2);
			File.WriteAllBytes(Path.Combine(source, "Solo.iso"), new byte[10]);
			File.WriteAllText(Path.Combine(source, "notes.txt"), "not a disc");

			Assert.Equal(0, Run(source, destination));

			Assert.Equal(new[] { "Game (2 CD).pbp", "Solo.pbp" }, Directory.GetFiles(destination).Select(Path.GetFileName).Order());
			Assert.Equal("Solo", Title(File.ReadAllBytes(Path.Combine(destination, "Solo.pbp"))));
			var pbp = File.ReadAllBytes(Path.Combine(destination, "Game (2 CD).pbp"));
			Assert.Equal("Game", Title(pbp));
			// The eighth header offset, at 0x24, is psar.
			var psar = BitConverter.ToInt32(pbp, 0x24);
			Assert.Equal("PSTITLEIMG000000", Encoding.ASCII.GetString(pbp, psar, 16));
			Assert.Equal(new byte[0x9300], Block(pbp, psar + BitConverter.ToInt32(pbp, psar + 0x200), 1));
			Assert.Equal(disc2.Concat(new byte[0x9300 - disc2.Length]), Block(pbp, psar + BitConverter.ToInt32(pbp, psar + 0x204), 0));
		}

		[Fact]
		public void MissingArgumentsExitWithError()
		{
			Assert.NotEqual(0, Run());
		}
	}
}
