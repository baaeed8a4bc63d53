// Stand-in for the DirectX.Capture library's list of DirectShow audio capture devices: it lists
// the sound device of each stand-in stick that is plugged in, under the name that such a stick's
// sound device has on Windows.
using System;
using System.Collections.Generic;

namespace DirectX.Capture
{
	public class Filter
	{
		public string Name;
		public string MonikerString;

		public Filter(string name, string monikerString)
		{
			Name = name;
			MonikerString = monikerString;
		}
	}

	public class Filters
	{
		public List<Filter> AudioInputDevices = new List<Filter>();

		public Filters()
		{
			for (int i = 0; i < ManagedHID.RadioStick.Plugged(); i++)
			{
				AudioInputDevices.Add(new Filter("FM Radio",
					@"@device:cm:{33D9A762-90C8-11D0-BD43-00A0C911CE86}\FM Radio " + (i + 1)));
			}
		}
	}
}
