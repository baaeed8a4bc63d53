// Stand-in for the DShowNET declarations of DirectShow, which is Windows COM and not on this
// machine: the interfaces, structures and GUIDs that FMRadioDevice calls, without a COM object
// behind them.
using System;
using System.Runtime.InteropServices;

namespace DShowNET
{
	public interface IMediaControl
	{
		int Run();
		int Stop();
		int GetState(int msTimeout, out int state);
	}

	public interface IBasicAudio
	{
		int put_Volume(int volume);
	}

	public interface IBaseFilter
	{
		int EnumPins(out IEnumPins enumPins);
	}

	public interface IEnumPins
	{
		int Next(int count, IPin[] pins, out int fetched);
		int Reset();
	}

	public interface IPin
	{
		int QueryPinInfo(out PinInfo info);
	}

	public enum PinDirection
	{
		Input,
		Output
	}

	public struct PinInfo
	{
		public PinDirection dir;
		public string name;
	}

	public interface IGraphBuilder
	{
		int AddFilter(IBaseFilter filter, string name);
	}

	public interface ICaptureGraphBuilder2
	{
		int SetFiltergraph(IGraphBuilder graph);
		int FindInterface(ref Guid category, ref Guid type, IBaseFilter filter, ref Guid iid, out object found);
		int RenderStream(ref Guid category, ref Guid type, object source, IBaseFilter compressor, IBaseFilter renderer);
	}

	public interface IAMStreamConfig
	{
		int GetFormat(out IntPtr mediaType);
		int SetFormat(AMMediaType mediaType);
	}

	[StructLayout(LayoutKind.Sequential)]
	public class AMMediaType
	{
		public bool fixedSizeSamples;
		public IntPtr formatPtr;
	}

	[StructLayout(LayoutKind.Sequential)]
	public class WaveFormatEx
	{
		public short nChannels;
		public int nSamplesPerSec;
		public int nAvgBytesPerSec;
		public short wBitsPerSample;
	}

	public class Clsid
	{
		public static readonly Guid FilterGraph = new Guid("E436EBB3-524F-11CE-9F53-0020AF0BA770");
		public static readonly Guid CaptureGraphBuilder2 = new Guid("BF87B6E1-8C27-11D0-B3F0-00AA003761C5");
	}

	public class PinCategory
	{
		public static readonly Guid Capture = new Guid("FB6C4281-0353-11D1-905F-0000C0CC16BA");
	}

	public class MediaType
	{
		public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
	}

	public class DsBugWO
	{
		/// <summary>
		/// Creates the COM class of a CLSID.
		/// </summary>
		public static object CreateDsInstance(ref Guid clsid, ref Guid iid)
		{
			// This stub ignores the iid argument and creates the object through reflection,
			// whereas the library's version passes the iid to COM and returns that interface.
			return Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, true));
		}
	}
}
