/*
 * Writes time-stamped, tab-separated debug lines to one temp-folder log file, truncated on first
 * use and shared by all threads under a lock.
 */
using System;
using System.IO;

namespace RalneTia
{
    public class Logger
    {
		private static StreamWriter writer;

		static Logger()
		{
			writer = new StreamWriter(Path.GetTempPath() + "\\RalneTia.log", false);
		}

		public static void Debug(string category, string message)
		{
			lock (writer)
			{
				writer.WriteLine(DateTime.Now.TimeOfDay + ": " + category + "\t" + message);
				// Flushing each line keeps the file current, because the writer is never closed.
				writer.Flush();
			}
		}
	}
}
