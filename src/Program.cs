/*
 * Converts a folder tree of .bin and .iso disc images into .pbp files, merging the discs of one
 * multi-disc game into a single output. Main passes the two command-line arguments to Process.Run,
 * which scans and sorts the sources and then repeatedly takes the first remaining file. For each
 * file, Run pulls out its sibling discs by matching a disc suffix, builds a Configuration and
 * hands it to PbpManager.ToPbp. Process also serves as the IReporting sink, whose Progress method
 * keeps per-file state in two fields.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using PbpCreator;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace BinToPbp
{
	class Program
	{
		static void Main(string[] args)
		{
			// Missing arguments become null so Run can report them and exit through Usage.
			var source = args.Length > 0 ? args[0] : null;
			var destination = args.Length > 1 ? args[1] : null;

			var process = new Process();
			process.Run(source, destination);
		}

		private class Process : IReporting
		{
			void PrintLn(ConsoleColor color, string text, params object[] args)
			{
				Console.ForegroundColor = color;
				Console.WriteLine(text, args);
				Console.ResetColor();
			}

			/// <summary>
			/// Exit with usage message
			/// </summary>
			void Usage()
			{
				PrintLn(ConsoleColor.Yellow, "Usage: BinToPdb.exe <source folder> <destination folder>");
				PrintLn(ConsoleColor.White, "       <source folder> Root folder of *.bin files");
				PrintLn(ConsoleColor.White, "       <destination folder> Folder where to write *.pbp files");
				// Exiting here stops Run before it can continue with null paths.
				Environment.Exit(1);
			}

			/// <summary>
			/// Find all *.bin and *.iso files
			/// </summary>
			List<string> GetSortedSourceFiles(string sourceFolder)
			{
				// Entries carry a leading dot to match FileInfo.Extension, and extensions are
				// lowercased before lookup, so ".BIN" is also accepted.
				var validExtentions = new HashSet<string>();
				foreach (var extension in "bin,iso".Split(','))
				{
					validExtentions.Add("." + extension);
				}
				var directory = new DirectoryInfo(sourceFolder);
				// AsParallel loses ordering, so the ordinal OrderBy restores a deterministic order
				// before Run consumes the list from the front.
				return directory.EnumerateFiles("*.*", SearchOption.AllDirectories)
					.AsParallel()
					.Where(file => file.Extension.Length > 0 && validExtentions.Contains(file.Extension.ToLowerInvariant()))
					.Select(file => file.FullName)
					.OrderBy(file => file, StringComparer.Ordinal)
					.ToList();
			}

			/// <summary>
			/// Last reported file and percent, so Progress prints only changes; -1 means nothing
			/// has been printed yet.
			/// </summary>
			int _PreviousFile = -1;
			int _PreviousPercent = -1;

			// These RegEx objects will detect multi-part game names
			static readonly Regex[] _CDSuffixes = new Regex[]
			{
					new Regex("(.*?)([\\s,-][cC][dD][0-9])(.*?)",RegexOptions.Compiled),

			   //   Examples:
			   //      "Resident Evil 2 (USA) (Disc 1) (Dual Shock)"
			   //      "Resident Evil 2 (USA) (Disk 1)"
			   //      "Wild Arms (USA) (Disc 1)"
				   new Regex("(.*?)([\\s\\(][dD]is[ck]\\s?[0-9]\\)?)(.*?)",RegexOptions.Compiled)
			};

			public void Run(string source, string destination)
			{
				if (source is null || destination is null)
				{
					PrintLn(ConsoleColor.Red, "Missing arguments");
					Usage();
				}

				// Scan source folder
				PrintLn(ConsoleColor.Green, "Scanning source files...");
				var sources = GetSortedSourceFiles(source);
				PrintLn(ConsoleColor.White, "  {0} file(s) found", sources.Count);

				var pbpManager = new PbpManager();

				var stopwatch = new Stopwatch();
				stopwatch.Start();
				while (sources.Count > 0)
				{
					// Remove next file
					var binFile = sources[0];
					sources.RemoveAt(0);

					// Find this file's matching CD sources
					var discs = new List<string>() { binFile };
					string outputFileName = binFile;
					string gameTitle = Path.ChangeExtension(binFile, null);

					// Holds the start of the disc suffix (group 2); -1 means no pattern matched
					// and the file is treated as a single disc.
					int cdSuffixIndex = -1;
					Regex cdSuffixRegEx = null;
					foreach (var cdSuffix in _CDSuffixes)
					{
						var match = cdSuffix.Match(binFile);
						if( match.Success )
						{
							// For "Wild Arms (USA) (Disc 1).bin" the second pattern matches "(Disc
							// 1)", so the basename becomes "Wild Arms (USA) " with a trailing
							// space.
							cdSuffixIndex = match.Groups[2].Index;
							cdSuffixRegEx = cdSuffix;
							break;
						}
					}

					if(cdSuffixIndex >= 0)
					{
						var basename = binFile.Substring(0, cdSuffixIndex);
						// Locate all other sources that match basename
						for (int i = sources.Count; --i >= 0;)
						{
							var other = sources[i];
							// A sibling must share the basename and have its suffix at the same
							// position under the same pattern, such as "(Disc 2)".
							if (other.StartsWith(basename) && cdSuffixRegEx.Match(other).Groups[2].Index == cdSuffixIndex)
							{
								discs.Add(other);
								sources.RemoveAt(i);
							}
						}

						// Replace detected cd "name" with "<game name> (# CD)" for game title in PBP
						outputFileName = cdSuffixRegEx.Replace(outputFileName, $"$1({discs.Count} CD)$3");
						gameTitle = basename.Trim(new char[] { '-', ' ' });
					}

					// Sort multiple parts together
					if (discs.Count > 1)
						discs.Sort();

					// Generate PBP output
					var configuration = new Configuration()
					{
						Sources = discs,
						DestinationFile = Path.ChangeExtension(Path.Combine(destination, Path.GetFileName(outputFileName)), ".pbp"),
						GameTitle = Path.GetFileName(gameTitle),
					};
					pbpManager.ToPbp(configuration, this, true);

					// The leading line break ends the progress line, which was written using only
					// a carriage return.
					PrintLn(ConsoleColor.Green, "\r\n{0} file remaining!", sources.Count);
				}
				stopwatch.Stop();
				PrintLn(ConsoleColor.Green, $"\r\nCompleted in {stopwatch.Elapsed.ToString(@"hh\:mm\:ss")} seconds!");
			}

			void IReporting.Log(ConsoleColor color, string text, params object[] args)
			{
				PrintLn(color, text, args);
			}

			void IReporting.Progress(int file, int progress, int total)
			{
				// Integer percent, for example 37 of 200 gives 3700/200 = 18.
				var percent = (progress * 100) / total;
				// Starting a new file resets the percent so that 0% is printed again.
				if (_PreviousFile != file)
				{
					_PreviousPercent = -1;
					_PreviousFile = file;
				}
				if (_PreviousPercent == percent)
					return;
				_PreviousPercent = percent;
				Console.ForegroundColor = ConsoleColor.Cyan;
				// The carriage return overwrites the previous percentage on the same console line.
				Console.Write("\r  Progress: {0:##0}%", percent);
				Console.ResetColor();
			}
		}
	}
}
