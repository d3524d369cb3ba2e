/*
 * Receives coloured log lines and per-disc block progress during writing.
 */
using System;

namespace PbpCreator
{
	public interface IReporting
	{
		void Log(ConsoleColor color, string text, params object[] args);

		void Progress(int file, int progress, int total);
	}
}
