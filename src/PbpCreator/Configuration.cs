using System.Collections.Generic;

namespace PbpCreator
{
	public class Configuration
	{
		/// <summary>
		/// Disc image paths, disc 1 first
		/// </summary>
		public List<string> Sources { get; set; }

		public string DestinationFile { get; set; }

		public string GameTitle { get; set; }
	}
}
