using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using RalneTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The jobs of FMRadioDevice on the stand-in stick, as the connector calls them. Under Mono
/// OpenRadio stops at the DirectShow graph and returns false after its HID part has run, and
/// releases the stick; the tests then take the stick up again with the device's own HID steps.
/// </summary>
public class FMRadioDeviceTests : IDisposable
{
	private List<FMRadioDevice> devices = new List<FMRadioDevice>();

	/// <summary>
	/// Plugs in the sticks of a band file and opens a device on the next free one; once OpenRadio
	/// has released it, takes that stick up again and starts the RDS thread.
	/// </summary>
	private FMRadioDevice Open(string band, int deviceNumber = 1)
	{
		FMRadioDevice device = Plug(band);
		Assert.False(device.OpenRadio(deviceNumber));
		BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
		if ((bool) typeof(FMRadioDevice).GetMethod("OpenFMRadioData", flags).Invoke(device, new object[] { false }))
		{
			Thread rds = new Thread((ThreadStart) Delegate.CreateDelegate(typeof(ThreadStart), device, "rdsProcessing"));
			typeof(FMRadioDevice).GetField("rdsThread", flags).SetValue(device, rds);
			rds.Start();
		}
		return device;
	}

	/// <summary>
	/// Plugs in the sticks of a band file and makes a device.
	/// </summary>
	private FMRadioDevice Plug(string band)
	{
		string path = Path.Combine(Path.GetTempPath(), "fmradio-test-band.txt");
		File.WriteAllText(path, band);
		Environment.SetEnvironmentVariable("FMRADIO_STANDIN", path);
		FMRadioDevice device = new FMRadioDevice();
		devices.Add(device);
		return device;
	}

	private static void WaitFor(Func<bool> condition)
	{
		// the RDS thread sleeps 5 s before its first read
		DateTime end = DateTime.Now.AddSeconds(15);
		while (!condition() && DateTime.Now < end)
			Thread.Sleep(50);
		Assert.True(condition());
	}

	public void Dispose()
	{
		foreach (FMRadioDevice device in devices)
			device.CloseRadio();
	}

	[Fact]
	public void OpenAndTune()
	{
		// a failed open releases the stick, so the next device finds it
		Assert.False(Plug("95.3|40|1|||0|0||").OpenRadio(1));
		FMRadioDevice radio = Open("95.3|40|1|||0|0||");
		Assert.NotEqual(0.0, radio.GetCurrentFrequency());

		Assert.True(radio.Tune(95.3, false, false));
		Assert.Equal(95.3, radio.GetCurrentFrequency());
		Assert.True(radio.IsTuned);

		Assert.True(radio.Tune(96.0, false, false));
		Assert.Equal(96.0, radio.GetCurrentFrequency());
		Assert.False(radio.IsTuned);

		Assert.False(radio.Tune(108.5, false, false));
		Assert.False(radio.Tune(80.0, false, false));
		Assert.Equal(96.0, radio.GetCurrentFrequency());
	}

	[Fact]
	public void StepOneChannelAndWrapAtTheTop()
	{
		FMRadioDevice radio = Open("");
		radio.Tune(100.0, false, false);
		Assert.True(radio.Tune(true));
		Assert.Equal(100.1, radio.GetCurrentFrequency());
		Assert.True(radio.Tune(false));
		Assert.Equal(100.0, radio.GetCurrentFrequency());

		radio.Tune(108.0, false, false);
		Assert.True(radio.Tune(true));
		Assert.Equal(87.5, radio.GetCurrentFrequency());
	}

	[Fact]
	public void SeekSkipsWeakStationsAndWraps()
	{
		FMRadioDevice radio = Open("90.0|40|1\n93.0|10|1\n95.0|40|1\n105.0|40|1");
		radio.Tune(91.0, false, false);
		Assert.True(radio.Seek(true, true, false));
		Assert.Equal(95.0, radio.GetCurrentFrequency());
		Assert.True(radio.IsTuned);
		radio.Seek(true, true, false);
		Assert.Equal(105.0, radio.GetCurrentFrequency());
		radio.Seek(true, true, false);
		Assert.Equal(90.0, radio.GetCurrentFrequency());
		radio.Seek(false, true, false);
		Assert.Equal(105.0, radio.GetCurrentFrequency());
	}

	[Fact]
	public void RDSOfTheTunedStation()
	{
		FMRadioDevice radio = Open("95.3|45|1|D3C1|10|1|1|97.1,99.5|RDS TEST|Hello there\n101.0|33|0|||0|0||");
		radio.Tune(95.3, false, false);
		RDSData rds = radio.RDSData;
		WaitFor(() => rds.PSValid && rds.RDSText == "Hello there" && rds.AF.Count == 2);
		Assert.Equal("RDS TEST", rds.PSName);
		Assert.True(rds.PIValid);
		Assert.Equal(0xD3C1, rds.PI);
		Assert.Equal(10, rds.PTY);
		Assert.True(rds.TP);
		Assert.True(rds.TA);
		Assert.Equal("Hello there", rds.RDSText);
		Assert.Equal(new List<double> { 97.1, 99.5 }, rds.AF);
		Assert.Equal(45, rds.SignalStrength);
		Assert.True(rds.Stereo);

		radio.Tune(101.0, false, false);
		Thread.Sleep(500);
		Assert.False(rds.PSValid);
		Assert.False(rds.PIValid);
		Assert.Equal(0, rds.PIUnvalidated);
		Assert.Equal("", rds.RDSText);
		Assert.Empty(rds.AF);
		Assert.False(rds.TP);
		Assert.False(rds.TA);
		Assert.Equal(33, rds.SignalStrength);
		Assert.False(rds.Stereo);
	}

	[Fact]
	public void ForceMonoWhilePlaying()
	{
		FMRadioDevice radio = Open("95.3|40|1|||0|0||");
		radio.Tune(95.3, false, false);
		radio.Mute = false;
		WaitFor(() => radio.RDSData.Stereo);
		radio.ForceMono = true;
		WaitFor(() => !radio.RDSData.Stereo);
		radio.ForceMono = false;
		WaitFor(() => radio.RDSData.Stereo);
	}

	[Fact]
	public void TheStickKeepsTheStation()
	{
		FMRadioDevice first = Open("98.6|40|1|||0|0||");
		Assert.True(first.Tune(98.6, true, false));
		first.CloseRadio();

		FMRadioDevice second = Open("98.6|40|1|||0|0||");
		Assert.Equal(98.6, second.GetCurrentFrequency());
	}

	[Fact]
	public void EachDeviceTakesItsOwnStick()
	{
		string band = "radios|2\n95.3|40|1\n97.1|40|1";
		FMRadioDevice first = Open(band, 1);
		FMRadioDevice second = Open(band, 2);
		Assert.NotEqual(0.0, second.GetCurrentFrequency());
		first.Tune(95.3, false, false);
		second.Tune(97.1, false, false);
		Assert.Equal(95.3, first.GetCurrentFrequency());
		Assert.Equal(97.1, second.GetCurrentFrequency());
		Assert.True(first.IsTuned && second.IsTuned);

		FMRadioDevice third = Open(band, 3);
		Assert.Equal(0.0, third.GetCurrentFrequency());
	}
}
