using System;
using System.Collections.Generic;

namespace RalneTia
{
	/// <summary>
	/// What a device knows of the station it is tuned to: signal values set by the device and
	/// the RDS data decoded by its CRDSData.
	/// </summary>
	internal class RDSData
	{
		/// <summary>
		/// The tuned frequency in MHz.
		/// </summary>
		public double CurrentStation = 0;
		public byte SignalStrength = 0;
		/// <summary>
		/// Strength measured on an alternative frequency while the device checks it.
		/// </summary>
		public byte AFStrength = 0;
		public bool Stereo = false;

		/// <summary>
		/// Programme identification, valid once the same code came twice in a row.
		/// </summary>
		public ushort PI = 0;
		public bool PIValid = false;
		/// <summary>
		/// Programme identification of the last group.
		/// </summary>
		public ushort PIUnvalidated = 0;
		/// <summary>
		/// The eight characters of the programme service name, a space where none has come.
		/// </summary>
		public string PSName = "        ";
		/// <summary>
		/// All four segments of the name came.
		/// </summary>
		public bool PSValid = false;
		public string RDSText = "";
		/// <summary>
		/// Programme type, 0 to 31.
		/// </summary>
		public byte PTY = 0;
		/// <summary>
		/// Traffic programme.
		/// </summary>
		public bool TP = false;
		/// <summary>
		/// Traffic announcement.
		/// </summary>
		public bool TA = false;
		/// <summary>
		/// Every alternative frequency in MHz.
		/// </summary>
		public List<double> AF = new List<double>();
		/// <summary>
		/// Transmitter frequency -&gt; its alternative frequencies, from lists sent by method B.
		/// </summary>
		public Dictionary<double, List<double>> AFbyFreq = new Dictionary<double, List<double>>();
	}
}
