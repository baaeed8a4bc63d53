using System;
using System.Collections.Generic;

namespace RalneTia
{
	/// <summary>
	/// Decodes the RDS groups of one device (IEC 62106) into its RDSData.
	/// </summary>
	internal class CRDSData
	{
		private int deviceNumber;
		private RDSData rdsData = new RDSData();
		private bool afScan = false;
		// guards the decoder state: groups come from the RDS thread, InitRDS from a tune
		private object sync = new object();

		// the PI of the group before, which makes the next equal one valid
		private ushort lastPI = 0;
		private char[] psChars = new char[8];
		// one bit for each PS segment received
		private int psSegments = 0;
		private char[] textChars = new char[64];
		// the text ends here, at its end marker or at the last place
		private int textLength = 64;
		// the text A/B flag, -1 before the first text group
		private int textAB = -1;
		// the transmitter frequency whose AF list is being sent, 0 for none
		private double afListFrequency = 0;
		// the next AF code is an LF/MF frequency
		private bool skipLFMF = false;

		public CRDSData(int deviceNumber)
		{
			this.deviceNumber = deviceNumber;
			InitRDS();
		}

		/// <summary>
		/// The decoded data, the same object for the life of the decoder
		/// </summary>
		public RDSData RDSData
		{
			get
			{
				return rdsData;
			}
		}

		/// <summary>
		/// Set while the device checks an alternative frequency
		/// </summary>
		public bool AFscan
		{
			get
			{
				return afScan;
			}
			set
			{
				afScan = value;
			}
		}

		/// <summary>
		/// Forgets all RDS data, for a new station. The AF list and map are replaced, not
		/// cleared, so whoever still enumerates the old ones is not disturbed.
		/// </summary>
		public void InitRDS()
		{
			lock (sync)
			{
				lastPI = 0;
				rdsData.PI = 0;
				rdsData.PIValid = false;
				rdsData.PIUnvalidated = 0;
				for (int i = 0; i < psChars.Length; i++)
					psChars[i] = ' ';
				psSegments = 0;
				rdsData.PSName = new string(psChars);
				rdsData.PSValid = false;
				ClearText();
				textAB = -1;
				rdsData.RDSText = "";
				rdsData.PTY = 0;
				rdsData.TP = false;
				rdsData.TA = false;
				rdsData.AF = new List<double>();
				rdsData.AFbyFreq = new Dictionary<double, List<double>>();
				afListFrequency = 0;
				skipLFMF = false;
			}
		}

		/// <summary>
		/// Decodes one group; registers 12 to 15 hold its blocks A to D.
		/// </summary>
		public void UpdateRDSText(ushort[] registers)
		{
			ushort blockA = registers[12];
			ushort blockB = registers[13];
			ushort blockC = registers[14];
			ushort blockD = registers[15];

			lock (sync)
			{
				rdsData.PIUnvalidated = blockA;
				if (blockA == lastPI && !(rdsData.PIValid && rdsData.PI == blockA))
				{
					rdsData.PI = blockA;
					rdsData.PIValid = true;
					Logger.Debug("RDS", "(" + deviceNumber + ") PI " + blockA.ToString("X4"));
				}
				lastPI = blockA;

				int groupType = blockB >> 12;
				bool versionB = (blockB & 0x0800) != 0;
				rdsData.TP = (blockB & 0x0400) != 0;
				rdsData.PTY = (byte) ((blockB >> 5) & 0x1F);

				if (groupType == 0)
				{
					rdsData.TA = (blockB & 0x0010) != 0;
					int segment = blockB & 0x03;
					psChars[segment * 2] = Character(blockD >> 8);
					psChars[segment * 2 + 1] = Character(blockD & 0xFF);
					psSegments |= 1 << segment;
					rdsData.PSName = new string(psChars);
					if (psSegments == 0x0F && !rdsData.PSValid)
					{
						rdsData.PSValid = true;
						Logger.Debug("RDS", "(" + deviceNumber + ") PS " + rdsData.PSName);
					}
					if (!versionB)
						DecodeAF(blockC >> 8, blockC & 0xFF);
				}
				else if (groupType == 2)
				{
					int ab = (blockB >> 4) & 0x01;
					if (ab != textAB)
					{
						// a new text begins
						ClearText();
						textAB = ab;
					}
					int segment = blockB & 0x0F;
					if (versionB)
						PutText(segment * 2, blockD >> 8, blockD & 0xFF);
					else
						PutText(segment * 4, blockC >> 8, blockC & 0xFF, blockD >> 8, blockD & 0xFF);
					rdsData.RDSText = new string(textChars, 0, textLength).Trim();
				}
			}
		}

		private void ClearText()
		{
			for (int i = 0; i < textChars.Length; i++)
				textChars[i] = ' ';
			textLength = textChars.Length;
		}

		/// <summary>
		/// Stores radio text characters from a place on; a carriage return ends the text there.
		/// </summary>
		private void PutText(int position, params int[] codes)
		{
			foreach (int code in codes)
			{
				if (position >= textLength)
					return;
				if (code == 0x0D)
				{
					textLength = position;
					return;
				}
				textChars[position++] = Character(code);
			}
		}

		/// <summary>
		/// Decodes the two AF codes of block C of a group 0A.
		/// </summary>
		private void DecodeAF(int first, int second)
		{
			if (first >= 224 && first <= 249)
			{
				// a list of (first - 224) frequencies starts; it belongs to the other one
				skipLFMF = false;
				afListFrequency = AddAF(second);
				return;
			}
			double frequency1 = AddAF(first);
			double frequency2 = AddAF(second);
			if (afListFrequency == 0 || frequency1 == 0 || frequency2 == 0)
				return;
			// method B: a pair that holds the list's own frequency names one of its AFs
			double alternative = frequency1 == afListFrequency ? frequency2 : (frequency2 == afListFrequency ? frequency1 : 0);
			if (alternative == 0)
				return;
			if (!rdsData.AFbyFreq.ContainsKey(afListFrequency))
				rdsData.AFbyFreq[afListFrequency] = new List<double>();
			if (!rdsData.AFbyFreq[afListFrequency].Contains(alternative))
				rdsData.AFbyFreq[afListFrequency].Add(alternative);
		}

		/// <summary>
		/// Adds the frequency of an AF code to the AF list.
		/// </summary>
		/// <returns>the frequency in MHz, or 0 for a code that is no FM frequency</returns>
		private double AddAF(int code)
		{
			bool lfmf = skipLFMF;
			skipLFMF = code == 250;
			if (lfmf || code < 1 || code > 204)
				return 0;
			// the same arithmetic as the device's channel to frequency, so that both compare equal
			double frequency = (Math.Floor(((87.5 + (0.100 * code)) + 0.0001) * 100)) / 100;
			if (!rdsData.AF.Contains(frequency))
				rdsData.AF.Add(frequency);
			return frequency;
		}

		private static char Character(int code)
		{
			return code >= 0x20 && code <= 0x7E ? (char) code : '?';
		}
	}
}
