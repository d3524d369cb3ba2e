/*
 * Builds a PBP file from raw disc images: a header of offsets, a PARAM.SFO holding the title, then
 * each disc as an index table followed by 0x9300-byte blocks, each deflated when that makes it
 * smaller. ToPbp lays out the file and calls WriteDisc per source, which reports progress and
 * returns its end so the next disc can start on a 0x8000 step.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PbpCreator
{
	public class PbpManager
	{
		// 16 raw CD sectors of 2352 bytes
		const int BlockSize = 0x9300;

		/// <summary>
		/// Write the sources as one PlayStation .pbp file
		/// </summary>
		public void ToPbp(Configuration configuration, IReporting reporting, bool compress)
		{
			var sources = configuration.Sources;
			reporting.Log(ConsoleColor.White, "Writing {0} ({1} disc(s))", configuration.DestinationFile, sources.Count);
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(configuration.DestinationFile)));
			using (var writer = new BinaryWriter(File.Create(configuration.DestinationFile)))
			{
				var sfo = ParamSfo(configuration.GameTitle);
				// The header is 0x28 bytes (magic, version and eight offsets), so the SFO starts
				// at 0x28 and everything after it at psar.
				var psar = 0x28 + sfo.Length;
				writer.Write(Encoding.ASCII.GetBytes("\0PBP"));
				writer.Write(0x00010000);
				writer.Write(0x28);
				// ICON0.PNG, ICON1.PMF, PIC0.PNG, PIC1.PNG, SND0.AT3 and DATA.PSP are empty
				for (int i = 0; i < 7; i++)
					writer.Write(psar);
				writer.Write(sfo);

				// With several discs, a 16-byte marker opens a 0x8000-byte area whose table at
				// psar+0x200 holds each disc's offset from psar; a single disc starts at psar
				// itself.
				long disc = psar;
				if (sources.Count > 1)
				{
					writer.Write(Encoding.ASCII.GetBytes("PSTITLEIMG000000"));
					disc += 0x8000;
				}
				for (int i = 0; i < sources.Count; i++)
				{
					if (sources.Count > 1)
					{
						writer.BaseStream.Position = psar + 0x200 + 4 * i;
						writer.Write((uint)(disc - psar));
					}
					var end = WriteDisc(writer, disc, sources[i], i, reporting, compress);
					// Round up to the next 0x8000 step from psar: an end 0x108010 past psar gives
					// 0x110000.
					disc = psar + (end - psar + 0x7FFF) / 0x8000 * 0x8000;
				}
			}
		}

		/// <summary>
		/// Write one disc at offset disc, return where it ends
		/// </summary>
		long WriteDisc(BinaryWriter writer, long disc, string source, int index, IReporting reporting, bool compress)
		{
			writer.BaseStream.Position = disc;
			writer.Write(Encoding.ASCII.GetBytes("PSISOIMG0000"));
			using (var input = File.OpenRead(source))
			{
				// Round up so a trailing partial block counts: 0x9301 bytes give two blocks, the
				// second zero-filled after its one byte because each block is a fresh array.
				var total = (int)((input.Length + BlockSize - 1) / BlockSize);
				long offset = 0;
				for (int n = 0; n < total; n++)
				{
					var block = new byte[BlockSize];
					input.ReadAtLeast(block, BlockSize, false);
					var data = compress ? Deflate(block) : block;
					// Output no smaller than a block is stored raw, so a length of exactly 0x9300
					// marks an uncompressed block.
					if (data.Length >= BlockSize)
						data = block;

					// Each 32-byte entry holds the block's uint32 offset into the data at
					// disc+0x100000 and its ushort length; the room before the data fits 32256
					// entries.
					writer.BaseStream.Position = disc + 0x4000 + 32 * n;
					writer.Write((uint)offset);
					writer.Write((ushort)data.Length);
					writer.BaseStream.Position = disc + 0x100000 + offset;
					writer.Write(data);
					offset += data.Length;
					reporting.Progress(index, n + 1, total);
				}
				return disc + 0x100000 + offset;
			}
		}

		static byte[] Deflate(byte[] block)
		{
			var output = new MemoryStream();
			// Disposing the DeflateStream flushes its last bytes before ToArray reads them.
			using (var deflate = new DeflateStream(output, CompressionLevel.Optimal))
				deflate.Write(block, 0, block.Length);
			return output.ToArray();
		}

		static int Pad(int length)
		{
			// Round up to a multiple of 4: 15 gives 16.
			return (length + 3) & ~3;
		}

		/// <summary>
		/// PARAM.SFO with CATEGORY "ME" and TITLE, as UTF-8 strings
		/// </summary>
		static byte[] ParamSfo(string title)
		{
			var keys = Encoding.UTF8.GetBytes("CATEGORY\0TITLE\0");
			var values = new[] { Encoding.UTF8.GetBytes("ME\0"), Encoding.UTF8.GetBytes(title + "\0") };
			// A 20-byte header plus 16 bytes per entry puts the key table at 52 for two values;
			// the data table follows the padded keys at 68.
			var keyTable = 20 + 16 * values.Length;
			var output = new MemoryStream();
			var writer = new BinaryWriter(output);
			writer.Write(Encoding.ASCII.GetBytes("\0PSF"));
			writer.Write(0x0101);
			writer.Write(keyTable);
			writer.Write(keyTable + Pad(keys.Length));
			writer.Write(values.Length);
			int keyOffset = 0, dataOffset = 0;
			foreach (var value in values)
			{
				writer.Write((ushort)keyOffset);
				writer.Write((ushort)0x0204);
				writer.Write(value.Length);
				writer.Write(Pad(value.Length));
				writer.Write(dataOffset);
				// Move past this key's terminator: from 0 to 9 for TITLE.
				keyOffset = Array.IndexOf(keys, (byte)0, keyOffset) + 1;
				dataOffset += Pad(value.Length);
			}
			writer.Write(keys);
			writer.Write(new byte[Pad(keys.Length) - keys.Length]);
			foreach (var value in values)
			{
				writer.Write(value);
				writer.Write(new byte[Pad(value.Length) - value.Length]);
			}
			return output.ToArray();
		}
	}
}
