// Stand-in for the maker's DigitizerTools.Common library: the error codes, option base, exceptions, NCP protocol base and structs that the Maps tool calls.
using System;
using System.Runtime.InteropServices;
using CommandLineLocal;
using NCPTransport;

namespace DigitizerTools.Common
{
    public enum FirmwareErrorCodes
    {
        NoError = 0,
        WrongInputParameters = 1,
        DeviceConnectionFailed = 2,
        UnknownError = 3,
        ApplicationExceptionError = 4,
    }

    public enum DeviceType
    {
        Digitizer,
    }

    public enum MessageGroup : byte
    {
        Configuration,
    }

    public enum AnalysisToolCodes : byte
    {
        GetSensorConfiguration,
        GetRegionConfiguration,
    }

    public abstract class FirmwareOptionBase
    {
        public virtual string SpecificHelp { get; set; }

        [Option("verbose", HelpText = "Log each exchange with the device")]
        public bool Verbose { get; set; }
    }

    public class CommandFailedException : Exception
    {
        public CommandFailedException(string message) : base(message)
        {
        }
    }

    public class DeviceLockedException : Exception
    {
        public DeviceLockedException() : base("Device is locked")
        {
        }
    }

    public class NcpProtocol
    {
        protected AccessNcpTransport _device;
        private readonly byte _entity;

        public NcpProtocol(ref AccessNcpTransport device, byte entity)
        {
            _device = device;
            _entity = entity;
        }

        // The stand-in device needs neither the request's buffer nor a timeout: it answers at once or refuses
        protected byte[] Send(MessageGroup group, AnalysisToolCodes code, byte[] data, uint timeout)
        {
            return _device.Exchange($"{group} {code}", _entity, device => device.Configuration(code))
                ?? throw new CommandFailedException($"Device refused {code}");
        }
    }

    public static class StructBytesConvertor
    {
        // Item2 tells whether the bytes were enough for the struct
        public static (T, bool) BytesToStruct<T>(byte[] bytes) where T : struct
        {
            if (bytes.Length < Marshal.SizeOf<T>())
            {
                return (default(T), false);
            }

            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return (Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject()), true);
            }
            finally
            {
                handle.Free();
            }
        }
    }
}

namespace DigitizerTools.Common.Structs
{
    public class SensorConfiguration
    {
        public int HorizontalAntennas { get; set; }
        public int VerticalAntennas { get; set; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SensorConfigurationPayload
    {
        public ushort HorizontalAntennas;
        public ushort VerticalAntennas;
        public ushort HorizontalAntennasLargeScreen;
        public ushort VerticalAntennasLargeScreen;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RegionConfigurationByteAntIndices
    {
        public byte FirstHorizontalAntenna;
        public byte LastHorizontalAntenna;
        public byte FirstVerticalAntenna;
        public byte LastVerticalAntenna;
    }

    public class RegionConfiguration
    {
        public RegionConfiguration(RegionConfigurationByteAntIndices indices)
        {
            FirstHorizontalAntenna = indices.FirstHorizontalAntenna;
            LastHorizontalAntenna = indices.LastHorizontalAntenna;
            FirstVerticalAntenna = indices.FirstVerticalAntenna;
            LastVerticalAntenna = indices.LastVerticalAntenna;
        }

        public int FirstHorizontalAntenna { get; }
        public int LastHorizontalAntenna { get; }
        public int FirstVerticalAntenna { get; }
        public int LastVerticalAntenna { get; }
    }
}
