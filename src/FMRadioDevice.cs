/*
 * Drives a USB FM radio stick. It opens the HID device and trades feature reports that mirror
 * sixteen 16-bit tuner registers in m_Register, then builds a DirectShow graph that plays the
 * stick's audio capture pin through a DirectSound renderer. OpenRadio runs the sequence in order:
 * OpenFMRadioData finds the device and reads the registers, then GetRadioData and
 * InitializeRadioData load and apply the 63-byte settings page, then come Tune, the RDS worker
 * thread and the audio graph. Tune and Seek share a lock while they write registers and poll
 * status, and the RDS thread reads input reports into registers 10 to 15. An IOException on the
 * device starts a reconnect thread, which closes everything and retries OpenRadio once a second.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;

using ManagedHID;
using DShowNET;
using DirectX.Capture;

using System.IO;
using Microsoft.Win32.SafeHandles;

namespace RalneTia
{
	/// <summary>
	/// the very class to contact the radio device
	/// </summary>
	internal class FMRadioDevice
	{
		/// <summary>
		/// Win32 handle of the opened HID device. The report methods act only while it is zero or
		/// more, and CloseRadio sets it to -1.
		/// </summary>
		private int _HIDHandle = 0;

		// audio filter, if null we're not playing
		private DShowNET.IMediaControl mediaControl = null;
		// for volume settings
		private DShowNET.IBasicAudio basicAudio = null;

		/// <summary>
		/// StartReanimation replaces this with a new thread only when this one is not alive, so
		/// calls made during a running reconnect do nothing.
		/// </summary>
		private Thread reanimateThread = null;

		// mutes the device, does NOT affect the device but our settings
		private bool mute = true;
		// does not use the stereo decoder
		private bool forceMono = false;
		// shall we play or are we playing?
		private bool playing = false;
		// actual volume
		private byte volume = 100;

		// and no one else
		private Mutex tuneMutex = new Mutex();

		/// <summary>
		/// Index last passed to OpenRadio. The reconnect thread reuses it, and it is compared with
		/// the count of matching capture filters when the audio device is picked.
		/// </summary>
		private int deviceNumber = 0;

		/// <summary>
		/// Last values of registers 12 to 15 passed to UpdateRDSText. GetRDSData forwards a group
		/// only when one of the four differs, so reading the same group again does not decode it
		/// twice.
		/// </summary>
		private ushort m_RDSA = 0;
		private ushort m_RDSB = 0;
		private ushort m_RDSC = 0;
		private ushort m_RDSD = 0;

		/// <summary>
		/// Created by OpenRadio. The RDSData property, GetRDSData, Tune and Seek read it, so they
		/// need OpenRadio to have got this far.
		/// </summary>
		private CRDSData m_RDS = null;
		/// <summary>
		/// Reads report 18 input reports from the same HID handle. It is built with ownsHandle
		/// false, so closing it leaves the handle for CloseRadio to close.
		/// </summary>
		private FileStream rdsStream = null;

		/// <summary>
		/// Sized to the device's feature report length, with byte 0 holding the report ID and the
		/// payload starting at byte 1. Every feature get and set clears this one buffer and reuses
		/// it.
		/// </summary>
		private byte[] m_pEndpoint0ReportBuffer = null;
		/// <summary>
		/// 13 bytes: one report ID byte plus six registers of two bytes each, the size of one
		/// report 18 read.
		/// </summary>
		private byte[] m_pEndpoint1ReportBuffer = null;
		private byte[] m_pEndpoint2ReportBuffer = null;

		/// <summary>
		/// Settings page exchanged as report 20. Byte 0 is 0 on a page never written. Bytes 1 and 2
		/// hold versions, bytes 3 to 17 pack twelve 10-bit preset channels, bytes 18 and 19 hold
		/// the current channel plus flags, byte 20 the seek threshold, and byte 21 the display
		/// flags and scan time.
		/// </summary>
		private byte [] m_ScratchPage = new byte[63];
		/// <summary>
		/// Local copy of the tuner's sixteen 16-bit registers. WriteRegister keeps register n-1 for
		/// report n. Status reports 0x0B and 0x0C land in entries 10 and 11, and report 18 fills
		/// entries 10 to 15.
		/// </summary>
		private ushort[] m_Register = new ushort[16];

		/// <summary>
		/// Settings decoded from the scratch page. Tune and Seek store the tuned frequency here,
		/// and SetRadioData writes it back when asked to persist.
		/// </summary>
		private RadioData radioData = null;

		// our thread for processing async rds data
		private System.Threading.Thread rdsThread = null;

		// Clsid for directsound
		static readonly Guid DSoundRender = new Guid( 0x79376820, 0x07D0, 0x11CF, 0xA2, 0x4D, 0x00, 0x20, 0xAF, 0xD7, 0x97, 0x67 );

		
		/// <summary>
		/// Set true at the start of OpenRadio and false by CloseRadio. The reconnect loop tests it.
		/// </summary>
		private bool open = false;
		
		public FMRadioDevice()
		{
			// A Thread starts only once, so StartReanimation makes a new reconnect thread for each
			// drop-out; this one only answers IsAlive until then.
			reanimateThread = new Thread(new ThreadStart(reanimateHandler));
		}
		/// <summary>
		/// Rebuilds state on an already open HID handle: it drops the current audio graph, checks a
		/// register read, reapplies the mute and mono bits, retunes, then repeats OpenRadio's audio
		/// graph setup and restarts playback if it was on. A failed register read starts a
		/// reconnect thread, but the method carries on. A hung device is reset and handed to the
		/// reconnect thread instead.
		/// </summary>
		public void ReInit()
		{
			Logger.Debug("ReInit", "Entering ReInit");
			if (mediaControl != null)
			{
				mediaControl.Stop();
			}
			// Nulling these makes the Volume setter, Play and Pause do nothing until the graph
			// below has been rebuilt.
			mediaControl = null;
			basicAudio = null;

			// Initialize Registers
			Logger.Debug("ReInit", "(" + deviceNumber + ") Initializing device");

			ushort[] tmp = new ushort[m_Register.Length];

			if (!GetRegisterReport(2, tmp, 0, tmp.Length))
			{
				// failed, 
				StartReanimation();
			}

			// A first register that reads 0xFFFF is taken as a hung device. GetRadioData fills
			// radioData so that ResetDevice has the software and hardware versions to send, and
			// then the reconnect thread reopens everything.
			if (tmp[0] == 0xFFFF)
			{
				// device hangs, reset, reinit
				Logger.Debug("ReInit", "(" + deviceNumber + ") Device seems to be hung, resetting and reopening");
				radioData = new RadioData();

				GetRadioData(radioData);
				GC.Collect();
				ResetDevice();
				radioData = null;
				StartReanimation();
				// and try again
				return;
			}

			tmp[0] = (ushort)((tmp[0] & ~(1 << 6)) | 1);
			SetRegisterReport(0x02, tmp, 0, tmp.Length);
			Logger.Debug("ReInit", "(" + deviceNumber + ") Enabled tuner, waiting");

	
			// Half-second pause before the next register exchange with the device.
			System.Threading.Thread.Sleep(500);

			Logger.Debug("ReInit", "(" + deviceNumber + ") Unmuting, full volume, channel");
			GetRegisterReport(0x05, tmp, 0, tmp.Length);
			tmp[0] = (ushort)(tmp[0] | 0x0F);
			SetRegisterReport(0x05, tmp, 0, tmp.Length);
		

			// Unmute
			if (mute)
			{
				// When muted, bits 15, 14 and 13 of register 2 are cleared. Otherwise bits 15 and
				// 14 are set and bit 13 follows forceMono, the same rule the Mute setter applies.
				m_Register[2] = (ushort)(m_Register[2] & ~(1 << 15));
				m_Register[2] = (ushort)(m_Register[2] & ~(1 << 14));
				m_Register[2] = (ushort)(m_Register[2] & ~(1 << 13));
			}
			else
			{
				m_Register[2] = (ushort) (m_Register[2] | (1 << 15));
				m_Register[2] = (ushort) (m_Register[2] | (1 << 14));
				if (forceMono)
				{
					m_Register[2] = (ushort) (m_Register[2] | (1 << 13));
				}
				else
				{
					m_Register[2] = (ushort)(m_Register[2] & ~(1 << 13));
				}
			}
			// Register 2 goes out as report 3, because WriteRegister maps report n to register n-1
			// and sends from there to the end of the array.
			WriteRegister(0x03, m_Register[2]);
			// end Unmute
			
			Logger.Debug("ReInit", "(" + deviceNumber + ") Succeeded so far");

			// Tune to right frequency (or one near it)
			Tune(radioData.currentStation, false, false);

			Logger.Debug("ReInit", "(" + deviceNumber + ") Initializing audio");
			// Now we search for an audio device
			// Perhaps a little bit overkill, but hey it works, right? :)

			// First we scan for all audio input devices
			Filter audioDevice = null;
			// Enumerates the system's audio input capture filters through the DirectX.Capture
			// wrapper.
			Filters audioInputDevices = new Filters();

			if (audioDevice == null)
			{
				// foreach audio device we find
				int found = 0;
				// A filter is a candidate when its name contains one of three substrings. It
				// counts as a match only if it also has exactly two pins and at least one pin name
				// contains "radio", ignoring case.
				foreach (Filter dev in audioInputDevices.AudioInputDevices)
				{
					Logger.Debug("FM", "(" + deviceNumber + ") Found device named " + dev.Name);
					// if the device is our radio
					if ((dev.Name.Contains("FM Radio")) || (dev.Name.Contains("InstantFM")) || (dev.Name.Contains("USB-")))
					{
						// check if this device is the correct _radio_ (it has 2 pins, containing the word radio, too!)
						audioDevice = dev;
						// The moniker is bound to a filter instance only to inspect its pins. The
						// enumerator, each pin and the filter are released before the loop moves
						// on.
						IBaseFilter devBaseFilter = (IBaseFilter) Marshal.BindToMoniker(audioDevice.MonikerString);
						// get enum pins
						IEnumPins pinEnum;
						devBaseFilter.EnumPins(out pinEnum);
						// if count is equal to  then found it
						int pinCnt = 0;
						pinEnum.Reset();
						IPin[] devPin = new IPin[1];
						int pinsFetched;
						bool foundRadioPin = false;

						// Next returns 0 while it fetched a pin, so the loop visits each pin once
						// and stops at the end of the list.
						while (pinEnum.Next(1, devPin, out pinsFetched) == 0)
						{
							PinInfo info;
							devPin[0].QueryPinInfo(out info);
							Logger.Debug("FM", "(" + deviceNumber + ") Found pin " + info.name + ", Direction " + info.dir);
							// check for our pins name
							if (info.name.ToLower().Contains("radio"))
							{
								foundRadioPin = true;       // here we are!
							}
							pinCnt++;
							Marshal.ReleaseComObject(devPin[0]);
						}
						Marshal.ReleaseComObject(pinEnum);
						Marshal.ReleaseComObject(devBaseFilter);

						Logger.Debug("FM", "(" + deviceNumber + ") Found " + pinCnt + " pins");
						// correct device?
						if ((pinCnt == 2) && (foundRadioPin == true))
						{
							found++;
							Logger.Debug("FM", "(" + deviceNumber + ") Found a device containing 2 pins, one named something like radio... looks good");
							// found is raised before this test, so it is already 1 at the first
							// comparison, and a deviceNumber of 0 never breaks. audioDevice is set
							// on every name match, before the pin test, so without the break it
							// ends as the last filter whose name matched.
							if (found == deviceNumber)
							{
								// second(s) device found, if deviceNumber is lower than this it probably was us, so use that one
								Logger.Debug("FM", "(" + deviceNumber + ") It's the " + deviceNumber + ". device, so might be ours");
								break;    // stop that crappy search loop
							}
						}
					} // if radio
				} // foreach
			} // if audioDevice == null

			// now continue with the audio director creation
			IGraphBuilder graph = (IGraphBuilder) Activator.CreateInstance(Type.GetTypeFromCLSID(Clsid.FilterGraph, true));

			// The capture graph builder is attached to the new filter graph, so RenderStream later
			// connects pins inside that graph.
			Guid builderClsid = Clsid.CaptureGraphBuilder2;
			Guid builderIid = typeof(ICaptureGraphBuilder2).GUID;
			ICaptureGraphBuilder2 builder = (ICaptureGraphBuilder2) DsBugWO.CreateDsInstance(
				ref builderClsid, ref builderIid);

			int result = builder.SetFiltergraph(graph);
			// Negative HRESULTs become exceptions here. ReInit has no catch of its own, so they
			// reach its caller.
			if (result < 0) Marshal.ThrowExceptionForHR(result);
			// create our device's IBaseFilter interface
			IBaseFilter devBase = (IBaseFilter) Marshal.BindToMoniker(audioDevice.MonikerString);

			// and add to the graph
			result = graph.AddFilter(devBase, "Audio Capture Device");
			if (result < 0) Marshal.ThrowExceptionForHR(result);

			// get an IAMStreamConfig interface for the device's audio pin
			object interfaceObj = null;
			Guid category = PinCategory.Capture;
			Guid audioType = MediaType.Audio;
			Guid streamConfigIid = typeof(IAMStreamConfig).GUID;
			result = builder.FindInterface(ref category,
				ref audioType, devBase,
				ref streamConfigIid,
				out interfaceObj);
			// A non-zero result leaves interfaceObj null, and so streamConfig is null as well.
			if (result != 0) interfaceObj = null;

			IAMStreamConfig streamConfig = interfaceObj as IAMStreamConfig;

			mediaControl = (IMediaControl) graph;

			IntPtr mediaTypePtr;
			// GetFormat returns the pin's current media type as an unmanaged AM_MEDIA_TYPE. Its
			// format block is a WAVEFORMATEX, which is copied out, changed, and written back over
			// the same memory.
			result = streamConfig.GetFormat(out mediaTypePtr);
			if (result != 0) Marshal.ThrowExceptionForHR(result);

			AMMediaType mediaType = new AMMediaType();
			Marshal.PtrToStructure(mediaTypePtr, mediaType);

			WaveFormatEx format = new WaveFormatEx();
			Marshal.PtrToStructure(mediaType.formatPtr, format);

			mediaType.fixedSizeSamples = true;

			// 96000 samples per second × 2 channels × 2 bytes = 384000 bytes per second, so the
			// average rate agrees with the other three fields.
			format.nAvgBytesPerSec = 384000;
			format.nChannels = 2;
			format.nSamplesPerSec = 96000;
			format.wBitsPerSample = 16;

			Marshal.StructureToPtr(format, mediaType.formatPtr, false);

			// The format is set before RenderStream, so the pin connection below is negotiated
			// with it.
			result = streamConfig.SetFormat(mediaType);
			if (result != 0) Marshal.ThrowExceptionForHR(result);

			// add the directsound render
			IBaseFilter render = (IBaseFilter) Activator.CreateInstance(Type.GetTypeFromCLSID(
				DSoundRender, true));
			// The DirectSound renderer is also kept as IBasicAudio, so the Volume setter can
			// change its output level.
			graph.AddFilter(render, "Playback renderer");
			// remember volume interface
			basicAudio = (IBasicAudio) render;

			// connect the 2 together
			category = PinCategory.Capture;
			audioType = MediaType.Audio;
			// With a null intermediate filter, RenderStream connects devBase's capture pin to the
			// renderer and inserts any filters needed in between.
			result = builder.RenderStream(ref category, ref audioType,
				devBase, null, render);
			if (result < 0) Marshal.ThrowExceptionForHR(result);
							
			Logger.Debug("ReInit", "(" + deviceNumber + ") OpenRadio returning success");

			// remember user settings
			Volume = volume;

			// GetState with -1 waits for a pending state change to finish. 0 is the DirectShow
			// stopped state, so the graph runs only when playback was on and the graph is stopped.
			int fs;
			mediaControl.GetState(-1, out fs);
			if (playing && fs == 0)
			{
				mediaControl.Run();
				playing = true;
			}
			
			Logger.Debug("ReInit", "(" + deviceNumber + ") ReInit finished");
		}
		/// <summary>
		/// returns the last deviceNumber we used
		/// </summary>
		public int DeviceNumber
		{
			get
			{
				return deviceNumber;
			}
		}
		/// <summary>
		/// starts a new reconnect thread unless one is running
		/// </summary>
		private void StartReanimation()
		{
			// IsAlive is false both before the first start and after an earlier reconnect has
			// finished, so a fresh thread is created in either case.
			if (!reanimateThread.IsAlive)
			{
				reanimateThread = new Thread(new ThreadStart(reanimateHandler));
				reanimateThread.Start();
			}
		}
		/// <summary>
		/// reanmination of the device, we use the same device again
		/// </summary>
		private void reanimateHandler()
		{
			// Closes the RDS thread, audio, stream and handle, then calls OpenRadio with the
			// stored deviceNumber once a second. It stops when OpenRadio returns true, or when
			// open is set and the handle is zero or more.
			Logger.Debug("DEFI", "Starting");
			CloseRadio();
			// open the same device again
			while ((!open) || (_HIDHandle < 0))
			{
				Logger.Debug("DEFI", "Energize");
				if (OpenRadio(deviceNumber))
				{
					// all ok
					Logger.Debug("DEFI", "Success");
					break;
				}
				Logger.Debug("DEFI", "Sleep");
				System.Threading.Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Get the RDS data processed by the thread
		/// </summary>
		public RDSData RDSData
		{
			get
			{
				// Throws until OpenRadio has created m_RDS.
				return m_RDS.RDSData;
			}
		}

		/// <summary>
		/// Method for the thread handling the async rds stuff
		/// </summary>
		private void rdsProcessing()
		{
			// we start with a sleeper, ok?
			Thread.Sleep(5000);
			// Runs for the thread's whole life, calling GetRDSData on each pass. Only an
			// IOException ends it, after starting a reconnect. Other exceptions are logged and the
			// loop goes on.
			while (true)
			{
				try
				{
					GetRDSData(m_RDS.RDSData);
				}
				catch (Exception ex)
				{
					Logger.Debug("RDS", "(" + deviceNumber + ") Exception in RDS-Thread:\n" + ex.ToString());
					if (ex is IOException)
					{
						StartReanimation();
						return;
					}
				}
			}
		}

		/// <summary>
		/// tries to open the FM radio device
		/// </summary>
		/// <param name="deviceNumber">number of the device, usually 0</param>
		/// <returns>true if we found the device, else false</returns>
		public bool OpenRadio(int deviceNumber)
		{
			// Runs the full open sequence: HID device and registers, saved settings, register
			// setup, RDS state and a tune to the saved station, the RDS worker, then the audio
			// graph. It returns true only after all of these. A step that returns false falls
			// through to the failure return, and an exception closes whatever was opened.
			Logger.Debug("FM", "(" + deviceNumber + ") OpenRadio called");
			this.deviceNumber = deviceNumber;

			try
			{
				// Set before anything is opened. CloseRadio in the catch clears it again.
				open = true;
				// open device
				if (OpenFMRadioData(false))
				{
					Logger.Debug("FM", "(" + deviceNumber + ") OpenFMRadioData succeeded");
					radioData = new RadioData();
					Logger.Debug("FM", "(" + deviceNumber + ") RadioData created");

					if (GetRadioData(radioData))
					{
						Logger.Debug("FM", "(" + deviceNumber + ") GetRadioData succeeded");
						if (InitializeRadioData(radioData))
						{
							Logger.Debug("FM", "(" + deviceNumber + ") InitializeRadioData succeeded");
							// Must exist before Tune runs, because Tune reads and writes
							// m_RDS.AFscan.
							m_RDS = new CRDSData(deviceNumber);
							// tune, so we use the last known freq
							Tune(radioData.currentStation, false, false);

							// start thread for async rds data
							Logger.Debug("FM", "(" + deviceNumber + ") Starting RDS worker thread");
							// The worker starts before the audio graph is built. If the graph
							// setup throws, the CloseRadio call in the catch aborts the worker.
							rdsThread = new System.Threading.Thread(new ThreadStart(rdsProcessing));
							rdsThread.Start();

                            Logger.Debug("FM", "(" + deviceNumber + ") Initializing audio");
                            // Now we search for an audio device
                            // Perhaps a little bit overkill, but hey it works, right? :)

                            // First we scan for all audio input devices
                            Filter audioDevice = null;
                            Filters audioInputDevices = new Filters();

                            if (audioDevice == null)
                            {
                                // foreach audio device we find
                                int found = 0;
                                // Same selection rule as in ReInit: a name match, then exactly two
                                // pins with one named like radio, and deviceNumber as the stop
                                // count.
                                foreach (Filter dev in audioInputDevices.AudioInputDevices)
                                {
                                    Logger.Debug("FM", "(" + deviceNumber + ") Found device named " + dev.Name);
                                    // if the device is our radio
                                    if ((dev.Name.Contains("FM Radio")) || (dev.Name.Contains("InstantFM")) || (dev.Name.Contains("USB-")))
                                    {
                                        // check if this device is the correct _radio_ (it has 2 pins, containing the word radio, too!)
                                        audioDevice = dev;
                                        IBaseFilter devBaseFilter = (IBaseFilter)Marshal.BindToMoniker(audioDevice.MonikerString);
                                        // get enum pins
                                        IEnumPins pinEnum;
                                        devBaseFilter.EnumPins(out pinEnum);
                                        // if count is equal to  then found it
                                        int pinCnt = 0;
                                        pinEnum.Reset();
                                        IPin[] devPin = new IPin[1];
                                        int pinsFetched;
                                        bool foundRadioPin = false;

                                        while (pinEnum.Next(1, devPin, out pinsFetched) == 0)
                                        {
                                            PinInfo info;
                                            devPin[0].QueryPinInfo(out info);
                                            Logger.Debug("FM", "(" + deviceNumber + ") Found pin " + info.name + ", Direction " + info.dir);
                                            // check for our pins name
                                            if (info.name.ToLower().Contains("radio"))
                                            {
                                                foundRadioPin = true;       // here we are!
                                            }
                                            pinCnt++;
                                            Marshal.ReleaseComObject(devPin[0]);
                                        }
                                        Marshal.ReleaseComObject(pinEnum);
                                        Marshal.ReleaseComObject(devBaseFilter);

                                        Logger.Debug("FM", "(" + deviceNumber + ") Found " + pinCnt + " pins");
                                        // correct device?
                                        if ((pinCnt == 2) && (foundRadioPin == true))
                                        {
                                            found++;
                                            Logger.Debug("FM", "(" + deviceNumber + ") Found a device containing 2 pins, one named something like radio... looks good");
                                            // As in ReInit, found is at least 1 here, so with
                                            // deviceNumber 0 the loop runs to the end.
                                            if (found == deviceNumber)
                                            {
                                                // second(s) device found, if deviceNumber is lower than this it probably was us, so use that one
                                                Logger.Debug("FM", "(" + deviceNumber + ") It's the " + deviceNumber + ". device, so might be ours");
                                                break;    // stop that crappy search loop
                                            }
                                        }
                                    } // if radio
                                } // foreach
                            } // if audioDevice == null

                            // now continue with the audio director creation
                            IGraphBuilder graph = (IGraphBuilder)Activator.CreateInstance(Type.GetTypeFromCLSID(Clsid.FilterGraph, true));

                            Guid builderClsid = Clsid.CaptureGraphBuilder2;
                            Guid builderIid = typeof(ICaptureGraphBuilder2).GUID;
                            ICaptureGraphBuilder2 builder = (ICaptureGraphBuilder2)DsBugWO.CreateDsInstance(
                                ref builderClsid, ref builderIid);

                            int result = builder.SetFiltergraph(graph);
                            if (result < 0) Marshal.ThrowExceptionForHR(result);
                            // create our device's IBaseFilter interface
                            IBaseFilter devBase = (IBaseFilter)Marshal.BindToMoniker(audioDevice.MonikerString);

                            // and add to the graph
                            result = graph.AddFilter(devBase, "Audio Capture Device");
                            if (result < 0) Marshal.ThrowExceptionForHR(result);

                            // get an IAMStreamConfig interface for the device's audio pin
                            object interfaceObj = null;
                            Guid category = PinCategory.Capture;
                            Guid audioType = MediaType.Audio;
                            Guid streamConfigIid = typeof(IAMStreamConfig).GUID;
                            result = builder.FindInterface(ref category,
                                ref audioType, devBase,
                                ref streamConfigIid,
                                out interfaceObj);
                            if (result != 0) interfaceObj = null;

                            IAMStreamConfig streamConfig = interfaceObj as IAMStreamConfig;

                            mediaControl = (IMediaControl)graph;

                            IntPtr mediaTypePtr;
                            result = streamConfig.GetFormat(out mediaTypePtr);
                            if (result != 0) Marshal.ThrowExceptionForHR(result);

                            AMMediaType mediaType = new AMMediaType();
                            Marshal.PtrToStructure(mediaTypePtr, mediaType);

                            WaveFormatEx format = new WaveFormatEx();
                            Marshal.PtrToStructure(mediaType.formatPtr, format);

                            mediaType.fixedSizeSamples = true;

                            format.nAvgBytesPerSec = 384000;
                            format.nChannels = 2;
                            format.nSamplesPerSec = 96000;
                            format.wBitsPerSample = 16;

                            Marshal.StructureToPtr(format, mediaType.formatPtr, false);

                            // SetFormat comes before RenderStream so that the capture pin connects
                            // with 96 kHz, 16-bit stereo.
                            result = streamConfig.SetFormat(mediaType);
                            if (result != 0) Marshal.ThrowExceptionForHR(result);

                            // add the directsound render
                            IBaseFilter render = (IBaseFilter)Activator.CreateInstance(Type.GetTypeFromCLSID(
                                DSoundRender, true));
                            graph.AddFilter(render, "Playback renderer");
                            // remember volume interface
                            basicAudio = (IBasicAudio)render;

                            // connect the 2 together
                            category = PinCategory.Capture;
                            audioType = MediaType.Audio;
                            result = builder.RenderStream(ref category, ref audioType,
                                devBase, null, render);
                            if (result < 0) Marshal.ThrowExceptionForHR(result);

							
							Logger.Debug("FM", "(" + deviceNumber + ") OpenRadio returning success");

							// remember user settings
							Volume = volume;
		
							int fs;
							mediaControl.GetState(-1, out fs);
							if (playing && fs == 0)
							{
								mediaControl.Run();
								playing = true;
							}

							// The setters write the remembered mute and mono state into register 2
							// on the freshly opened device.
							Mute = mute;
							ForceMono = forceMono;

							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Debug("FM", "(" + deviceNumber + ") Exception on OpenRadio:\n" + ex.ToString());
				// releases the HID handle and stops the RDS thread that the HID part has started
				CloseRadio();
			}
			// if we reach this, something failed
			Logger.Debug("FM", "(" + deviceNumber + ") OpenRadio returning failure");
			return false;
		}

		/// <summary>
		/// ask device for some report
		/// </summary>
		/// <param name="report">report you want to know</param>
		/// <returns></returns>
		private bool GetScratchReport(byte report, byte[] dataBuffer, int dataBufferSize)
		{
			// Copies feature report `report` into dataBuffer, skipping the report ID byte. It
			// returns false without touching dataBuffer if the handle is negative, the request is
			// longer than the feature length minus one, or HidD_GetFeature fails. For the 63-byte
			// scratch page, the feature report must therefore be at least 64 bytes.
			bool retVal = false;

			if (_HIDHandle >= 0)
			{
				if (dataBufferSize <= (m_pEndpoint0ReportBuffer.Length - 1))
				{
					// clear buffer
					Array.Clear(m_pEndpoint0ReportBuffer, 0, m_pEndpoint0ReportBuffer.Length);
					m_pEndpoint0ReportBuffer[0] = report;
					if (HidApiDeclarations.HidD_GetFeature(_HIDHandle, ref m_pEndpoint0ReportBuffer[0], m_pEndpoint0ReportBuffer.Length))
					{
						for (int j = 0; j < dataBufferSize; j++)
						{
							dataBuffer[j] = m_pEndpoint0ReportBuffer[(j + 1)];
						}
						retVal = true;
					}
				}
			}
		
			return retVal;
		}

		/// <summary>
		/// Reads the scratch page and decodes it into radioData. The version fields come from
		/// m_Register entries 0 and 1, so they reflect the last register read. A page whose byte 0
		/// is 0 gets built-in defaults. Otherwise flags and presets are decoded, and
		/// InitializeRadioData runs first so that the band and spacing bits it puts in register 5
		/// are the ones CalculateStationFrequency uses for the presets.
		/// </summary>
		private bool GetRadioData(RadioData radioData)
		{
			bool retVal = false;

			if (GetScratchReport(20, m_ScratchPage, m_ScratchPage.Length))
			{
				radioData.swVersion = m_ScratchPage[1];
				radioData.hwVersion = m_ScratchPage[2];

				radioData.partNumber = (byte) ((m_Register[0] & 0xF000) >> 12);
				radioData.manufacturerID = (ushort) (m_Register[0] & 0x0FFF);

				radioData.chipVersion = (byte) ((m_Register[1] & 0xFC00) >> 10);
				radioData.deviceVersion = (byte) ((m_Register[1] & 0x0200) >> 9);
				radioData.firmwareVersion = (byte) (m_Register[1] & 0x01FF);

				// SetRadioData sets bit 0 of byte 0 on every write, so 0 here means the page has
				// never been written by it.
				if (m_ScratchPage[0] == 0x00)
				{
					radioData.firstRun = true;
					radioData.preset[0] = 90.5;
					radioData.preset[1] = 92.1;
					radioData.preset[2] = 93.3;
					radioData.preset[3] = 93.7;
					radioData.preset[4] = 94.7;
					radioData.preset[5] = 96.7;
					radioData.preset[6] = 100.7;
					radioData.preset[7] = 101.5;
					radioData.preset[8] = 102.3;
					radioData.preset[9] = 103.5;
					radioData.preset[10] = 105.9;
					radioData.preset[11] = 107.1;
					radioData.currentStation = 102.3;
					radioData.seekThreshold = 31;
					radioData.band = 0;
					radioData.spacing = 4;
					radioData.deemphasis = 2;
					radioData.ignoreABFlag = false;
					radioData.monoStereo = 0;
					radioData.alwaysOnTop = false;
					radioData.showInTray = true;
					radioData.showInTitleBar = true;
					radioData.muteOnStartup = false;
					radioData.scanTime = 4;
					radioData.bufferSize = 0;
				}	
				else
				{
					radioData.firstRun = false;
					// Band, spacing and deemphasis are fixed at 0, 4 and 2 rather than read from
					// the page. InitializeRadioData maps band 0 to the 87.5 MHz base and spacing 4
					// to 0.1 MHz.
					radioData.band = 0;

					radioData.spacing = 4;
					radioData.deemphasis = 2;
					// monoStereo keeps the raw 0x10 bit, which InitializeRadioData tests as it is.
					radioData.monoStereo = (byte)(m_ScratchPage[19] & 0x10);
					radioData.ignoreABFlag = (m_ScratchPage[19] & 0x01) != 0x00;
					radioData.seekThreshold = 12;
					radioData.alwaysOnTop = (m_ScratchPage[21] & 0x80) != 0x00;
					radioData.showInTray = (m_ScratchPage[21] & 0x40) != 0x00;
					radioData.showInTitleBar = (m_ScratchPage[21] & 0x20) != 0x00;
					radioData.muteOnStartup = (m_ScratchPage[21] & 0x10) != 0x00;
					radioData.scanTime = (byte)(m_ScratchPage[21] & 0x0F);
					radioData.bufferSize = 0;

					InitializeRadioData(radioData);
		
					// Four 10-bit channels share five bytes. Preset 0 is byte 3 shifted left by 2
					// plus the top two bits of byte 4. Example: byte 3 = 37 and byte 4 = 0x00 give
					// 37 << 2 = 148, which at the 87.5 MHz base and 0.1 MHz spacing is 102.3 MHz.
					radioData.preset[0] = CalculateStationFrequency((ushort)(((m_ScratchPage[3] & 0xFF) << 2) | ((m_ScratchPage[4] & 0xC0) >> 6)));
					radioData.preset[1] = CalculateStationFrequency((ushort)(((m_ScratchPage[4] & 0x3F) << 4) | ((m_ScratchPage[5] & 0xF0) >> 4)));
					radioData.preset[2] = CalculateStationFrequency((ushort)(((m_ScratchPage[5] & 0x0F) << 6) | ((m_ScratchPage[6] & 0xFC) >> 2)));
					radioData.preset[3] = CalculateStationFrequency((ushort)(((m_ScratchPage[6] & 0x03) << 8) | (m_ScratchPage[7] & 0xFF)));
					radioData.preset[4] = CalculateStationFrequency((ushort)(((m_ScratchPage[8] & 0xFF) << 2) | ((m_ScratchPage[9] & 0xC0) >> 6)));
					radioData.preset[5] = CalculateStationFrequency((ushort)(((m_ScratchPage[9] & 0x3F) << 4) | ((m_ScratchPage[10] & 0xF0) >> 4)));
					radioData.preset[6] = CalculateStationFrequency((ushort)(((m_ScratchPage[10] & 0x0F) << 6) | ((m_ScratchPage[11] & 0xFC) >> 2)));
					radioData.preset[7] = CalculateStationFrequency((ushort)(((m_ScratchPage[11] & 0x03) << 8) | (m_ScratchPage[12] & 0xFF)));
					radioData.preset[8] = CalculateStationFrequency((ushort)(((m_ScratchPage[13] & 0xFF) << 2) | ((m_ScratchPage[14] & 0xC0) >> 6)));
					radioData.preset[9] = CalculateStationFrequency((ushort)(((m_ScratchPage[14] & 0x3F) << 4) | ((m_ScratchPage[15] & 0xF0) >> 4)));
					radioData.preset[10] = CalculateStationFrequency((ushort)(((m_ScratchPage[15] & 0x0F) << 6) | ((m_ScratchPage[16] & 0xFC) >> 2)));
					radioData.preset[11] = CalculateStationFrequency((ushort)(((m_ScratchPage[16] & 0x03) << 8) | (m_ScratchPage[17] & 0xFF)));
					radioData.currentStation = CalculateStationFrequency((ushort)(((m_ScratchPage[18] & 0xFF) << 2) | ((m_ScratchPage[19] & 0xC0) >> 6)));
				}

				retVal = true;		
			}
			return retVal;
		}

		/// <summary>
		/// Converts a 10-bit channel number to MHz with the base and spacing currently in register
		/// 5. Bit 0x80 picks a 76.0 or 87.5 base. Bits 0x30 pick 0.2, 0.1 or 0.05 MHz, and the
		/// value 0x30 keeps the 0.2 default.
		/// </summary>
		private double CalculateStationFrequency(ushort hexChannel)
		{
			double retVal = 0.0;

			double bottomOfBand = 87.5;
			double channelSpacing = 0.200;

			
			bottomOfBand = ((m_Register[5] & 0x0080) != 0x0000 ? 76.0 : 87.5);

			switch (m_Register[5] & 0x0030)
			{
				case (0x0000):
					channelSpacing = 0.200;
					break;
				case (0x0010):
					channelSpacing = 0.100;
					break;
				case (0x0020):
					channelSpacing = 0.050;
					break;
				default:
					break;
			}

			// The result is truncated to two decimals. Example: channel 148 at 87.5 base and 0.1
			// spacing gives 102.3. Adding 0.0001 before the floor lifts a sum like 102.29999 to
			// 102.30 instead of letting it drop to 102.29.
			retVal = (Math.Floor (((bottomOfBand + (channelSpacing * hexChannel)) + 0.0001) * 100)) / 100;

			return retVal;
		}


		/// <summary>
		/// close handle to the device and stops any streams
		/// </summary>
		public void CloseRadio()
		{
			// stop anything that might be so evil
			if (rdsThread != null)
			{
				// Tears down in order: the RDS worker is aborted so it stops reading, then audio
				// stops, then the stream over the handle is closed, and finally the handle itself.
				Logger.Debug("Close", "Aborting rds thread");
				rdsThread.Abort();
			}
			if (mediaControl != null)
			{
				Logger.Debug("Close", "Stopping audio");
				mediaControl.Stop();
				// playing is cleared here, so after a reconnect OpenRadio does not start the graph
				// by itself.
				playing = false;
			}
			if (rdsStream != null)
			{
				Logger.Debug("Close", "Closing rds stream");
				rdsStream.Close();
			}
			if (_HIDHandle >= 0)
			{
				Logger.Debug("Close", "Closing HIDHandle");
				FileIOApiDeclarations.CloseHandle(_HIDHandle);
				// -1 makes every report method skip the device, and the reconnect loop sees the
				// device as closed.
				_HIDHandle = -1;
			}
			open = false;
		}

		private bool OpenFMRadioData(bool retryOnFail)
		{
			// Scans HID device indices from 0 until one reports an accepted vendor and product
			// pair. It then checks the feature length, sets up registers, reads them all, and
			// wraps the handle in the RDS stream. With retryOnFail true, a failed attempt calls
			// the method once more with false.
			Logger.Debug("FM", "(" + deviceNumber + ") OpenFMRadioData called");
			try
			{
				// HidD_GetAttributes -> always close handle
				Logger.Debug("FM", "(" + deviceNumber + ") Creating new HID");
				Hid hid = new Hid(); 
				int pDevice = 0;
				// The loop ends on a match, breaking with the handle kept, or when OpenDevice
				// returns a value below -1. A result of -1, or a handle that does not match, moves
				// on to the next index.
				do
				{
					Logger.Debug("FM", "(" + deviceNumber + ") Trying device nr " + pDevice);
					_HIDHandle = hid.OpenDevice(pDevice);
					Logger.Debug("FM", "(" + deviceNumber + ") Got handle " + _HIDHandle);
					if (_HIDHandle >= 0)
					{
						Logger.Debug("FM", "(" + deviceNumber + ") Handle is valid, continuing");

						HidApiDeclarations.HIDD_ATTRIBUTES hidAttributes = new HidApiDeclarations.HIDD_ATTRIBUTES();
						hidAttributes.Size = Marshal.SizeOf(hidAttributes);
						if (HidApiDeclarations.HidD_GetAttributes(_HIDHandle, ref hidAttributes) != 0)
						{
							Logger.Debug("FM", "(" + deviceNumber + ") GetAttrs succeeded, Vendor=" + hidAttributes.VendorID + ", Product=" + hidAttributes.ProductID);
							// Two vendor and product ID pairs are accepted. Any other device's
							// handle is closed and the scan goes on.
							if ((hidAttributes.VendorID == 0x6E1 && hidAttributes.ProductID == 0xA155)
								|| (hidAttributes.VendorID == 0x10C4 && hidAttributes.ProductID == 0x818A))
							{
								Logger.Debug("FM", "(" + deviceNumber + ") Device seems to be the right guy");
								break;
							}
							Logger.Debug("FM", "(" + deviceNumber + ") Not our friend, close handle");
						}
						else
						{
							Logger.Debug("FM", "(" + deviceNumber + ") Unable to get attrs, closing handle");
						}
						if (_HIDHandle >= 0)
							FileIOApiDeclarations.CloseHandle(_HIDHandle);
					}
					else
					{
						// invalid handle => end of device list?
						Logger.Debug("FM", "(" + deviceNumber + ") Handle is invalid (" + _HIDHandle + ")");
					}
					pDevice++;
				}
				while (_HIDHandle >= -1);

				Logger.Debug("FM", "(" + deviceNumber + ") All devices scanned");

				// After the loop the handle is zero or more only when the break fired on an
				// accepted device.
				if (_HIDHandle > -1)
				{
					Logger.Debug("FM", "(" + deviceNumber + ") Getting caps");
					HidApiDeclarations.HIDP_CAPS hidppCaps = hid.GetDeviceCapabilities(_HIDHandle);
					Logger.Debug("FM", "(" + deviceNumber + ") Got caps, FeatureReportByteLength=" + hidppCaps.FeatureReportByteLength);

					// More than 32 bytes means at least 33, room for the report ID plus the
					// sixteen 2-byte registers that ReadAllRegisters asks for: (33 - 1) / 2 = 16.
					if (hidppCaps.FeatureReportByteLength > 32)
					{
						Logger.Debug("FM", "(" + deviceNumber + ") caps do match, creating buffers");
						m_pEndpoint0ReportBuffer = new byte[hidppCaps.FeatureReportByteLength];
						m_pEndpoint1ReportBuffer = new byte[13];
						m_pEndpoint2ReportBuffer = new byte[61];


						Logger.Debug("FM", "(" + deviceNumber + ") Initializing device");
						// Initialize Registers
						ushort[] tmp = new ushort[m_Register.Length];

						if (!GetRegisterReport(0x02, tmp, 0, tmp.Length))
						{
							// failed, 
							int err = Marshal.GetHRForLastWin32Error();
							Logger.Debug("FM", "GetRegReport failed with " + err);
							// probably the wrong (old) handle, try again

							if ((err == -0x7FF8FFE1) || (err == -0x7FF8FB71) || (err == -0x7FF8F9AF))
							{
								// try again
								Logger.Debug("FM", "This handle is not yet good... trying another one");
								FileIOApiDeclarations.CloseHandle(_HIDHandle);
								return OpenFMRadioData(true);
							}
						}

						// Same hung-device test as ReInit, but here recovery happens inline:
						// reset, CloseRadio, then a fresh scan.
						if (tmp[0] == 0xFFFF)
						{
							// device hangs, reset, reinit
							Logger.Debug("FM", "(" + deviceNumber + ") Device seems to be hung, resetting and reopening");
							radioData = new RadioData();

							GetRadioData(radioData);
							GC.Collect();
							ResetDevice();
							radioData = null;
							CloseRadio();
							// and try again
							return OpenFMRadioData(true);
						}

						tmp[0] = (ushort)((tmp[0] & ~(1 << 6)) | 1);
						SetRegisterReport(0x02, tmp, 0, tmp.Length);
						Logger.Debug("FM", "(" + deviceNumber + ") Enabled tuner, waiting");

	
						System.Threading.Thread.Sleep(500);

						Logger.Debug("FM", "(" + deviceNumber + ") Unmuting, full volume, channel");
						GetRegisterReport(0x05, tmp, 0, tmp.Length);
						tmp[0] = (ushort)(tmp[0] | 0x0F);
						SetRegisterReport(0x05, tmp, 0, tmp.Length);
		
						GetRegisterReport(0x02, tmp, 0, tmp.Length);
					
						// do something with tmp? nop!

						// here everything is done, now we have to test it:

						Logger.Debug("FM", "(" + deviceNumber + ") Succeeded so far");
						// Report 17 returns all sixteen registers into m_Register. Success here is
						// what the method counts as a working device.
						if (ReadAllRegisters(m_Register))
						{
							// create rdsStream
							Logger.Debug("FM", "(" + deviceNumber + ") Created rds data stream");
							// ownsHandle false means closing rdsStream leaves the HID handle open.
							// 13 is the stream's buffer size, one RDS input report, and true opens
							// the stream for asynchronous I/O.
							rdsStream = new FileStream(new SafeFileHandle((IntPtr)_HIDHandle, false), FileAccess.Read, 13, true);

							Logger.Debug("FM", "(" + deviceNumber + ") OpenFMRadioData succeeded");
							return true;
						}	
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Debug("FM", "(" + deviceNumber + ") OpenFMRadioData exception:\n" + ex.ToString());
			}
			Logger.Debug("FM", "(" + deviceNumber + ") OpenFMRadioData failed, returning false");
			// fail!
			if (_HIDHandle > -1)
			{
				FileIOApiDeclarations.CloseHandle(_HIDHandle);

			}
			if (rdsStream != null)
			{
				rdsStream.Close();
				rdsStream = null;
			}
			// if we failed, let's try once more
			if (retryOnFail)
			{
				// The retry passes false, so this path goes one level deeper at most.
				return OpenFMRadioData(false);
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// read all register, endpoint 0x01
		/// </summary>
		/// <param name="registers">ushort array to save result to</param>
		/// <returns>true on success</returns>
		private bool ReadAllRegisters(ushort[] registers)
		{
			// Report 17 with length 16 returns the whole register set. It needs a feature report
			// of at least 33 bytes.
			bool result = false;

			if (GetRegisterReport(17, registers, 0, 16))
				result = true;

			return result;
		}

		/// <summary>
		/// ask device for some report
		/// </summary>
		/// <param name="report">report you want to know</param>
		/// <param name="dataBuffer">buffer to write data to</param>
		/// <param name="offset">offset for the last one</param>
		/// <param name="dataBufferSize">size of output buffer</param>
		/// <returns>true on success</returns>
		private bool GetRegisterReport(byte report, ushort[] dataBuffer, int offset, long dataBufferSize)
		{
			// Decodes big-endian register pairs into dataBuffer starting at offset: bytes 1 and 2
			// form the first register, bytes 3 and 4 the next. Reports 1 to 17 are read as feature
			// reports, and report 18 is read from rdsStream. Copying stops after dataBufferSize
			// registers or at the end of dataBuffer, whichever comes first. Any other report
			// number, a negative handle or a request larger than the buffer returns false.
			try
			{
				Hid hid = new Hid(); 
				if (_HIDHandle >= 0)
				{
					if (dataBufferSize <= ((m_pEndpoint0ReportBuffer.Length - 1) / 2))
					{
						int i;

						if ((report >= 0x01) && (report <= 17))
						{
							Array.Clear(m_pEndpoint0ReportBuffer, 0, m_pEndpoint0ReportBuffer.Length);
							m_pEndpoint0ReportBuffer[0] = report;
							if (HidApiDeclarations.HidD_GetFeature(_HIDHandle, ref m_pEndpoint0ReportBuffer[0], m_pEndpoint0ReportBuffer.Length))
							{
								for (i = 0; ((i < dataBufferSize) && ((i + offset) < dataBuffer.Length)); i++)
								{
									// Example: bytes 0x12 and 0x34 become register value 0x1234.
									dataBuffer[(i + offset)] = (ushort) ((m_pEndpoint0ReportBuffer[(i * 2) + 1] << 8) | (m_pEndpoint0ReportBuffer[(i * 2) + 2]));																
								}
								return true;
							}
							
						}
						else if (report == 18)
						{
							// Report 18 arrives as an input report on rdsStream, 13 bytes long:
							// the ID plus six registers, which UpdateRDS places in entries 10 to
							// 15.
							int bytesRead = 0;

							bytesRead = rdsStream.Read(m_pEndpoint1ReportBuffer, 0, m_pEndpoint1ReportBuffer.Length);
                        
							for (i = 0; ((i < dataBufferSize) && ((i + offset) < dataBuffer.Length)); i++)
							{
								dataBuffer[(i + offset)] = (ushort) ((m_pEndpoint1ReportBuffer[(i * 2) + 1]  << 8) | (m_pEndpoint1ReportBuffer[(i * 2) + 2]));
							}
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Debug("FM", "(" + deviceNumber + ") Exception on GetRegisterReport:\n" + ex.ToString());
				// An IOException here is taken as the stick dropping out and starts a reconnect
				// thread unless one is running.
				if (ex is IOException)
				{
					try
					{
						StartReanimation();
					}
					catch (Exception ex2)
					{
						Logger.Debug("FUCK!", ex2.ToString());
					}
				}
			}
			return false;
		}

		private bool InitializeRadioData(RadioData radioData)
		{
			// Turns radioData into bits of m_Register entries 2, 4, 5 and 6, then writes them as
			// reports 5, 6, 7 and 3 in that order. It returns true only if all four writes
			// succeed, and && stops at the first failure.
			Logger.Debug("FM", "(" + deviceNumber + ") Initializing Radio Data");
			bool retVal = false;

			try
			{
				// Set BlendOption
				m_Register[4] |= 0x1000;

				// Set Band and Spacing
				switch (radioData.band & 0x20)
				{
					// Only bit 0x20 of band counts. When it is set, bit 0x80 of register 5 is set,
					// which CalculateStationFrequency reads as the 76.0 MHz base.
					case (0x00):
						m_Register[5] = (ushort) (m_Register[5] & ~(0x0080));
						break;
					case (0x20):
						m_Register[5] |= 0x0080;
						break;
					default:
						m_Register[5] = (ushort) (m_Register[5] & ~(0x0080));
						break;
				}

				m_Register[5] = (ushort) (m_Register[5] & ~(0x0030));
				
				// Spacing bits 0x0C map to register 5 bits 0x30: 0 gives 0.2 MHz, 4 gives 0.1 MHz
				// and 8 gives 0.05 MHz. A value of 0x0C falls to the default, which clears the
				// bits and so also gives 0.2 MHz.
				switch (radioData.spacing & (0x0C))
				{
					case (0x00):
						m_Register[5] &= 0xFFCF;
						break;
					case (0x04):
						m_Register[5] |= 0x0010;
						break;
					case (0x08):
						m_Register[5] |= 0x0020;
						break;
					default:
						m_Register[5] &= 0xFFCF;
						break;
				}

				// Set DE Emphasis
				switch (radioData.deemphasis & 0x02)
				{
					case (0x00):
						m_Register[4] = (ushort) (m_Register[4] & ~(1 << 11));
						break;
					case (0x02):
						m_Register[4] |= (ushort) (1 << 11);
						break;
					case (0x01):
					default:
						m_Register[4] = (ushort) (m_Register[4] & ~(1 << 11));
						break;
				}

				// Set MonoStereo
				switch(radioData.monoStereo & 0x10)
				{
					case (0x00):
						m_Register[2] = (ushort) (m_Register[2] & ~(1 << 13));
						break;
					case (0x10):
						m_Register[2] |= (ushort) (1 << 13);
						break;
					default:
						m_Register[2] = (ushort) (m_Register[2] & ~(1 << 13));
						break;
				}
			
				// Set Seek Options
				m_Register[5] = (ushort) (m_Register[5] & 0x00FF);
				m_Register[5] = (ushort) ((m_Register[5] | ((radioData.seekThreshold & 0xFF) << 8)));

				m_Register[4] = (ushort) (m_Register[4] & ~(1 << 10));
				m_Register[4] = (ushort) (m_Register[4] | (1 << 6));
				m_Register[4] = (ushort) (m_Register[4] | (1 << 7));
	
				m_Register[6] = (ushort) ((m_Register[6] & 0xFF00) | (1 << 3) | (1 << 6));

				if (WriteRegister(0x05, m_Register[4]) &&
					WriteRegister(0x06, m_Register[5]) &&
					WriteRegister(0x07, m_Register[6]) && 
					WriteRegister(0x03, m_Register[2]))
					retVal = true;
			}
			catch (Exception ex)
			{
				Logger.Debug("FM", "(" + deviceNumber + ") Exception on InitializeRadioData:\n" + ex.ToString());
			}
	
			return retVal;
		}

		private bool WriteRegister(byte report, ushort registers)
		{
			// Stores the value as register report-1, then sends report `report` starting at that
			// register. The copy stops at the end of m_Register, so report 3 carries registers 2
			// to 15 and report 7 carries registers 6 to 15.
			bool retVal = false;

			try
			{
				m_Register[report - 1] = registers;
				if (SetRegisterReport(report, m_Register, report - 1, 16))
					retVal = true;
			}
			catch (Exception ex)
			{
				Logger.Debug("FM", "(" + deviceNumber + ") Exception on WriteRegister:\n" + ex.ToString());
			}
		
			return retVal;
		}

		private bool SetRegisterReport(byte report, ushort[] dataBuffer, int offset, long dataBufferSize)
		{
			// Encodes registers big-endian after the report ID, the reverse of GetRegisterReport,
			// and sends them with HidD_SetFeature. Only report numbers 3 to 10 are sent; any other
			// number returns false without I/O. The whole feature buffer goes out, with bytes past
			// the data left zero by Array.Clear.
			bool retVal = false;

			try
			{
				if (_HIDHandle >= 0)
				{
					if (dataBufferSize <= ((m_pEndpoint0ReportBuffer.Length - 1) / 2))
					{
						if ((report >= 0x03) && (report <= 0x0A))
						{
							Array.Clear(m_pEndpoint0ReportBuffer, 0, m_pEndpoint0ReportBuffer.Length);
							m_pEndpoint0ReportBuffer[0] = report;
							int i;
							for (i = 0; ((i < dataBufferSize) && ((i + offset) < dataBuffer.Length)); i++)
							{
								// Example: register value 0x1234 is sent as 0x12 followed by 0x34.
								m_pEndpoint0ReportBuffer[(i * 2) + 1] = (byte) ((dataBuffer[i + offset] & 0xFF00) >> 8);
								m_pEndpoint0ReportBuffer[(i * 2) + 2] = (byte) (dataBuffer[i + offset] & 0xFF);
							}
							if (HidApiDeclarations.HidD_SetFeature(_HIDHandle, ref m_pEndpoint0ReportBuffer[0], m_pEndpoint0ReportBuffer.Length))
								retVal = true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Debug("FM", "(" + deviceNumber + ") Exception of SetRegisterReport:\n" + ex.ToString());
				if (ex is IOException)
				{
					StartReanimation();
				}
			}
			return retVal;
		}

		private ushort CalculateStationFrequencyBits(double frequency)
		{
			// Reverse of CalculateStationFrequency, using the same base and spacing from register
			// 5. Example: 102.3 MHz at the 87.5 base and 0.1 spacing gives 14.8 / 0.1 + 0.0001,
			// about 148.0001, which truncates to 148. The small addition keeps a quotient like
			// 147.9999 from truncating to 147. Tune checks the band range before calling this.
			ushort retVal;

			double bottomOfBand = 87.5;
			double channelSpacing = 0.200;
			
			bottomOfBand = ((m_Register[5] & (0x0080)) != 0x0000 ? 76.0 : 87.5);

			switch (m_Register[5] & 0x0030)
			{
				case (0x0000):
					channelSpacing = 0.200;
					break;
				case (0x0010):
					channelSpacing = 0.100;
					break;
				case (0x0020):
					channelSpacing = 0.050;
					break;
				default:
					break;
			}


			// Hex Channel = (Frequency(MHz) - BOTTOM_OF_BAND) / CHANNEL_SPACING(MHz)
			retVal = (ushort) ((frequency - bottomOfBand) / channelSpacing + 0.0001);

			return retVal;
		}


		/// <summary>
		/// Tunes the radio to the right frequency
		/// </summary>
		/// <param name="frequency">the frequency to tune to</param>
		/// <param name="persist">store the frequency to our data file?</param>
		/// <returns>true on success</returns>
		public bool Tune(double frequency, bool persist, bool afScan)
		{
			// AFscan is set before the lock is taken and cleared afterwards unless afScan is true.
			// While it is set, the strength reading goes to AFStrength instead of SignalStrength,
			// both here and in GetRDSData.
			if (afScan)
			{
				m_RDS.AFscan = true;
			}

			// Tune and Seek lock the same object, so only one of them drives the start bits and
			// the status polling at a time.
			lock(tuneMutex)
			{
				Logger.Debug("FM", "(" + deviceNumber + ") Tune to " + frequency + " requested");
				bool retVal = false;
			
				try
				{
					// Accepts 76.0 to 90.0 MHz when bit 7 of register 5 selects the low band,
					// otherwise 87.5 to 108.0. A frequency out of range returns false without any
					// device I/O.
					if ((((m_Register[5] & (1 << 7)) != 0) && (frequency >= 76.0) && (frequency <= 90.0)) ||
						(((m_Register[5] & (1 << 7)) == 0) && (frequency >= 87.5) && (frequency <= 108.0)))
					{
						ushort freqBits = CalculateStationFrequencyBits(frequency);
		
						m_Register[3] = (ushort) (m_Register[3] & ~(0x03FF));
		
						// The channel goes into the low 10 bits of register 3 with bit 15 set.
						// Report 4 then carries register 3 alone, with size 1.
						m_Register[3] = (ushort) (m_Register[3] | freqBits | (1 << 15));

						if (SetRegisterReport(0x04, m_Register, 3, 1))
						{
							bool found = false;
							bool error = false;
							DateTime start = DateTime.Now;
							// Polls report 0x0B into register 10 until bit 14 (0x4000) is set, a
							// read fails, or more than 3 whole seconds have passed.
							while ((!found) && (!error))
							{
								if (GetRegisterReport(0x0B, m_Register, 10, 1))
								{
									if ((m_Register[10] & 0x4000) != 0x0000)
									{
										found = true;
									}
								}
								else 
								{
									error = true;
								}
								if ((DateTime.Now - start).Seconds > 3)
									error = true;								
							}
							if ((found) && (!error))
							{
								// Bit 15 is cleared again once bit 14 has been seen. retVal
								// depends only on this second write.
								m_Register[3] = (ushort) (m_Register[3] & ~(1 << 15));
								if (SetRegisterReport(0x04, m_Register, 3, 1))
									retVal = true;

								// Report 0x0C fills register 11, whose low 10 bits are the channel
								// the device reports. currentStation is taken from that channel,
								// so asking for 102.35 MHz at 0.1 MHz spacing stores channel 148,
								// which is 102.3.
								GetRegisterReport(0x0C, m_Register, 11, 1);

								if (m_RDS != null)
								{
									// RDS state is reset only when the frequency differs from the
									// one RDSData last recorded.
									if (this.RDSData.CurrentStation != frequency)
									{
										m_RDS.InitRDS();
									}
									if (this.RDSData != null)
									{
										if (m_RDS.AFscan)
										{
											this.RDSData.AFStrength = (byte) (m_Register[10] & 0xFF);
										}
										else
										{
											this.RDSData.SignalStrength = (byte) (m_Register[10] & 0xFF);
										}
									}
								}
								radioData.currentStation = CalculateStationFrequency((ushort) (m_Register[11] & 0x03FF));
								if (persist)
									SetRadioData(radioData);
							}
						}
						else
						{
							// When the start write failed, bit 15 is cleared only in the local
							// copy.
							m_Register[3] = (ushort) (m_Register[3] & ~(1 << 15));
						}									
						if ((mediaControl != null))
						{
							int fs;
							mediaControl.GetState(-1, out fs);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Debug("FM", "(" + deviceNumber + ") Exception on tune:\n" + ex.ToString());
				}
				if (!afScan)
				{
					m_RDS.AFscan = false;
				}
				return retVal;
			}
		}

		private void ResetDevice()
		{
			// Sends two raw 4-byte feature reports. The first carries radioData's software and
			// hardware versions in bytes 2 and 3, so GetRadioData must have filled radioData
			// first, as both callers do.
			byte[] outpacket = { 0x13, 0x34, 0x00, 0x00};
							
			outpacket[0x02] = radioData.swVersion;
			outpacket[0x03] = radioData.hwVersion;
			HidApiDeclarations.HidD_SetFeature(_HIDHandle, ref outpacket[0], outpacket.Length);
			
			outpacket = new byte[]{0x13, 0x06, 0xFF, 0xFF};
			HidApiDeclarations.HidD_SetFeature(_HIDHandle, ref outpacket[0], outpacket.Length);
		}

		/// <summary>
		/// is the current frequency a station after ignoring AB settings?
		/// </summary>
		public bool IsTuned
		{
			get
			{
				// Uses the last register 10 value from a status or RDS read and does no device
				// I/O, so it is only as fresh as the last Tune, Seek or RDS read.
				return (m_Register[10] & 0x1000) == 0x0000;
			}
		}


		public double GetCurrentFrequency()
		{
			// Returns 0.0 before OpenRadio has created radioData, and while hung-device recovery
			// has set it to null.
			if (radioData != null)
			{
				return radioData.currentStation;
			}
			else
			{
				return 0.0;
			}
		}

		/// <summary>
		/// seeks up or down, starting from the current frequency
		/// </summary>
		/// <param name="seekUp">seek up?</param>
		/// <param name="wrap">wrap?</param>
		/// <returns>true on success</returns>
		public bool Seek(bool seekUp, bool wrap, bool persist)
		{
			lock(tuneMutex)
			{
				Logger.Debug("FM", "(" + deviceNumber + ") Seek requested");
				bool retVal = false;
			
				try
				{
					// Bits 9, 10 and 8 of register 2 hold direction, wrap and start. Wrap is
					// inverted: passing true clears bit 10. Only register 2 is sent, as report 3
					// with size 1.
					if (seekUp)
						m_Register[2] = (ushort) (m_Register[2] | (1 << 9));
					else
						m_Register[2] = (ushort) (m_Register[2] & ~(1 << 9));
	            
					if (wrap)
						m_Register[2] = (ushort) (m_Register[2] & ~(1 << 10));
					else
						m_Register[2] = (ushort) (m_Register[2] | (1 << 10));

					m_Register[2] = (ushort) (m_Register[2] | (1 << 8));

					if (SetRegisterReport(0x03, m_Register, 2, 1))
					{
						bool found = false;
						bool error = false;
						DateTime start = DateTime.Now;
						// Same completion poll as Tune: bit 14 of register 10, a failed read, or
						// the 3-second limit.
						while ((!found) && (!error))
						{
							if (GetRegisterReport(0x0B, m_Register, 10, 1))
							{
								if ((m_Register[10] & (1 << 14)) != 0x0000)
								{
									found = true;
								}
							}
							else error = true;
							if ((DateTime.Now - start).Seconds > 3)
								error = true;
						}
						if ((found) && (!error))
						{
							m_Register[2] = (ushort) (m_Register[2] & ~(1 << 8));
							if (SetRegisterReport(0x03, m_Register, 2, 1))
								retVal = true;

							GetRegisterReport(0x0C, m_Register, 11, 1);
							// Unlike Tune, Seek resets RDS state after every successful seek, so
							// m_RDS must exist here.
							m_RDS.InitRDS();
							radioData.currentStation = CalculateStationFrequency((ushort) (m_Register[11] & 0x03FF));
							if (persist)
								SetRadioData(radioData);
						}
					}
					else
					{
						m_Register[2] = (ushort) (m_Register[2] & ~(1 << 8));
					}									
					if ((mediaControl != null))
					{
						int fs;
						mediaControl.GetState(-1, out fs);
					}
				}
				catch (Exception ex)
				{
					Logger.Debug("FM", "(" + deviceNumber + ") Exception on Seek:\n" + ex.ToString());
				}
				return retVal;
			}
		}

		private bool SetRadioData(RadioData radioData)
		{
			// Builds the 63-byte scratch page and writes it as report 20. Bytes 22 onward stay
			// 0xFF, bytes 0 to 21 start at 0, and bit 0 of byte 0 marks the page as written, so
			// GetRadioData decodes it next time instead of using defaults. Channels are packed at
			// 10 bits each, four per five bytes.
			bool retVal = false;

			if (radioData != null)
			{
				for (int i = 0; i < m_ScratchPage.Length; i++)
					m_ScratchPage[i] = 0xFF;
	
				for (int i = 0; i < 22; i++)	
					m_ScratchPage[i] = 0x00;

				m_ScratchPage[0] |= 0x01;
				m_ScratchPage[1] |= radioData.swVersion;
				m_ScratchPage[2] |= radioData.hwVersion;
				// Example: a preset of 102.3 MHz is channel 148. Byte 3 gets 148 >> 2 = 37, and
				// the top two bits of byte 4 get 148's low two bits, here 0.
				m_ScratchPage[3] |= (byte)(CalculateStationFrequencyBits(radioData.preset[0]) >> 2);
				m_ScratchPage[4] |= (byte)(CalculateStationFrequencyBits(radioData.preset[0]) << 6);
				m_ScratchPage[4] |= (byte)((CalculateStationFrequencyBits(radioData.preset[1]) >> 4) & 0x3F);
				m_ScratchPage[5] |= (byte)(CalculateStationFrequencyBits(radioData.preset[1]) << 4);
				m_ScratchPage[5] |= (byte)((CalculateStationFrequencyBits(radioData.preset[2]) >> 6) & 0x0F);
				m_ScratchPage[6] |= (byte)(CalculateStationFrequencyBits(radioData.preset[2]) << 2);
				m_ScratchPage[6] |= (byte)((CalculateStationFrequencyBits(radioData.preset[3]) >> 8) & 0x03);
				m_ScratchPage[7] |= (byte)(CalculateStationFrequencyBits(radioData.preset[3]));
				m_ScratchPage[8] |= (byte)(CalculateStationFrequencyBits(radioData.preset[4]) >> 2);
				m_ScratchPage[9] |= (byte)(CalculateStationFrequencyBits(radioData.preset[4]) << 6);
				m_ScratchPage[9] |= (byte)((CalculateStationFrequencyBits(radioData.preset[5]) >> 4) & 0x3F);
				m_ScratchPage[10] |= (byte)(CalculateStationFrequencyBits(radioData.preset[5]) << 4);
				m_ScratchPage[10] |= (byte)((CalculateStationFrequencyBits(radioData.preset[6]) >> 6) & 0x0F);
				m_ScratchPage[11] |= (byte)(CalculateStationFrequencyBits(radioData.preset[6]) << 2);
				m_ScratchPage[11] |= (byte)((CalculateStationFrequencyBits(radioData.preset[7]) >> 8) & 0x03);
				m_ScratchPage[12] |= (byte)(CalculateStationFrequencyBits(radioData.preset[7]));
				m_ScratchPage[13] |= (byte)(CalculateStationFrequencyBits(radioData.preset[8]) >> 2);
				m_ScratchPage[14] |= (byte)(CalculateStationFrequencyBits(radioData.preset[8]) << 6);
				m_ScratchPage[14] |= (byte)((CalculateStationFrequencyBits(radioData.preset[9]) >> 4) & 0x3F);
				m_ScratchPage[15] |= (byte)(CalculateStationFrequencyBits(radioData.preset[9]) << 4);
				m_ScratchPage[15] |= (byte)((CalculateStationFrequencyBits(radioData.preset[10]) >> 6) & 0x0F);
				m_ScratchPage[16] |= (byte)(CalculateStationFrequencyBits(radioData.preset[10]) << 2);
				m_ScratchPage[16] |= (byte)((CalculateStationFrequencyBits(radioData.preset[11]) >> 8) & 0x03);
				m_ScratchPage[17] |= (byte)(CalculateStationFrequencyBits(radioData.preset[11]));
				m_ScratchPage[18] |= (byte)(CalculateStationFrequencyBits(radioData.currentStation) >> 2);
				// Byte 19 holds the current channel's low two bits in bits 7 and 6, with band,
				// monoStereo, spacing and deemphasis ORed in. Apart from the channel bits,
				// GetRadioData reads back only the 0x10 and 0x01 bits of this byte.
				m_ScratchPage[19] |= (byte)(CalculateStationFrequencyBits(radioData.currentStation) << 6 |
											radioData.band | radioData.monoStereo | radioData.spacing | radioData.deemphasis);
				if (radioData.ignoreABFlag)
					m_ScratchPage[19] |= 0x01;
				m_ScratchPage[20] |= radioData.seekThreshold;

				if (radioData.alwaysOnTop)
					m_ScratchPage[21] |= 0x80;
				if (radioData.showInTray)
					m_ScratchPage[21] |= 0x40;
				if (radioData.showInTitleBar)
					m_ScratchPage[21] |= 0x20;
				if (radioData.muteOnStartup)
					m_ScratchPage[21] |= 0x10;
				m_ScratchPage[21] |= (byte)(radioData.scanTime & 0x0F);

				if (SetScratchReport(20, m_ScratchPage, m_ScratchPage.Length))
					retVal = true;
			}
			return retVal;
		}

		private bool SetScratchReport(byte report, byte[] dataBuffer, long dataBufferSize)
		{
			// Copies dataBuffer in after the report ID and sends the full feature buffer. The data
			// must fit in the feature length minus one. An IOException starts a reconnect.
			Logger.Debug("FM", "(" + deviceNumber + ") SetScratchReport for " + report + " called");
			bool retVal = false;

			try
			{
				if (_HIDHandle >= 0)
				{
					if (dataBufferSize <= (m_pEndpoint0ReportBuffer.Length - 1))
					{
						Array.Clear(m_pEndpoint0ReportBuffer, 0, m_pEndpoint0ReportBuffer.Length);
						m_pEndpoint0ReportBuffer[0] = report;
						for(int j = 0; j < dataBufferSize; j++)
						{
							m_pEndpoint0ReportBuffer[(j + 1)] = dataBuffer[j];
						}


						if (HidApiDeclarations.HidD_SetFeature(_HIDHandle, ref m_pEndpoint0ReportBuffer[0], m_pEndpoint0ReportBuffer.Length))
							retVal = true;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Debug("FM", "(" + deviceNumber + ") Exception on SetScratchReport:\n" + ex.ToString());
				if (ex is IOException)
				{
					StartReanimation();
				}
			}
		
			return retVal;
		}

		/// <summary>
		/// station seek
		/// </summary>
		/// <param name="tuneUp">seek up?</param>
		/// <returns>true on success</returns>
		public bool Tune(bool tuneUp)
		{
			// Steps the tuned channel by one, with the 10-bit range wrapping: 1023 goes up to 0,
			// and 0 goes down to 1023 through the ushort wrapping to 0xFFFF.
			bool retVal = false;
			ushort testFreq = (ushort) (m_Register[11] & (0x3FF));
			if (tuneUp)
			{
				testFreq++;
				if (testFreq == 1024)
					testFreq = 0;
			}
			else
			{
				testFreq--;
				if (testFreq == 0xFFFF)
					testFreq = 1023;
			}

			// Only the upper edge is checked. Going up past it resets to channel 0, the bottom of
			// the band. Going down from channel 0 lands on 1023 and steps down until the frequency
			// fits. Example at 87.5 MHz and 0.1 spacing: 1023 is 189.8 MHz, and the loop walks
			// back to channel 205, 108.0 MHz.
			while (this.CalculateStationFrequency(testFreq) > ((m_Register[5] & 0x0080) != 0 ? 90.0 : 108.0))
			{
				if (tuneUp)
					testFreq = 0;
				else
					testFreq--;
			}
			// persist is true, so each step is written to the scratch page.
			if (this.Tune(this.CalculateStationFrequency(testFreq), true, false))
				retVal = true;

			return retVal;
		}

		private bool GetRDSData(RDSData rdsData)
		{
			// First publishes the signal values from registers 10 and 11 as the previous read left
			// them, then reads a new RDS report into registers 10 to 15. Registers 12 to 15 go to
			// UpdateRDSText only when bit 15 (0x8000) of register 10 is set and the group differs
			// from the last one passed on.
			bool retVal = false;
			
			if (rdsData != null)
			{
				if (m_RDS.AFscan)
				{
					rdsData.AFStrength = (byte) (m_Register[10] & 0xFF);
				}
				else
				{
					rdsData.CurrentStation = CalculateStationFrequency((ushort) (m_Register[11] & 0x03FF));
					rdsData.SignalStrength = (byte) (m_Register[10] & 0xFF);
					rdsData.Stereo = (m_Register[10] & 0x0100) != 0;
				}
				if (UpdateRDS())
				{
					if (((m_Register[10] & (0x8000)) != 0x0000) &&
						((m_RDSA != m_Register[12]) || (m_RDSB != m_Register[13]) || (m_RDSC != m_Register[14]) || (m_RDSD != m_Register[15])))
					{
						this.m_RDS.UpdateRDSText(m_Register);																	
						m_RDSA = m_Register[12];
						m_RDSB = m_Register[13];
						m_RDSC = m_Register[14];
						m_RDSD = m_Register[15];
					}
					retVal = true;
				}
			}
			return retVal;
		}

		private bool UpdateRDS()
		{
			bool retVal = false;
			// The six registers from report 18 overwrite m_Register 10 to 15, including the status
			// and channel values that Tune and Seek read.
			if (GetRegisterReport(18, m_Register, 10, 6))
				retVal = true;
			return retVal;
		}

		/// <summary>
		/// tells the device to play
		/// </summary>
		public void Play()
		{
			// Runs the graph only from the stopped state (0), so calling it while running changes
			// nothing. Without a graph, playing is not set.
			if (mediaControl != null)
			{
				int fs;
				mediaControl.GetState(-1, out fs);
				if (fs == 0)
				{
					mediaControl.Run();
					playing = true;
				}
			}
		}
		/// <summary>
		/// tells the device to pause / stop
		/// </summary>
		public void Pause()
		{
			if (mediaControl != null)
			{
				// Clearing playing keeps OpenRadio and ReInit from restarting the graph later.
				playing = false;
				mediaControl.Stop();
				
			}
		}

		private void SearchNewDevice()
		{
			try
			{
				// Drops the audio graph and reopens with the same deviceNumber. OpenRadio runs the
				// graph itself when playing is set, and Play then finds it running and does
				// nothing. Exceptions are logged and not rethrown.
				Logger.Debug("USB", "Trying to locate a new device for us");
				if (mediaControl != null)
				{
					mediaControl.Stop();
					mediaControl = null;
					basicAudio = null;
				}
				if (OpenRadio(deviceNumber))
				{
					// reinit...
					if (playing)
					{
						Play();
					}
					Logger.Debug("USB", "But found a new one to use");
				}
				else
				{
					Logger.Debug("USB", "Found no matching device, waiting");
				}
			}
			catch (Exception ex)
			{
				Logger.Debug("USB", "Unable to open new device\n" + ex.ToString());
			}
		}

		/// <summary>
		/// sets the device volume
		/// </summary>
		public byte Volume
		{
			get
			{
				return volume;
			}
			set
			{
				volume = value;
				if (basicAudio != null)
				{
					// Maps 0 to 100 onto negative hundredths of a decibel: vol = -e^((100 - value)
					// × 0.08). Example: 100 gives -1, 50 gives about -54.6, which truncates to
					// -54, and 0 gives about -2981. That is below -2900, so it becomes -10000, the
					// DirectShow silence level.
					int vol = (int)(-Math.Pow(Math.E, (100 - value) * 0.08));
					if (vol < -2900)
						vol = -10000;
					basicAudio.put_Volume(vol);
				}
			}
		}
		/// <summary>
		/// gets or sets the mute status
		/// </summary>
		public bool Mute
		{
			get
			{
				return mute;
			}
			set
			{
				Logger.Debug("Mute", "(" + deviceNumber + ") Mute = " + value);
				mute = value;
				// apply mute settings
				if (mute)
				{
					// Only register 2 changes, and it goes to the device as report 3. The renderer
					// volume is left as it is.
					m_Register[2] = (ushort) ( m_Register[2] & ~( 1 << 15 ));
					m_Register[2] = (ushort) ( m_Register[2] & ~( 1 << 14 ));
					m_Register[2] = (ushort) ( m_Register[2] & ~( 1 << 13 ));
				}
				else
				{
					m_Register[2] = (ushort) ( m_Register[2] | ( 1 << 15 ));
					m_Register[2] = (ushort) ( m_Register[2] | ( 1 << 14 ));
					if (forceMono)
					{
						m_Register[2] = (ushort) ( m_Register[2] | ( 1 << 13 ));
					}
					else
					{
						m_Register[2] = (ushort) ( m_Register[2] & ~( 1 << 13 ));
					}
				}
				WriteRegister(0x03, m_Register[2]);
			}
		}
		/// <summary>
		/// gets or sets the forcemono setting
		/// </summary>
		public bool ForceMono
		{
			get
			{
				return forceMono;
			}
			set
			{
				Logger.Debug("Stereo", "(" + deviceNumber + ") Stereo = " + value);
				forceMono = value;
				// While muted the value is only stored, and the Mute setter applies it on unmute.
				if (!mute) 
				{
					Logger.Debug("Stereo", "Apply stereo as we are playing");
					if (forceMono)
					{
						m_Register[2] = (ushort) ( m_Register[2] | ( 1 << 13 ));
					}
					else
					{
						m_Register[2] = (ushort) ( m_Register[2] & ~( 1 << 13 ));
					}
					WriteRegister(0x03, m_Register[2]);
				}
				else
				{
					Logger.Debug("Stereo", "Just remember");
				}
			}
		}
		private void t_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// Locking on this keeps two elapsed events from running the device search at the same
			// time.
			lock(this)
			{
				SearchNewDevice();
			}
		}
	}
}
