// Example host: the shortest stand-in for the radio program that loads the connector. It reads
// one command a line and calls the connector through IRalneTiaConnector.
using System;
using System.Globalization;
using RalneTia;

/// <summary>
/// Reads commands from standard input until "quit" or end of input; each accepted command, and
/// "status", is followed by one status line, and any other line by the usage text.
/// </summary>
class Program
{
	const string Usage = "commands: open, close, freq <MHz>, up, down, seek+, seek-, volume <0-100>, stereo on|off, af on|off, ta on|off, status, quit";

	static void Main()
	{
		RalneTiaConnector connector = new RalneTiaConnector();
		// The connector is kept under its class type only for Dispose at the end; every command
		// goes through the interface.
		IRalneTiaConnector radio = connector;
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			// Trimming and dropping empty entries makes runs of spaces harmless; an empty line
			// gives the empty command, which falls to the usage branch, and words after the second
			// are ignored.
			string[] words = line.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			string command = words.Length > 0 ? words[0].ToLowerInvariant() : "";
			// Lower-casing lets "ON" or "Off" match as well.
			string argument = words.Length > 1 ? words[1].ToLowerInvariant() : "";
			double mhz;
			byte volume;
			// A command whose argument fails its check falls through to the usage branch: "volume
			// 300" fails byte.TryParse, "volume 150" parses but exceeds 100, and "freq 9x" fails
			// the parse.
			if (command == "quit")
				break;
			else if (command == "open")
				radio.Open();
			else if (command == "close")
				radio.Close();
			else if (command == "freq" && double.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out mhz))
				radio.Frequency = mhz;
			else if (command == "up")
				radio.TuneUp();
			else if (command == "down")
				radio.TuneDown();
			else if (command == "seek+")
				radio.SeekForward();
			else if (command == "seek-")
				radio.SeekBackward();
			else if (command == "volume" && byte.TryParse(argument, out volume) && volume <= 100)
				radio.Volume = volume;
			else if (command == "stereo" && (argument == "on" || argument == "off"))
				radio.Stereo = argument == "on";
			else if (command == "af" && (argument == "on" || argument == "off"))
				radio.AutoFrequency = argument == "on";
			else if (command == "ta" && (argument == "on" || argument == "off"))
				radio.TrafficAnnouncements = argument == "on";
			else if (command != "status")
			{
				Console.WriteLine(Usage);
				// Skips the status line, so only accepted commands and "status" print one.
				continue;
			}
			// Invariant culture prints a frequency such as 101.3 with a dot, whatever the system
			// locale.
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
				"Frequency={0} StationName={1} StationPI={2} StationPTY={3} StationText={4} Stereo={5} SignalStrength={6} TrafficProgram={7} TrafficAnnouncementRunning={8} TrafficAnnouncements={9} AutoFrequency={10} Volume={11}",
				radio.Frequency, radio.StationName, radio.StationPI, radio.StationPTY, radio.StationText, radio.Stereo,
				radio.SignalStrength, radio.TrafficProgram, radio.TrafficAnnouncementRunning, radio.TrafficAnnouncements,
				radio.AutoFrequency, radio.Volume));
		}
		connector.Dispose();
		// a reconnect thread of the connector's, while a stick is away, is a foreground thread
		Environment.Exit(0);
	}
}
