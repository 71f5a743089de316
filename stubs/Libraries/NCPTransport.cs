// Stand-in for the maker's NCPTransport library: carries each request to the stand-in device (StandInDevice.cs) and its answer back,
// logging the exchange with --verbose and writing it to the communication dump.
using System;
using System.IO;
using System.Text.Json;
using DigitizerTools.Common;
using NLog;

namespace NCPTransport
{
    public class AccessNcpTransport
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private readonly StandInDevice _device;
        private readonly bool _verbose;
        private readonly string _dumpCsvPath;

        private AccessNcpTransport(StandInDevice device, bool verbose, string dumpCsvPath)
        {
            _device = device;
            _verbose = verbose;
            _dumpCsvPath = dumpCsvPath;
        }

        // Called with the reason when the device refuses a request
        public Action<string> OnWriteErrorAction { get; set; }

        public int NumberOfLffEntries => _device.Entities;

        // deviceId is the path of the device's description; null when it names no readable description
        public static AccessNcpTransport Open(string deviceId, bool verbose, string dumpCsvPath)
        {
            try
            {
                var device = JsonSerializer.Deserialize<StandInDevice>(File.ReadAllText(deviceId), new JsonSerializerOptions { IncludeFields = true });
                return device == null ? null : new AccessNcpTransport(device, verbose, dumpCsvPath);
            }
            catch (Exception ex)
            {
                _log.Error($"No device found at '{deviceId}': {ex.Message}");
                return null;
            }
        }

        // The device's answer, or null when it refuses the request
        internal T[] Exchange<T>(string request, byte sensorId, Func<StandInDevice, T[]> answer)
        {
            if (_device.Locked)
            {
                Record(request, sensorId, "locked");
                throw new DeviceLockedException();
            }

            T[] result = answer(_device);
            Record(request, sensorId, result == null ? "refused" : string.Join(" ", result));
            if (result == null)
            {
                OnWriteErrorAction?.Invoke($"Device refused the request: {request}");
            }

            return result;
        }

        // The next unsolicited heat report, or null when the device sends none
        internal byte[] ReadReport()
        {
            byte[] report = _device.NextHeatFrame();
            if (report != null)
            {
                Record("Heat report", 0, string.Join(" ", report));
            }

            return report;
        }

        private void Record(string request, byte sensorId, string answer)
        {
            string line = $"{DateTime.Now:HH:mm:ss.fff},{sensorId},{request},{answer}";
            lock (this)
            {
                if (_verbose)
                {
                    _log.Info(line);
                }

                if (!string.IsNullOrEmpty(_dumpCsvPath))
                {
                    File.AppendAllText(_dumpCsvPath, line + Environment.NewLine);
                }
            }
        }
    }

    public static class NcpMessagesApi
    {
        public static bool ReadAntennaJunctionsUshortArray(ref AccessNcpTransport device, byte mapType, ushort antenna, ref ushort[] values, byte sensorId)
        {
            return Fill(ReadRamAntenna(device, mapType, antenna, sensorId), values, value => (ushort)value);
        }

        public static bool ReadAntennaJunctionsByteArray(ref AccessNcpTransport device, byte mapType, ushort antenna, ref byte[] values, byte sensorId)
        {
            return Fill(ReadRamAntenna(device, mapType, antenna, sensorId), values, value => (byte)value);
        }

        public static bool CalibrationMapAntennaGet(ref AccessNcpTransport device, byte mapType, byte antenna, byte bandId, ref ushort[] values, byte sensorId)
        {
            int[] answer = device.Exchange($"CalibrationMapAntennaGet 0x{mapType:X2} band {bandId} antenna {antenna}", sensorId, d => d.FlashRow(mapType, bandId, antenna));
            return Fill(answer, values, value => (ushort)value);
        }

        public static bool MapShiftGet(ref AccessNcpTransport device, byte bandId, out byte reportedBandId, out uint shift, out uint accuracy, byte sensorId)
        {
            var values = new uint[3];
            bool ok = Fill(device.Exchange($"MapShiftGet band {bandId}", sensorId, d => d.MapShift(bandId)), values, value => (uint)value);
            reportedBandId = (byte)values[0];
            shift = values[1];
            accuracy = values[2];
            return ok;
        }

        public static bool GetOperatingFrequency(ref AccessNcpTransport device, out byte bandId, byte sensorId)
        {
            var values = new byte[1];
            bool ok = Fill(device.Exchange("GetOperatingFrequency", sensorId, d => new[] { (int)d.OperatingBand }), values, value => (byte)value);
            bandId = values[0];
            return ok;
        }

        // isReal: the real parts, else the imaginary ones; isLong: the long vector (Height values), else the short one (Width values)
        public static bool ReadAntennaJunctionsComplex(ref AccessNcpTransport device, byte mapType, bool isReal, bool isLong, ref int[] values, byte sensorId, int timeout)
        {
            string request = $"ReadAntennaJunctionsComplex 0x{mapType:X2} {(isLong ? "long" : "short")} {(isReal ? "real" : "image")}";
            return Fill(device.Exchange(request, sensorId, d => d.SearchVector(mapType, isReal, isLong)), values, value => value);
        }

        private static int[] ReadRamAntenna(AccessNcpTransport device, byte mapType, ushort antenna, byte sensorId)
        {
            return device.Exchange($"ReadAntennaJunctions 0x{mapType:X2} antenna {antenna}", sensorId, d => d.RamRow(mapType, antenna));
        }

        private static bool Fill<T>(int[] answer, T[] values, Func<int, T> convert)
        {
            if (answer == null || answer.Length != values.Length)
            {
                return false;
            }

            for (int i = 0; i < answer.Length; i++)
            {
                values[i] = convert(answer[i]);
            }

            return true;
        }
    }
}
