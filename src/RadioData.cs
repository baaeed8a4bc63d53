using System;

namespace RalneTia
{
	/// <summary>
	/// Versions and settings of a stick, read from its ID registers and its scratch page and
	/// written back to that page.
	/// </summary>
	internal class RadioData
	{
		public byte swVersion;
		public byte hwVersion;
		public byte partNumber;
		public ushort manufacturerID;
		public byte chipVersion;
		public byte deviceVersion;
		public byte firmwareVersion;
		/// <summary>
		/// The scratch page was never written, so the built-in settings are used.
		/// </summary>
		public bool firstRun;
		/// <summary>
		/// Twelve preset frequencies in MHz.
		/// </summary>
		public double[] preset = new double[12];
		/// <summary>
		/// The tuned frequency in MHz.
		/// </summary>
		public double currentStation;
		public byte seekThreshold;
		public byte band;
		public byte spacing;
		public byte deemphasis;
		public bool ignoreABFlag;
		public byte monoStereo;
		public bool alwaysOnTop;
		public bool showInTray;
		public bool showInTitleBar;
		public bool muteOnStartup;
		public byte scanTime;
		public byte bufferSize;
	}
}
