/*
 * Drives one or more FMRadioDevice objects behind IRalneTiaConnector, and keeps all of its state
 * in static fields, so every instance shares the same devices and maps. The static constructor
 * starts a thread that opens devices. With more than one device, each device gets a
 * BackgroundScanner thread. The scanner of the playing device (currentDevice) publishes its PI and
 * AF list. The other, muted scanners probe those frequencies into freqList and stationList, then
 * sweep the band. Every 60 s, afHandler uses those maps to move playback to a stronger device or
 * frequency; with one device it retunes to a stronger AF carrying the same PI. Open, Close and the
 * Frequency setter block until the initialized flag is set.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;

namespace RalneTia
{
	/// <summary>
	/// This is the radio-connector I use to access my radio.
	/// If you have a radio that differs in how it has to be accessed you need to provide such a class accordingly
	/// </summary>
	public class RalneTiaConnector : IRalneTiaConnector, IDisposable
	{
		/// <summary>
		/// Labels indexed directly by RDSData.PTY: 32 entries, for codes 0 to 31.
		/// </summary>
		private readonly string[] PTYs = {"None", "News", "Affairs", "Info", "Sport", "Educate", "Drama", "Culture", "Science", "Varied", 
											 "Pop M","Rock M", "Easy M", "Light M", "Classics", "Other M", "Weather", "Finance", "Children",  "Social", "Religion", 
											 "Phone In", "Travel", "Leisure", "Jazz", "Country", "Nation M", "Oldies", "Folk M", "Document", "TEST", "Alarm!"};

		/// <summary>
		/// Published by the playing device's scanner and read by the muted scanners; Close replaces
		/// it with an empty list.
		/// </summary>
		private static List<double> afList;
		/// <summary>
		/// PI of the playing station, or 0 when it has none valid; with 0 the muted scanners record
		/// signal strength only and skip the PI wait.
		/// </summary>
		private static ushort afPI = 0;

		/// <summary>
		/// The device whose audio is on. It is null while closed, and the AF thread and the seek
		/// methods replace it.
		/// </summary>
		private static FMRadioDevice currentDevice = null;
		/// <summary>
		/// Last PS name seen for each PI, kept across frequency changes; every access locks on the
		/// dictionary itself.
		/// </summary>
		private static Dictionary<ushort, string> stationNames = new Dictionary<ushort,string>();

		private static List<FMRadioDevice> radios = new List<FMRadioDevice>();

		/// <summary>
		/// The AF setting; AutoFrequency reads it, and Open reapplies it through the AF setter.
		/// </summary>
		private static bool af = true;
		private static bool ta = false;

		/// <summary>
		/// One observation of a station by one device; which fields are filled depends on the
		/// writer.
		/// </summary>
		private class stations
		{
			public double Frequency;
			public string PS;
			/// <summary>
			/// Set only when the object is created; later updates of Strength or PI leave it as it
			/// was.
			/// </summary>
			public DateTime LastSeen = DateTime.Now;
			public ushort PI;
			public byte Strength;
			public bool Stereo;
		};

		/// <summary>
		/// PI → device → stations with that PI heard on that device; filled by the muted scanners
		/// and read by afHandler, both under a lock on the dictionary.
		/// </summary>
		private static Dictionary<ushort, Dictionary<FMRadioDevice, List<stations>>> stationList = new Dictionary<ushort,Dictionary<FMRadioDevice,List<stations>>>();
		/// <summary>
		/// Frequency → device → last observation; the scanners write it while probing the AF list,
		/// and Open, afHandler and the seek methods pick the device with the highest Strength from
		/// it.
		/// </summary>
		private static Dictionary<double, Dictionary<FMRadioDevice, stations>> freqList = new Dictionary<double, Dictionary<FMRadioDevice,stations>>();
		private static Thread afThread = null;

		/// <summary>
		/// The frequency the user wants to hear. The setters, the seeks, the tune steps and
		/// afHandler update it, and initialize seeds it from the first device.
		/// </summary>
		private static double frequency = 87.5;
		/// <summary>
		/// Set at the end of initialize on both success and failure, so waiting callers never hang
		/// once discovery has returned.
		/// </summary>
		private static bool initialized = false;

		/// <summary>
		/// Discovery runs on its own thread, so the first touch of the class does not block on
		/// hardware; public members that need devices poll initialized instead.
		/// </summary>
		static RalneTiaConnector()
		{
			try
			{
				Logger.Debug("Startup", "Starting RalneTiaConnector, starting init-thread");
				Thread iThread = new Thread(new ThreadStart(initialize));
				iThread.Start();
				
			}
			catch(Exception ex)
			{
				Logger.Debug("Startup", "Exception on creating thread:\n"+ex.ToString());
			}
		}

		/// <summary>
		/// Opens device numbers 1, 2, 3... until one fails, so devices must be numbered without
		/// gaps. With more than one device every device gets a scanner thread and AF is on; with
		/// one device AF is off. An exception here still sets "initialized", so Open, Close and
		/// Frequency go on with the devices found so far.
		/// </summary>
		static private void initialize()
		{
			try
			{
				Logger.Debug("Startup", "Initialize started");
				bool ret = false;
				FMRadioDevice frd;
				do
				{
					Logger.Debug("Startup", "Searching for device nr "+(radios.Count+1));
					frd = new FMRadioDevice();
					// Device numbers start at 1: with two devices found, the next try opens number
					// 3, and its failure ends the loop with the failed object dropped.
					ret = frd.OpenRadio(radios.Count+1);
					if(ret)
					{
						Logger.Debug("Startup","OpenRadio succeeded, found radio");
						radios.Add(frd);
					}
				}
				while(ret);

				// AF goes through the static setter, which starts the AF thread when true and
				// aborts it when false.
				if(radios.Count > 1)
				{
					AF = true;
					foreach(FMRadioDevice r in radios)
					{
						// a background thread, so the endless scan ends with the program
						new Thread(new ParameterizedThreadStart(BackgroundScanner)) { IsBackground = true }.Start(r);
					}
				}
				else
				{
					AF = false;
				}
				// Without a device, frequency keeps its default of 87.5.
				if(radios.Count > 0)
				{ 
					frequency = radios[0].GetCurrentFrequency();
				}
				Logger.Debug("Startup", "Startup suceeded, found "+radios.Count+" devices");
				initialized = true;
			}
			catch (Exception ex)
			{
				Logger.Debug("Startup", "Exception during startup:\n"+ex.ToString());
				// Devices opened before the exception stay in radios and are used normally.
				initialized = true;
			}
		}
		
		/// <summary>
		/// Endless loop, one per device, with two roles chosen every pass. While it is the playing
		/// device, it publishes its PI and AF list once a second. While muted, it probes the
		/// published AFs, then sweeps the band from 87.5 upward. Each wait and step checks
		/// radio.Mute, so a device chosen for playback leaves its scan at once.
		/// </summary>
		static private void BackgroundScanner(object oRadio)
		{
			try
			{
				FMRadioDevice radio = oRadio as FMRadioDevice;
				while(true)
				{
					Dictionary<double, stations> freqs = new Dictionary<double, stations>();
					Dictionary<ushort, List<stations>> pis = new Dictionary<ushort,List<stations>>();
					// The freqs and pis dictionaries are made anew each pass, so UpdateList's
					// writes into them last only one pass.
					if( radio == currentDevice )
					{
						Thread.Sleep(1000);
						if(radio.IsTuned)
							UpdateList(freqs, pis, radio);
						if(radio.RDSData.PIValid)
						{
							// Handing over the decoder's own AF list; the copy at the other branch
							// guards readers against its changes.
							afPI = radio.RDSData.PI;
							afList = radio.RDSData.AF;
						}
						else
						{
							// Without a valid PI, the current frequency is the only AF, so the
							// other devices measure the playing frequency itself.
							afPI = 0;
							afList = new List<double>();
							afList.Add(radio.GetCurrentFrequency());
						}					
					}
					else
					{
						Thread.Sleep(1000);
						// A copy, as the playing device's scanner replaces the list and its decoder
						// changes it meanwhile.
						double[] afs = afList !=null ? afList.ToArray() : new double[0];
						if(afs.Length > 0)
						{
							Logger.Debug("Scanner", "("+radio.DeviceNumber+") Someone else is playing, scanning his AF");
							// Stops early when the device is unmuted for playback; the loop
							// variable is the list index, not a frequency.
							for(int i = 0; i < afs.Length && radio.Mute; i++)
							{
								Logger.Debug("Scanner", "("+radio.DeviceNumber+") AF-Scanning "+afs[i]);
								radio.Tune(afs[i],false,false);
								if(radio.IsTuned)
								{
									Logger.Debug("Scanner", "("+radio.DeviceNumber+") Tuned, strength="+radio.RDSData.SignalStrength);
									lock(freqList)
									{
										// One entry per frequency and device; repeated probes
										// overwrite Strength, and the other fields stay at their
										// defaults.
										if(!freqList.ContainsKey(radio.GetCurrentFrequency()))
										{
											freqList[radio.GetCurrentFrequency()] = new Dictionary<FMRadioDevice,stations>();
										}
										if(!freqList[radio.GetCurrentFrequency()].ContainsKey(radio))
										{
											freqList[radio.GetCurrentFrequency()][radio] = new stations();
										}
										freqList[radio.GetCurrentFrequency()][radio].Strength = radio.RDSData.SignalStrength;
									}
									// PI matching runs only when the playing station has one; with
									// afPI 0, only the strength recorded above is kept.
									if(afPI !=0)
									{
										Logger.Debug("Scanner", "("+radio.DeviceNumber+") Waiting for PI="+afPI);
										int a = 0;
										// Waits at most 10 s, and stops early when the playing
										// station loses its PI, since afPI then goes back to 0.
										while(!radio.RDSData.PIValid && afPI != 0 && a < 10)
										{
											Thread.Sleep(1000);
											a++;
										}

										// Only a PI equal to the playing station's enters
										// stationList, so an AF used by another station is
										// ignored.
										if(radio.RDSData.PIValid && radio.RDSData.PI == afPI)
										{
											Logger.Debug("Scanner", "("+radio.DeviceNumber+") Found PI");
											lock(stationList)
											{
												if(!stationList.ContainsKey(afPI))
												{
													stationList[afPI] = new Dictionary<FMRadioDevice,List<stations>>();
												}
												
												if(!stationList[afPI].ContainsKey(radio))
												{
													stationList[afPI][radio] = new List<stations>();
												}
													


												bool exists=false;
												// Reuses a as the index; an entry for the same
												// frequency is updated, so each device lists a
												// frequency at most once per PI.
												for(a = 0; a < stationList[afPI][radio].Count; a++)
												{
													if(stationList[afPI][radio][a].Frequency == radio.GetCurrentFrequency())
													{
														stationList[afPI][radio][a].Strength = radio.RDSData.SignalStrength;
														stationList[afPI][radio][a].PI = afPI;
														exists = true;
														break;
													}
												}
												if(!exists)
												{
													stations s = new stations();
													s.Frequency = radio.GetCurrentFrequency();
													s.PI = afPI;
													s.PS = radio.RDSData.PSName;
													s.Stereo = radio.RDSData.Stereo;
													s.Strength = radio.RDSData.SignalStrength;
													stationList[afPI][radio].Add(s);
												}
											}

										}
									}
								}
							}
						}
						Logger.Debug("Scanner", "("+radio.DeviceNumber+") Scan to 87.5");
						// Only a muted device sweeps; the playing one keeps its frequency.
						if(radio.Mute)
							radio.Tune(87.5, false, false);

						if(radio.Mute && !radio.IsTuned)
							radio.Seek(true, true, false);
						// Starts below 87.5 so the first found station passes the check. A seek
						// that wraps back to a lower or equal frequency ends the sweep. For
						// example, the sweep runs 88.1 → 94.3 → 104.9, then 88.1 again, and stops.
						double old = 87.0;
						while(radio.Mute && radio.IsTuned && radio.GetCurrentFrequency() > old)
						{
							old = radio.GetCurrentFrequency();
							// Look for PI and update AF
							int i = 0;
							// Waits up to 30 s for a PI, then up to 60 s for a PS name, so one
							// station can hold the sweep for 90 s.
							while(radio.Mute && !radio.RDSData.PIValid && i++ < 30)
								Thread.Sleep(1000);
							if(radio.RDSData.PIValid)
							{
								i = 0;
								while(radio.Mute && !radio.RDSData.PSValid && i++ < 60)
									Thread.Sleep(1000);
							}
							if(radio.Mute && radio.IsTuned)
							{
								Logger.Debug("Scanner", "("+radio.DeviceNumber+") Found station at "+radio.RDSData.CurrentStation+", Name "+radio.RDSData.PSName);
								UpdateList(freqs, pis, radio);
							}
							// Seek is called only while muted; a failed seek also ends the sweep.
							if(!radio.Mute || !radio.Seek(true, true, false))
								break;
						}
						// A device unmuted during its sweep is put back on the wanted frequency.
						if(!radio.Mute && radio.RDSData.CurrentStation != frequency)
						{
							radio.Tune(frequency, false, false);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Logger.Debug("Scanner", "Exception in Scanner:\n"+ex.ToString());
			}
		}
		
		/// <summary>
		/// The freqList parameter hides the static field of the same name, so these writes go to
		/// the caller's dictionary. Only stationNames is shared state here, and it changes only
		/// when both PI and PS are valid.
		/// </summary>
		static private void UpdateList(Dictionary<double, stations> freqList, Dictionary<ushort, List<stations>> piList, FMRadioDevice radio)
		{
			try
			{
				double freq = radio.GetCurrentFrequency();
			
				stations st = new stations();
				st.Frequency = freq;
				if(radio.RDSData.PIValid)
					st.PI = radio.RDSData.PI;
				st.PS = radio.RDSData.PSName;
				st.Strength = radio.RDSData.SignalStrength;
				st.Stereo = radio.RDSData.Stereo;
				// The newest observation per frequency replaces the older one, while piList
				// gathers every observation for a PI.
				freqList[freq] = st;
				if(radio.RDSData.PIValid)
				{
					if(!piList.ContainsKey(st.PI))
						piList[st.PI] = new List<stations>();
					piList[st.PI].Add(st);
				}
				if(radio.RDSData.PSValid && radio.RDSData.PIValid)
				{
					lock(stationNames)
						stationNames[radio.RDSData.PI] = radio.RDSData.PSName;
				}
			}
			catch(Exception ex)
			{
				Logger.Debug("Scanner", "("+radio.DeviceNumber+") Exception in UpdateList:\n"+ex.ToString());
			}
		}

		/// <summary>
		/// Runs while af is true and exits when the AF setter aborts it. Each round first waits 60
		/// s, so restarting the thread also restarts that wait.
		/// </summary>
		static private void afHandler()
		{
			while(af)
			{
				try
				{
					Thread.Sleep(60000);
					if(currentDevice != null)
					{
						// With one device, better reception means retuning the same device to
						// another frequency.
						if(radios.Count == 1)
						{
							Logger.Debug("AF", "1 Radio only");
							byte freqStrength = currentDevice.RDSData.SignalStrength;
							Logger.Debug("AF", "Reference-Strength is "+freqStrength);
							// Acts only below 30, when a PI is there to check candidates against;
							// freqStrength is the value to beat.
							if(currentDevice.RDSData.PIValid && freqStrength < 30)
							{
								// Searches for a station that is AF-supported and has the same ID	
								ushort pi = currentDevice.RDSData.PI;
								double freq = currentDevice.RDSData.CurrentStation;
								Logger.Debug("AF","PI is "+pi.ToString("X4")+", freq is "+freq);
							
								List<double> frequencies = null;

								// The per-frequency list comes first; the global list is used when
								// that list is absent or empty, which includes after its clearing
								// at the end of a failed round.
								if(currentDevice.RDSData.AFbyFreq.ContainsKey(freq) && currentDevice.RDSData.AFbyFreq[freq].Count > 0)
								{
									frequencies = currentDevice.RDSData.AFbyFreq[freq];
									Logger.Debug("AF","Choosing list by Freq: "+frequencies.Count);
								}
								else
								{
									frequencies = currentDevice.RDSData.AF;
									Logger.Debug("AF","Choosing global list: "+frequencies.Count);
								}

								foreach(double f in frequencies)
								{
									if(freq == f)
										continue;
									Logger.Debug("AF","Checking freq "+f);
									// Muted while probing, so candidates are not heard; it is
									// unmuted again after each candidate.
									currentDevice.Mute = true;
									if(currentDevice.Tune(f, false, true))
									{
										if(currentDevice.RDSData.AFStrength > freqStrength)
										{
											Logger.Debug("AF", "Tune successful, strength is "+currentDevice.RDSData.AFStrength);
											int i = 0;
											Thread.Sleep(100);
											// PIUnvalidated is zeroed so that only a PI decoded on
											// this candidate counts; the wait lasts about 1.1 s
											// (100 ms, then up to 10 × 100 ms).
											currentDevice.RDSData.PIUnvalidated = 0;
											while(currentDevice.RDSData.PIUnvalidated == 0 && i < 10)
											{
												Thread.Sleep(100);
												i++;
											}
											Logger.Debug("AF","Scanned, i is "+i);
											// A match makes this candidate the best. For example,
											// at 25 on 98.0: a 101.2 at 35 with the same PI
											// becomes the best and the search goes on, and a 95.1
											// at 45 then ends it.
											if(currentDevice.RDSData.PIUnvalidated != 0 && currentDevice.RDSData.PIUnvalidated == pi)
											{
												Logger.Debug("AF","PI is valid");
												freq = f;
												freqStrength = currentDevice.RDSData.AFStrength;
												if(freqStrength >= 40)
												{
													Logger.Debug("AF", "Strength is high enough");
													break;
												}
											}
											else
											{
												Logger.Debug("AF","PI does not match: "+currentDevice.RDSData.PIUnvalidated.ToString("X4")+","+i);
											}
										}
									}
									// After each candidate, it returns to the best frequency so
									// far and plays it for 2 s, so probing gives only short gaps.
									currentDevice.Tune(freq, false, false);
									currentDevice.Mute = false;
									Thread.Sleep(2000);
								}
								Logger.Debug("AF","Finished scan, tuning to "+freq);
								currentDevice.Tune(freq, true, false);
								currentDevice.Mute = false;
								// Frequency unchanged means no candidate won, so that
								// per-frequency list is emptied and the next round falls back to
								// the global AF list.
								if(frequency == freq && currentDevice.RDSData.AFbyFreq.ContainsKey(freq))
								{
									Logger.Debug("AF", "Scanned freq-List without success, clearing");
									currentDevice.RDSData.AFbyFreq[freq].Clear();
								}
								else
								{
									frequency = freq;
								}
							}
						}
						else
						{		
							// With several devices, the muted devices' measurements decide and the
							// playing device is never retuned here.
							double freq = currentDevice.GetCurrentFrequency();
							ushort pi = currentDevice.RDSData.PI;
							// The choice by PI comes first; the choice by frequency is used only
							// when the PI is 0 or unknown to stationList.
							if(pi!=0 && stationList.ContainsKey(pi))
							{			
								int strength = 0;
								// This local hides the static "frequency"; the chosen AF is stored
								// there when playback switches.
								double frequency = 0;
								FMRadioDevice fmrd=null;
								// the scanners add to the list meanwhile
								lock(stationList)
								foreach(FMRadioDevice r in stationList[pi].Keys)
								{
									foreach(stations s in stationList[pi][r])
									{
										if(s.Strength > strength)
										{
											strength = s.Strength;
											frequency = s.Frequency;
											fmrd = r;
										}
									}
								}
								// Switching happens only when the best entry is on another device.
								// The new device is tuned and unmuted before the old one is muted,
								// so the audio overlaps instead of breaking.
								if(fmrd != currentDevice)
								{
									Logger.Debug("AF", "Found new station according to PI, old: ("+currentDevice.DeviceNumber+")"+freq+", new: ("+fmrd.DeviceNumber+")"+frequency);
									fmrd.Tune(frequency, true, false);
									fmrd.Mute = false;
									fmrd.Tune(frequency, false, false);
									currentDevice.Mute = true;
									currentDevice = fmrd;
									RalneTiaConnector.frequency = frequency;
								}
							}
							else
							{
								// Compares only the signal strengths recorded for the current
								// frequency on each device; the frequency itself stays.
								if(freqList.ContainsKey(freq))
								{
									Logger.Debug("AF", "Found freq "+freqList[freq].Count+" times");

									int strength = 0;
									FMRadioDevice fmrd=null;
									// the scanners add to the map meanwhile
									lock(freqList)
									foreach(FMRadioDevice r in freqList[freq].Keys)
									{
										if(freqList[freq][r].Strength > strength)
										{
											strength = freqList[freq][r].Strength;
											fmrd = r;
										}
									}
									if(fmrd != currentDevice)
									{
										Logger.Debug("AF", "Found new station according to freq, old: ("+currentDevice.DeviceNumber+")"+freq+", new: ("+fmrd.DeviceNumber+")"+freq);
										fmrd.Tune(freq, true, false);
										fmrd.Mute = false;
										fmrd.Tune(freq, false, false);
										currentDevice.Mute = true;
										currentDevice = fmrd;
									}
								}
								
							}
						
						}
					}
				}
				catch(Exception ex)
				{
					Logger.Debug("AF", "Exception in AF-Thread:\n"+ex.ToString());

				}
			}
		}

		#region IRalneTiaConnector Members

		/// <summary>
		/// A second Open while a device plays does nothing. Otherwise it waits for discovery and
		/// plays on the device that measured the wanted frequency strongest, or else on the first
		/// device.
		/// </summary>
		public void Open()
		{			
			Logger.Debug("Open", "Open called");
			try
			{
				if(currentDevice != null)
				{
					Logger.Debug("Open", "Already open, returning");
					return;
				}

				// Busy-waits in 1 s steps until discovery has ended.
				while(!initialized)
					Thread.Sleep(1000);

				// The choice is made only from strengths that the scanners recorded for exactly
				// this frequency.
				if(freqList.ContainsKey(frequency))
				{
					byte s = 0;

					foreach (FMRadioDevice r in freqList[frequency].Keys)
					{				
						if( freqList[frequency][r].Strength > s)
						{
							currentDevice = r;
							s = freqList[frequency][r].Strength;
						}
					}
				}
				else if(radios.Count > 0)
				{
					currentDevice = radios[0];
				}
				else
				{
					Logger.Debug("Open", "No devices available, returning");
					return;
				}

				// Every device is started by Play; only currentDevice gets unmuted.
				currentDevice.ReInit();
				Play();
				if(currentDevice != null)
				{
					currentDevice.Tune(frequency, true, false);
					currentDevice.Mute = false;
					Logger.Debug("Open", "("+currentDevice.DeviceNumber+") Open suceeded");
					// Reapplies the stored AF setting, which restarts the AF thread that Close
					// aborted.
					AutoFrequency = af;
				}
				else
				{
					Logger.Debug("Open", "Found no device :-(");
				}
			}
			catch(Exception ex)
			{
				Logger.Debug("Open", "Exception on open:\n"+ex.ToString());
			}
		}

		/// <summary>
		/// The static maps and the scanner threads remain; only playback and the AF thread end.
		/// Once currentDevice is null, every scanner takes the muted role.
		/// </summary>
		public void Close()
		{
			Logger.Debug("Close", "Close called");
			try
			{
				while(!initialized)
					Thread.Sleep(1000);			

				// The thread is aborted and forgotten, so the AF setter starts it again on the next
				// Open.
				if(afThread !=null)
				{
					afThread.Abort();
					afThread = null;
				}

				// With the list emptied, the muted scanners skip AF probing and only sweep until a
				// device plays again.
				afList = new List<double>();

				if(currentDevice != null)
				{
					currentDevice.Mute = true;

					Logger.Debug("Close", "("+currentDevice.DeviceNumber+") Close succeeded");
					currentDevice = null;
				}
				else
				{
					Logger.Debug("Close", "Close succeeded... as there was nothing to close ;-)");
				}
				// Pause runs after currentDevice is cleared and applies to every device.
				Pause();
			}
			catch(Exception ex)
			{
				Logger.Debug("Close", "Exception on close:\n"+ex.ToString());
			}
		}

		/// <summary>
		/// The getter returns the wanted frequency, which can differ from the tuned one while a
		/// switch is under way.
		/// </summary>
		public double Frequency
		{
			get
			{
				return frequency;
			}
			set
			{
				try
				{
					while(!initialized)
						Thread.Sleep(1000);			

					frequency = value;
					if(currentDevice != null)
					{						
						// Turning AutoFrequency off and back on aborts the AF thread and starts a
						// new one, so the next AF round is again 60 s away.
						bool backup = AutoFrequency;
						AutoFrequency = false;
						currentDevice.Tune(value, true, false);
						AutoFrequency = backup;
					}
				}
				catch(Exception ex)
				{
					Logger.Debug("Frequency", "Exception on Frequency_Set:\n"+ex.ToString());
				}
			}

		}

		public int Balance
		{
			get
			{
				return 0;
			}
			set
			{
				//Not supported by the device AFAIK 
				
			}
		}

		/// <summary>
		/// The getter reports 100 while closed or on error; the setter applies the volume to every
		/// device, so a device switch keeps the level.
		/// </summary>
		public byte Volume
		{
			get
			{
				try
				{
					if(currentDevice != null)
						return currentDevice.Volume;					
					return 100;
				}
				catch(Exception ex)
				{
					Logger.Debug("Volume", "Exception on Volume_Get:\n"+ex.ToString());
					return 100;
				}
			}
			set
			{
				try
				{
					foreach(FMRadioDevice r in radios)
						r.Volume = value;
				}
				catch(Exception ex)
				{
					Logger.Debug("Volume", "Exception on Volume_Set:\n"+ex.ToString());
				}
			}
		}

		/// <summary>
		/// A valid PS is cached per PI, and the cached name is returned whenever the current PI is
		/// known, so the name survives brief PS dropouts.
		/// </summary>
		public string StationName
		{
			get
			{
				try
				{
					if(currentDevice != null)
					{
						lock(stationNames)
						{
							// The name is stored even when PI is 0, under the key 0; that key is
							// never returned because of the check below.
							if(currentDevice.RDSData.PSValid)
								stationNames[currentDevice.RDSData.PI] = currentDevice.RDSData.PSName;
							if(currentDevice.RDSData.PI != 0 && stationNames.ContainsKey(currentDevice.RDSData.PI))
								return stationNames[currentDevice.RDSData.PI];
							else
								return currentDevice.RDSData.PSName; 
						}
					}
					else
						return "NOT OPEN";
				}
				catch(Exception ex)
				{
					Logger.Debug("StationName", "Exception on StationName_Get:\n"+ex.ToString());
					return "";
				}
			}
		}

		/// <summary>
		/// Returns the current device's RDS text, or "NOT OPEN" while closed.
		/// </summary>
		public string StationText
		{
			get
			{
				try
				{
					if(currentDevice != null)
						return currentDevice.RDSData.RDSText;
					else
						return "NOT OPEN";
				}
				catch(Exception ex)
				{
					Logger.Debug("StationText", "Exception on StationText_Get:\n"+ex.ToString());
					return "";
				}
			}
		}

		/// <summary>
		/// Values above PTYs.Length are shown as the plain number instead of a label.
		/// </summary>
		public string StationPTY
		{
			get
			{
				try
				{
					
					if(currentDevice != null)
					{
						if(currentDevice.RDSData.PTY > PTYs.Length)
							return currentDevice.RDSData.PTY.ToString();
						else
							return PTYs[currentDevice.RDSData.PTY];
					}
					else
						return "";
				}
				catch(Exception ex)
				{
					Logger.Debug("StationPTY", "Exception on StationPTY_Get:\n"+ex.ToString());
					return "";
				}
			}
		}

		/// <summary>
		/// Four hex digits, so a PI of 0 reads "0000".
		/// </summary>
		public string StationPI
		{
			get
			{
				try
				{
					
					if(currentDevice != null)
						return currentDevice.RDSData.PI.ToString("X4");
					else
						return "";
				}
				catch(Exception ex)
				{
					Logger.Debug("StationPI", "Exception on StationPI_Get:\n"+ex.ToString());
					return "";
				}
			}
		}

		public bool Stereo
		{
			get
			{
				try
				{
					if(currentDevice != null)
						return currentDevice.RDSData.Stereo;
					else
						return false;
				}
				catch(Exception ex)
				{
					Logger.Debug("Stereo", "Exeception on Stereo_Get:\n"+ex.ToString());
					return true;
				}
			}
			// Forced mono is set on every device, so a device switch keeps the setting.
			set
			{
				foreach(FMRadioDevice r in radios)
					r.ForceMono = !value;
			}

		}

		/// <summary>
		/// Only stored and returned; no other code in this class reads ta.
		/// </summary>
		public bool TrafficAnnouncements
		{
			get
			{
				return ta;
			}
			set
			{
				ta = value;
			}
		}

		public bool TrafficProgram
		{
			get
			{
				try
				{
					if(currentDevice != null)
					{
						return currentDevice.RDSData.TP;
					}
					else
						return false;
				}
				catch(Exception ex)
				{
					Logger.Debug("TP", "Exception on TrafficProgram_get:\n"+ex.ToString());
					return false;
				}
			}
		}

		/// <summary>
		/// While closed, it reports any device that has both TA and TP set.
		/// </summary>
		public bool TrafficAnnouncementRunning
		{
			get
			{
				if(currentDevice != null)
				{
					return currentDevice.RDSData.TA && currentDevice.RDSData.TP;
				}
				else
				{
					foreach(FMRadioDevice r in radios)
					{
						if(r.RDSData.TA && r.RDSData.TP)
							return true;
					}
					return false;
				}
			}

		}
		
		public bool AutoFrequency
		{
			get
			{
				return af;
			}
			set
			{
				AF = value;
			}
		}

		/// <summary>
		/// Write-only switch shared by initialize and AutoFrequency; it keeps at most one AF
		/// thread, since it starts one only when none is stored.
		/// </summary>
		static private bool AF
		{
			set
			{
				af = value;
				if(af)
				{
					if(afThread == null)
					{
						afThread = new Thread(new ThreadStart(afHandler));
						afThread.IsBackground = true;
						afThread.Start();
					}
				}
				else
				{
					if(afThread != null)
					{
						afThread.Abort();
						afThread = null;
					}
				}
			}
		}

		/// <summary>
		/// The getter returns a fixed value and the setter discards its input.
		/// </summary>
		public double BackgroundFrequency
		{
			get
			{
				return 123.4;
			}
			set
			{
				
			}
		}

		/// <summary>
		/// Returns -1 while closed and 0 after an exception, so callers can tell the cases apart.
		/// </summary>
		public int SignalStrength
		{
			get
			{
				try
				{
					if(currentDevice != null)
					{
						return currentDevice.RDSData.SignalStrength;
					}
					else
						return -1;
				}
				catch(Exception ex)
				{
					Logger.Debug("Strength", "Exceptionon SignalStrength_Get:\n"+ex.ToString());
					return 0;
				}
			}
		}

		/// <summary>
		/// It compares the hardware seek with sf, the next known frequency in freqList. If the seek
		/// landed past sf, it switches playback to the device that heard sf strongest. For example,
		/// from 95.0 with 96.5 known, a seek that lands on 99.0 switches to 96.5.
		/// </summary>
		public void SeekForward()
		{
			try
			{
				if(currentDevice != null)
				{
					Logger.Debug("Seek+", "("+currentDevice.DeviceNumber+") SeekForward from "+frequency);
					// Keys of the static map, so only frequencies that the muted scanners probed
					// appear here.
					List<double> ls = new List<double>(freqList.Keys);
					ls.Sort();
					Logger.Debug("Seek+", "("+currentDevice.DeviceNumber+") Sorted "+ls.Count+" known frequencies");
					int j = 0;
					while(j < ls.Count && ls[j] <= currentDevice.RDSData.CurrentStation)
					{
						j++;
					}					
					// Above the current station, the lowest known frequency comes next; past the
					// top it wraps to the smallest key, and with no keys it is 108.
					double sf = 108;
					if(j < ls.Count && ls[j] > currentDevice.RDSData.CurrentStation)
						sf = ls[j];
					else if(ls.Count > 0)
						sf = ls[0];

					Logger.Debug("Seek+", "("+currentDevice.DeviceNumber+") Next freq according to list is "+sf);

					bool backup = AutoFrequency;
					AutoFrequency = false;
					currentDevice.Seek(true, true, true);
					AutoFrequency = backup;

					Logger.Debug("Seek+", "("+currentDevice.DeviceNumber+") Radio found "+currentDevice.GetCurrentFrequency()+" as next freq");
					bool missedSomething = false;
					// The first two cases detect a seek that skipped over sf; the third covers
					// both the list and the seek wrapping, with the seek landing beyond sf.
					if( currentDevice.GetCurrentFrequency() < sf  &&
						currentDevice.GetCurrentFrequency() < frequency &&
						sf > frequency )
					{
						//Seek missed some, switch to next device
						missedSomething = true;
					}
					else if(	currentDevice.GetCurrentFrequency() > sf && 
						currentDevice.GetCurrentFrequency() > frequency && 
						sf > frequency )
					{
						// Seek missed some, switch to next device
						missedSomething = true;
					}
					else if(currentDevice.GetCurrentFrequency() > sf && currentDevice.GetCurrentFrequency() < frequency && sf < frequency)
					{
						// Reached end
						missedSomething = true;
					}
					// Only a scanned frequency has a device to switch to; otherwise what the seek
					// found stays.
					if(missedSomething && freqList.ContainsKey(sf))
					{
						Logger.Debug("Seek+", "("+currentDevice.DeviceNumber+") Radio missed some, switching");
						Pause();
						currentDevice.Mute = true;
						byte strength = 0;
						foreach( FMRadioDevice r2 in freqList[sf].Keys)					
						{
							if( freqList[sf][r2].Strength > strength)
							{
								currentDevice = r2;
								strength = freqList[sf][r2].Strength;
							}
						}
						currentDevice.Mute = false;
						// The property setter tunes the newly chosen currentDevice, with AF held
						// off during the tune.
						Frequency = sf;
						Play();
					}
					// Whichever path ran, frequency ends up as what the playing device is tuned
					// to.
					frequency = currentDevice.GetCurrentFrequency();
					Logger.Debug("Seek+", "("+currentDevice.DeviceNumber+") New freq is "+frequency);
				}
				else
				{
					Logger.Debug("Seek+", "No device open");
				}
			}
			catch(Exception ex)
			{
				Logger.Debug("Seek+", "Exception on SeekForward:\n"+ex.ToString());
			}
		}

		/// <summary>
		/// Mirror of SeekForward downward. sf is the next known frequency below the current
		/// station; it wraps to the highest key and defaults to 87.5 with no keys. The three cases
		/// flip accordingly.
		/// </summary>
		public void SeekBackward()
		{
			try
			{
				if(currentDevice != null)
				{
					Logger.Debug("Seek-", "("+currentDevice.DeviceNumber+") SeekBackward from "+frequency);

					List<double> ls = new List<double>(freqList.Keys);
					ls.Sort();
					ls.Reverse();
					Logger.Debug("Seek-", "("+currentDevice.DeviceNumber+") Sorted "+ls.Count+" known frequencies");
					int j = 0;
					while(j < ls.Count && ls[j] >= currentDevice.RDSData.CurrentStation)
					{
						j++;
					}

					// For example, with keys 91.0, 96.5 and 102.3 and the current station at 96.5,
					// the reversed walk stops at 91.0.
					double sf = 87.5;
					if(j < ls.Count && ls[j] < currentDevice.RDSData.CurrentStation)
						sf = ls[j];
					else if(ls.Count > 0)
						sf = ls[0];
					Logger.Debug("Seek-", "("+currentDevice.DeviceNumber+") Next freq according to list is "+sf);

					bool backup = AutoFrequency;
					AutoFrequency = false;

					currentDevice.Seek(false, true, true);
	
					AutoFrequency = backup;

					Logger.Debug("Seek-", "("+currentDevice.DeviceNumber+") Radio found "+currentDevice.GetCurrentFrequency()+" as next freq");
					bool missedSomething = false;
					// For example, from 96.5 with sf 91.0, a seek that lands on 89.0 is below
					// both, so playback switches to the device that heard 91.0 strongest.
					if( currentDevice.GetCurrentFrequency() > sf  &&
						currentDevice.GetCurrentFrequency() > frequency &&
						sf < frequency )
					{
						//Seek missed some, switch to next device
						missedSomething = true;
					}
					else if(	currentDevice.GetCurrentFrequency() < sf && 
						currentDevice.GetCurrentFrequency() < frequency && 
						sf < frequency )
					{
						// Seek missed some, switch to next device
						missedSomething = true;
					}
					else if(currentDevice.GetCurrentFrequency() < sf && currentDevice.GetCurrentFrequency() > frequency && sf > frequency)
					{
						// Reached end
						missedSomething = true;
					}
					if(missedSomething && freqList.ContainsKey(sf))
					{
						Logger.Debug("Seek-", "("+currentDevice.DeviceNumber+") Radio missed some, switching");
						Pause();
						currentDevice.Mute = true;
						byte strength = 0;
						foreach( FMRadioDevice r2 in freqList[sf].Keys)					
						{
							if( freqList[sf][r2].Strength > strength)
							{
								currentDevice = r2;
								strength = freqList[sf][r2].Strength;
							}
						}
						currentDevice.Mute = false;
						Frequency = sf;
						Play();
					}
					frequency = currentDevice.GetCurrentFrequency();
					Logger.Debug("Seek-", "("+currentDevice.DeviceNumber+") New freq is "+frequency);
				}
				else
				{
					Logger.Debug("Seek-", "No device open");
				}
			}
			catch(Exception ex)
			{
				Logger.Debug("Seek-", "Exception on SeekForward:\n"+ex.ToString());
			}
		}

		/// <summary>
		/// Steps the playing device up one tuning step with AF held off, then takes the tuned
		/// frequency as the wanted one.
		/// </summary>
		public void TuneUp()
		{
			try
			{
				if(currentDevice != null)
				{
					
					bool backup = AutoFrequency;
					AutoFrequency = false;
					// Tune(bool) is the stepping overload, unlike Tune(double, ...) used
					// elsewhere; true steps up and false steps down.
					currentDevice.Tune(true);
					AutoFrequency = backup;
					frequency = currentDevice.GetCurrentFrequency();

				}
				else
				{
					Logger.Debug("TuneUp", "No device open");
				}
			}
			catch(Exception ex)
			{
				Logger.Debug("Tune+", "Exception on TuneUp:\n"+ex.ToString());
			}
		}

		public void TuneDown()
		{
			try
			{
				if(currentDevice != null)
				{
					
					bool backup = AutoFrequency;
					AutoFrequency = false;
					currentDevice.Tune(false);
					AutoFrequency = backup;
					frequency = currentDevice.GetCurrentFrequency();

				}
				else
				{
					Logger.Debug("Tune-", "No device open");
				}
			}
			catch(Exception ex)
			{
				Logger.Debug("Tune-", "Exception on TuneDown:\n"+ex.ToString());
			}
		}


		#endregion
		
		/// <summary>
		/// Starts every device, not only the playing one, so a later device switch needs only mute
		/// changes.
		/// </summary>
		void Play()
		{
			Logger.Debug("Play", "Starting all devices");
			foreach(FMRadioDevice r in radios)
			{
				r.Play();
			}
		}

		/// <summary>
		/// Pauses every device; Close calls it after muting and clearing currentDevice.
		/// </summary>
		void Pause()
		{
			Logger.Debug("Pause", "Pausing all devices");
			foreach(FMRadioDevice r in radios)
			{
				r.Pause();
			}
		}

		#region IDisposable Members

		/// <summary>
		/// Closes every device but leaves the static lists and threads as they are; instances share
		/// the devices, so disposing one affects all.
		/// </summary>
		public void Dispose()
		{
			foreach(FMRadioDevice r in radios)
			{
				r.CloseRadio();
			}
		}

		#endregion
	}
}
