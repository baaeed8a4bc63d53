using System;
using RalneTia;
using Xunit;

public class ConnectorTests
{
	[Fact]
	public void WithoutAStickNothingOpens()
	{
		// the connector looks for sticks once, when the class is first used
		Environment.SetEnvironmentVariable("FMRADIO_STANDIN", null);
		using (RalneTiaConnector connector = new RalneTiaConnector())
		{
			IRalneTiaConnector radio = connector;
			radio.Frequency = 99.2;
			radio.Open();
			Assert.Equal("NOT OPEN", radio.StationName);
			Assert.Equal(-1, radio.SignalStrength);
			Assert.Equal(99.2, radio.Frequency);
		}
	}
}
