// Stand-in for the ManagedHID library (Windows HID calls) and for the USB FM radio sticks behind
// it, neither of which this machine has. It keeps the called members only. The sticks hear the
// stations of the band file that the environment variable FMRADIO_STANDIN names; unset, no stick
// is plugged in. In that file "#" starts a comment, a line "radios|N" says how many sticks are
// plugged in (default 1), and every other line is a station:
//   MHz|RSSI|stereo 0/1|PI hex, empty for no RDS|PTY|TP 0/1|TA 0/1|AF MHz,MHz,...|PS|radio text
// A stick keeps its tuner registers, tunes and seeks as its chip does, and writes an input report
// with its status and the next RDS group of the tuned station about every 88 ms into the stream
// behind its handle, once the report before has been read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ManagedHID
{
	public class Hid
	{
		/// <summary>
		/// Opens the stick at a place of the device list.
		/// </summary>
		/// <returns>a handle, -1 for a stick in use, -2 past the end of the list</returns>
		public int OpenDevice(int index)
		{
			return RadioStick.Open(index);
		}

		public HidApiDeclarations.HIDP_CAPS GetDeviceCapabilities(int handle)
		{
			HidApiDeclarations.HIDP_CAPS caps = new HidApiDeclarations.HIDP_CAPS();
			caps.FeatureReportByteLength = 64;
			return caps;
		}
	}

	public class HidApiDeclarations
	{
		[StructLayout(LayoutKind.Sequential)]
		public struct HIDD_ATTRIBUTES
		{
			public int Size;
			public ushort VendorID;
			public ushort ProductID;
		}

		public struct HIDP_CAPS
		{
			public short FeatureReportByteLength;
		}

		public static int HidD_GetAttributes(int handle, ref HIDD_ATTRIBUTES attributes)
		{
			if (RadioStick.Find(handle) == null)
				return 0;
			attributes.VendorID = 0x10C4;
			attributes.ProductID = 0x818A;
			return 1;
		}

		/// <summary>
		/// Reads the feature report whose id is in the first byte into the bytes after it.
		/// </summary>
		public static unsafe bool HidD_GetFeature(int handle, ref byte report, int length)
		{
			RadioStick stick = RadioStick.Find(handle);
			fixed (byte* buffer = &report)
			{
				return stick != null && stick.GetFeature(buffer, length);
			}
		}

		/// <summary>
		/// Sends the feature report whose id is in the first byte.
		/// </summary>
		public static unsafe bool HidD_SetFeature(int handle, ref byte report, int length)
		{
			RadioStick stick = RadioStick.Find(handle);
			fixed (byte* buffer = &report)
			{
				return stick != null && stick.SetFeature(buffer, length);
			}
		}
	}

	public class FileIOApiDeclarations
	{
		public static bool CloseHandle(int handle)
		{
			RadioStick stick = RadioStick.Find(handle);
			if (stick == null)
				return false;
			stick.Close();
			return true;
		}
	}

	/// <summary>
	/// A station of the band file
	/// </summary>
	internal class Station
	{
		public double Frequency;
		public int Rssi;
		public bool Stereo;
		// -1 for no RDS
		public int PI = -1;
		public int PTY;
		public bool TP;
		public bool TA;
		public List<double> AF = new List<double>();
		public string PS = "";
		public string Text = "";
	}

	/// <summary>
	/// One stand-in stick
	/// </summary>
	internal class RadioStick
	{
		private const int NoiseRssi = 5;
		private const int FIONREAD = 0x541B;

		// the open sticks by their place in the device list
		private static Dictionary<int, RadioStick> openSticks = new Dictionary<int, RadioStick>();
		// the scratch pages by place: the sticks' own memory, kept while the process runs
		private static Dictionary<int, byte[]> scratchPages = new Dictionary<int, byte[]>();
		// the tuner registers by place: closing a handle does not reset the chip
		private static Dictionary<int, ushort[]> chips = new Dictionary<int, ushort[]>();

		[DllImport("libc", SetLastError = true)]
		private static extern int mkfifo(string path, uint mode);

		[DllImport("libc", SetLastError = true)]
		private static extern int ioctl(int fd, int request, out int count);

		private int index;
		private int handle;
		private FileStream stream;
		private List<Station> stations;
		private byte[] scratchPage;
		private ushort[] registers;
		private object sync = new object();
		private Thread reportThread;
		private bool running = true;
		// the RDS groups of the tuned station, sent in turn, each as blocks A to D
		private List<ushort[]> groups = new List<ushort[]>();
		private int nextGroup = 0;

		/// <summary>
		/// How many sticks the band file plugs in
		/// </summary>
		public static int Plugged()
		{
			int radios;
			List<Station> stations = ReadBand(out radios);
			return stations == null ? 0 : radios;
		}

		public static int Open(int index)
		{
			lock (openSticks)
			{
				int radios;
				List<Station> stations = ReadBand(out radios);
				if (stations == null || index < 0 || index >= radios)
					return -2;
				if (openSticks.ContainsKey(index))
					return -1;
				if (!scratchPages.ContainsKey(index))
				{
					scratchPages[index] = new byte[63];
					chips[index] = new ushort[16];
					chips[index][0] = 0x1242;
					chips[index][1] = 0x1053;
				}
				RadioStick stick = new RadioStick(index, stations, scratchPages[index], chips[index]);
				openSticks[index] = stick;
				return stick.handle;
			}
		}

		public static RadioStick Find(int handle)
		{
			lock (openSticks)
			{
				foreach (RadioStick stick in openSticks.Values)
				{
					if (stick.handle == handle)
						return stick;
				}
				return null;
			}
		}

		/// <summary>
		/// Reads the band file, or returns null when none is set.
		/// </summary>
		private static List<Station> ReadBand(out int radios)
		{
			radios = 1;
			string path = Environment.GetEnvironmentVariable("FMRADIO_STANDIN");
			if (string.IsNullOrEmpty(path))
				return null;
			List<Station> stations = new List<Station>();
			foreach (string fileLine in File.ReadAllLines(path))
			{
				string line = fileLine.Split('#')[0].Trim();
				if (line.Length == 0)
					continue;
				string[] fields = line.Split(new char[] { '|' }, 10);
				if (fields[0].Trim() == "radios")
				{
					radios = int.Parse(fields[1], CultureInfo.InvariantCulture);
					continue;
				}
				Array.Resize(ref fields, 10);
				Station station = new Station();
				station.Frequency = double.Parse(fields[0], CultureInfo.InvariantCulture);
				station.Rssi = int.Parse(fields[1], CultureInfo.InvariantCulture);
				station.Stereo = fields[2] == "1";
				if (!string.IsNullOrEmpty(fields[3]))
					station.PI = int.Parse(fields[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
				if (!string.IsNullOrEmpty(fields[4]))
					station.PTY = int.Parse(fields[4], CultureInfo.InvariantCulture);
				station.TP = fields[5] == "1";
				station.TA = fields[6] == "1";
				foreach (string af in (fields[7] ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
					station.AF.Add(double.Parse(af, CultureInfo.InvariantCulture));
				station.PS = fields[8] ?? "";
				station.Text = fields[9] ?? "";
				stations.Add(station);
			}
			return stations;
		}

		private RadioStick(int index, List<Station> stations, byte[] scratchPage, ushort[] registers)
		{
			this.index = index;
			this.stations = stations;
			this.scratchPage = scratchPage;
			this.registers = registers;
			// the chip goes on receiving the station it is tuned to
			groups = Groups(StationAt(registers[11] & 0x03FF));
			// a FIFO opened by Mono's own file layer, so that the caller can wrap the handle in a
			// FileStream of its own
			string path = Path.Combine(Path.GetTempPath(), "fmradio-" + Guid.NewGuid().ToString("N"));
			if (mkfifo(path, 0x180) != 0)
				throw new IOException("mkfifo failed with " + Marshal.GetLastWin32Error());
			stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 16);
			File.Delete(path);
			handle = (int) stream.SafeFileHandle.DangerousGetHandle();
			reportThread = new Thread(new ThreadStart(SendReports));
			reportThread.IsBackground = true;
			reportThread.Start();
		}

		/// <summary>
		/// Stops the reports, closes the stream and frees the stick.
		/// </summary>
		public void Close()
		{
			lock (sync)
			{
				running = false;
			}
			reportThread.Join();
			stream.Close();
			lock (openSticks)
			{
				openSticks.Remove(index);
			}
		}

		public unsafe bool GetFeature(byte* report, int length)
		{
			lock (sync)
			{
				int id = report[0];
				UpdateStatus();
				if (id >= 1 && id <= 16 && length >= 3)
				{
					Put(report, 1, registers[id - 1]);
				}
				else if (id == 17 && length >= 33)
				{
					for (int i = 0; i < 16; i++)
						Put(report, 1 + i * 2, registers[i]);
				}
				else if (id == 20 && length > scratchPage.Length)
				{
					for (int i = 0; i < scratchPage.Length; i++)
						report[i + 1] = scratchPage[i];
				}
				else
				{
					return false;
				}
				return true;
			}
		}

		public unsafe bool SetFeature(byte* report, int length)
		{
			lock (sync)
			{
				int id = report[0];
				if (id >= 3 && id <= 10 && length >= 3)
				{
					registers[id - 1] = (ushort) ((report[1] << 8) | report[2]);
					if (id == 3)
					{
						// bit 8 of register 2 seeks, its clearing ends the seek
						if ((registers[2] & 0x0100) != 0)
							Seek();
						else
							registers[10] &= 0xBFFF;
					}
					else if (id == 4)
					{
						// bit 15 of register 3 tunes to its channel, its clearing ends the tune
						if ((registers[3] & 0x8000) != 0)
							TuneTo(registers[3] & 0x03FF, false);
						else
							registers[10] &= 0xBFFF;
					}
				}
				else if (id == 20 && length > scratchPage.Length)
				{
					for (int i = 0; i < scratchPage.Length; i++)
						scratchPage[i] = report[i + 1];
				}
				else if (id != 19)
				{
					return false;
				}
				return true;
			}
		}

		private static unsafe void Put(byte* report, int position, ushort value)
		{
			report[position] = (byte) (value >> 8);
			report[position + 1] = (byte) (value & 0xFF);
		}

		/// <summary>
		/// The frequency of a channel, with the band and spacing of register 5
		/// </summary>
		private double Frequency(int channel)
		{
			double bottom = (registers[5] & 0x0080) != 0 ? 76.0 : 87.5;
			double spacing = 0.200;
			if ((registers[5] & 0x0030) == 0x0010)
				spacing = 0.100;
			else if ((registers[5] & 0x0030) == 0x0020)
				spacing = 0.050;
			return (Math.Floor(((bottom + (spacing * channel)) + 0.0001) * 100)) / 100;
		}

		private int TopChannel()
		{
			double top = (registers[5] & 0x0080) != 0 ? 90.0 : 108.0;
			int channel = 0;
			while (Frequency(channel + 1) <= top)
				channel++;
			return channel;
		}

		private Station StationAt(int channel)
		{
			double frequency = Frequency(channel);
			foreach (Station station in stations)
			{
				if (Math.Abs(station.Frequency - frequency) < 0.001)
					return station;
			}
			return null;
		}

		/// <summary>
		/// Seeks from the tuned channel to the next whose station reaches the threshold in the
		/// high byte of register 5; bit 9 of register 2 seeks up, bit 10 stops at the band edge.
		/// </summary>
		private void Seek()
		{
			int top = TopChannel();
			int step = (registers[2] & 0x0200) != 0 ? 1 : -1;
			bool wrap = (registers[2] & 0x0400) == 0;
			int channel = registers[11] & 0x03FF;
			for (int n = 0; n <= top; n++)
			{
				channel += step;
				if (channel < 0 || channel > top)
				{
					if (!wrap)
					{
						TuneTo(channel < 0 ? 0 : top, true);
						return;
					}
					channel = channel < 0 ? top : 0;
				}
				Station station = StationAt(channel);
				if (station != null && station.Rssi >= (registers[5] >> 8))
				{
					TuneTo(channel, false);
					return;
				}
			}
			TuneTo(channel, true);
		}

		/// <summary>
		/// Tunes to a channel and reports the tune or seek done; bit 13 says that a seek failed.
		/// </summary>
		private void TuneTo(int channel, bool failed)
		{
			registers[11] = (ushort) ((registers[11] & 0xFC00) | channel);
			registers[10] = (ushort) ((registers[10] & 0x9FFF) | 0x4000 | (failed ? 0x2000 : 0));
			UpdateStatus();
			groups = Groups(StationAt(channel));
			nextGroup = 0;
		}

		/// <summary>
		/// Sets RSSI, stereo and the no-station bit of register 10 for the tuned channel.
		/// </summary>
		private void UpdateStatus()
		{
			Station station = StationAt(registers[11] & 0x03FF);
			ushort status = (ushort) (registers[10] & 0xE000);
			if (station == null)
			{
				status |= 0x1000 | NoiseRssi;
			}
			else
			{
				status |= (ushort) (station.Rssi & 0xFF);
				if (station.Stereo && (registers[2] & 0x2000) == 0)
					status |= 0x0100;
			}
			registers[10] = status;
		}

		/// <summary>
		/// The RDS groups of a station: 0A groups with the four PS segments and the AF list by
		/// method A, then 2A groups with the radio text.
		/// </summary>
		private static List<ushort[]> Groups(Station station)
		{
			List<ushort[]> list = new List<ushort[]>();
			if (station == null || station.PI < 0)
				return list;
			ushort blockA = (ushort) station.PI;
			int common = (station.TP ? 0x0400 : 0) | ((station.PTY & 0x1F) << 5);

			List<int> codes = new List<int>();
			codes.Add(224 + station.AF.Count);
			foreach (double af in station.AF)
				codes.Add((int) Math.Round((af - 87.5) * 10));
			if (codes.Count % 2 != 0)
				codes.Add(205);
			int pairs = codes.Count / 2;
			byte[] ps = Characters(station.PS.PadRight(8).Substring(0, 8));
			for (int i = 0; i < 4 * ((pairs + 3) / 4); i++)
			{
				int segment = i % 4;
				int pair = i % pairs;
				list.Add(new ushort[] { blockA,
					(ushort) (common | (station.TA ? 0x0010 : 0) | segment),
					(ushort) ((codes[pair * 2] << 8) | codes[pair * 2 + 1]),
					(ushort) ((ps[segment * 2] << 8) | ps[segment * 2 + 1]) });
			}

			string text = station.Text.Length < 64 ? station.Text + "\r" : station.Text.Substring(0, 64);
			byte[] chars = Characters(text.PadRight((text.Length + 3) / 4 * 4));
			for (int segment = 0; segment < chars.Length / 4 && station.Text.Length > 0; segment++)
			{
				list.Add(new ushort[] { blockA,
					(ushort) (0x2000 | common | segment),
					(ushort) ((chars[segment * 4] << 8) | chars[segment * 4 + 1]),
					(ushort) ((chars[segment * 4 + 2] << 8) | chars[segment * 4 + 3]) });
			}
			return list;
		}

		private static byte[] Characters(string text)
		{
			byte[] bytes = new byte[text.Length];
			for (int i = 0; i < text.Length; i++)
				bytes[i] = text[i] < 0x80 ? (byte) text[i] : (byte) '?';
			return bytes;
		}

		/// <summary>
		/// Writes an input report about every 88 ms, the RDS group rate: id 18, then registers 10
		/// to 15. Bit 15 of register 10 says that registers 12 to 15 hold a new group.
		/// </summary>
		private unsafe void SendReports()
		{
			byte[] report = new byte[13];
			while (true)
			{
				Thread.Sleep(88);
				lock (sync)
				{
					if (!running)
						return;
					int unread;
					// the stick's endpoint holds one report until it is read
					if (ioctl(handle, FIONREAD, out unread) == 0 && unread > 0)
						continue;
					UpdateStatus();
					registers[10] &= 0x7FFF;
					for (int i = 12; i < 16; i++)
						registers[i] = 0;
					if (groups.Count > 0)
					{
						Array.Copy(groups[nextGroup], 0, registers, 12, 4);
						nextGroup = (nextGroup + 1) % groups.Count;
						registers[10] |= 0x8000;
					}
					report[0] = 18;
					fixed (byte* buffer = report)
					{
						for (int i = 0; i < 6; i++)
							Put(buffer, 1 + i * 2, registers[10 + i]);
					}
					stream.Write(report, 0, report.Length);
					stream.Flush();
				}
			}
		}
	}
}
