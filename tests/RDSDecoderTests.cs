using System.Collections.Generic;
using RalneTia;
using Xunit;

/// <summary>
/// The RDS rules, through CRDSData as FMRadioDevice hands it each group: registers 12 to 15
/// hold blocks A to D.
/// </summary>
public class RDSDecoderTests
{
	private const ushort PI = 0xD3C1;

	private static void Send(CRDSData rds, ushort blockB, ushort blockC, ushort blockD, ushort blockA = PI)
	{
		ushort[] registers = new ushort[16];
		registers[12] = blockA;
		registers[13] = blockB;
		registers[14] = blockC;
		registers[15] = blockD;
		rds.UpdateRDSText(registers);
	}

	// a group 0A with a PS segment of two characters and two AF codes
	private static void PS(CRDSData rds, int segment, string chars, int af1 = 205, int af2 = 205)
	{
		Send(rds, (ushort) segment, (ushort) ((af1 << 8) | af2), (ushort) ((chars[0] << 8) | chars[1]));
	}

	[Fact]
	public void PSAndPIComeValidOnlyWhenComplete()
	{
		CRDSData rds = new CRDSData(1);
		Send(rds, 0, 0xCDCD, 0x2020, 0x1234);
		Assert.Equal(0x1234, rds.RDSData.PIUnvalidated);
		Assert.False(rds.RDSData.PIValid);
		Assert.Equal(0, rds.RDSData.PI);

		PS(rds, 0, "RA");
		Assert.Equal(PI, rds.RDSData.PIUnvalidated);
		Assert.False(rds.RDSData.PIValid);
		PS(rds, 1, "DI");
		Assert.True(rds.RDSData.PIValid);
		Assert.Equal(PI, rds.RDSData.PI);
		PS(rds, 3, "E\u00e9");
		Assert.False(rds.RDSData.PSValid);
		Assert.Equal("RADI  E?", rds.RDSData.PSName);
		PS(rds, 2, "O ");
		Assert.True(rds.RDSData.PSValid);
		Assert.Equal("RADIO E?", rds.RDSData.PSName);
	}

	[Fact]
	public void BlockBCarriesTPTAAndPTY()
	{
		CRDSData rds = new CRDSData(1);
		// 0A: TP, PTY 10, TA
		Send(rds, 0x0400 | (10 << 5) | 0x10, 0xCDCD, 0x2020);
		Assert.True(rds.RDSData.TP);
		Assert.True(rds.RDSData.TA);
		Assert.Equal(10, rds.RDSData.PTY);
		// 2A: PTY 31 without TP; bit 4 is the text A/B flag there, not TA
		Send(rds, 0x2000 | (31 << 5) | 0x10, 0x2020, 0x2020);
		Assert.False(rds.RDSData.TP);
		Assert.True(rds.RDSData.TA);
		Assert.Equal(31, rds.RDSData.PTY);
		// 0B: TA off
		Send(rds, 0x0800, PI, 0x2020);
		Assert.False(rds.RDSData.TA);
	}

	[Fact]
	public void RadioTextEndsAtTheMarkerAndRestartsOnAB()
	{
		CRDSData rds = new CRDSData(1);
		// 2A, flag A: "Hello wo", "rld\r" and a segment past the end marker
		Send(rds, 0x2000, 0x4865, 0x6C6C);
		Send(rds, 0x2001, 0x6F20, 0x776F);
		Send(rds, 0x2002, 0x726C, 0x640D);
		Send(rds, 0x2003, 0x5858, 0x5858);
		Assert.Equal("Hello world", rds.RDSData.RDSText);

		// flag B: a new text, "Hi" and the marker
		Send(rds, 0x2010, 0x4869, 0x0D20);
		Assert.Equal("Hi", rds.RDSData.RDSText);

		// 2B, flag A: two characters a segment in block D
		Send(rds, 0x2801, PI, 0x6F6B);
		Send(rds, 0x2800, PI, 0x4F4B);
		Assert.Equal("OKok", rds.RDSData.RDSText);
	}

	[Fact]
	public void AFListsByMethodAAndB()
	{
		// method A: three frequencies, the first beside the count
		CRDSData rds = new CRDSData(1);
		PS(rds, 0, "  ", 227, 78);
		PS(rds, 1, "  ", 96, 120);
		Assert.Equal(new List<double> { 95.3, 97.1, 99.5 }, rds.RDSData.AF);
		Assert.Empty(rds.RDSData.AFbyFreq);

		// method B for 95.3: pairs that hold 95.3 name its AFs; 250 announces an LF/MF code (12)
		// that is no FM frequency
		rds = new CRDSData(1);
		PS(rds, 0, "  ", 229, 78);
		PS(rds, 1, "  ", 78, 96);
		PS(rds, 2, "  ", 120, 78);
		PS(rds, 3, "  ", 250, 12);
		PS(rds, 0, "  ", 78, 205);
		Assert.Equal(new List<double> { 95.3, 97.1, 99.5 }, rds.RDSData.AF);
		Assert.Equal(new List<double> { 97.1, 99.5 }, rds.RDSData.AFbyFreq[95.3]);
		Assert.Single(rds.RDSData.AFbyFreq);
	}

	[Fact]
	public void InitRDSForgetsTheStationButLeavesTheOldAFList()
	{
		CRDSData rds = new CRDSData(1);
		rds.AFscan = true;
		for (int segment = 0; segment < 4; segment++)
			PS(rds, segment, "AB", 226, 78);
		Send(rds, 0x2400 | (5 << 5), 0x5465, 0x0D20);
		List<double> oldAF = rds.RDSData.AF;

		rds.InitRDS();

		Assert.Equal(new List<double> { 95.3 }, oldAF);
		Assert.Empty(rds.RDSData.AF);
		Assert.NotSame(oldAF, rds.RDSData.AF);
		Assert.Empty(rds.RDSData.AFbyFreq);
		Assert.False(rds.RDSData.PIValid);
		Assert.Equal(0, rds.RDSData.PI);
		Assert.Equal(0, rds.RDSData.PIUnvalidated);
		Assert.False(rds.RDSData.PSValid);
		Assert.Equal("", rds.RDSData.PSName.Trim());
		Assert.Equal("", rds.RDSData.RDSText);
		Assert.Equal(0, rds.RDSData.PTY);
		Assert.False(rds.RDSData.TP);
		Assert.True(rds.AFscan);
	}
}
