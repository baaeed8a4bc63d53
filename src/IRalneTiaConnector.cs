using System;

namespace RalneTia
{
	/// <summary>
	/// The interface through which the radio program loads and drives a radio connector.
	/// </summary>
	public interface IRalneTiaConnector
	{
		/// <summary>
		/// Starts playing on the stored frequency.
		/// </summary>
		void Open();
		/// <summary>
		/// Stops playing.
		/// </summary>
		void Close();
		/// <summary>
		/// The selected frequency in MHz.
		/// </summary>
		double Frequency { get; set; }
		int Balance { get; set; }
		/// <summary>
		/// Volume from 0 to 100.
		/// </summary>
		byte Volume { get; set; }
		/// <summary>
		/// The RDS programme service name.
		/// </summary>
		string StationName { get; }
		/// <summary>
		/// The RDS radio text.
		/// </summary>
		string StationText { get; }
		/// <summary>
		/// The name of the RDS programme type.
		/// </summary>
		string StationPTY { get; }
		/// <summary>
		/// The RDS programme identification as four hex digits.
		/// </summary>
		string StationPI { get; }
		/// <summary>
		/// Reads whether stereo is received; setting false forces mono.
		/// </summary>
		bool Stereo { get; set; }
		bool TrafficAnnouncements { get; set; }
		/// <summary>
		/// The station carries traffic programmes (RDS TP).
		/// </summary>
		bool TrafficProgram { get; }
		/// <summary>
		/// A traffic announcement is on air (RDS TA and TP).
		/// </summary>
		bool TrafficAnnouncementRunning { get; }
		/// <summary>
		/// Follows alternative frequencies of the station.
		/// </summary>
		bool AutoFrequency { get; set; }
		double BackgroundFrequency { get; set; }
		/// <summary>
		/// Signal strength of the playing station, -1 when nothing is open.
		/// </summary>
		int SignalStrength { get; }
		void SeekForward();
		void SeekBackward();
		void TuneUp();
		void TuneDown();
	}
}
