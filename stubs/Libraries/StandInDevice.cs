// Stand-in for a digitizer: none is attached here, so this device holds what its JSON description file says and answers every request from it.
// What the description doesn't hold, the device refuses (null).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DigitizerTools.Common;
using DigitizerTools.Common.Structs;

namespace NCPTransport
{
    internal class StandInDevice
    {
        private const string FORCE_FULL_FRAME_COMMAND = "SetIsForceSendFullFrame";
        private const byte OPERATING_BAND_REQUEST = 0xFF;
        private volatile bool _forcingFullFrames;
        private int _nextFrame;

        public SensorConfigurationPayload Sensor { get; set; }
        public int Entities { get; set; } = 1;
        public bool Locked { get; set; }
        public byte OperatingBand { get; set; }
        public Dictionary<string, BandCalibration> Bands { get; set; }
        public Dictionary<string, int[][]> RamMaps { get; set; }
        public Dictionary<string, Dictionary<string, int[][]>> FlashMaps { get; set; }
        public Dictionary<string, SearchMap> SearchMaps { get; set; }
        public RegionConfigurationByteAntIndices? Region { get; set; }
        public List<int[][]> HeatFrames { get; set; } = new List<int[][]>();

        public class BandCalibration
        {
            public uint MagShift { get; set; }
            public uint MagAccuracy { get; set; }
        }

        public class SearchMap
        {
            public int[] LongReal { get; set; }
            public int[] LongImage { get; set; }
            public int[] ShortReal { get; set; }
            public int[] ShortImage { get; set; }
        }

        internal byte[] Configuration(AnalysisToolCodes code)
        {
            if (code == AnalysisToolCodes.GetSensorConfiguration)
            {
                return Bytes(Sensor);
            }

            // An older device knows no region
            return Region.HasValue ? Bytes(Region.Value) : null;
        }

        internal int[] RamRow(byte mapType, int antenna)
        {
            return Row(Find(RamMaps, Key(mapType)), antenna);
        }

        internal int[] FlashRow(byte mapType, byte bandId, int antenna)
        {
            return Row(Find(Find(FlashMaps, Key(mapType)), bandId.ToString()), antenna);
        }

        // Band 0xFF asks for the operating band's, whose id the answer reports
        internal int[] MapShift(byte bandId)
        {
            byte band = bandId == OPERATING_BAND_REQUEST ? OperatingBand : bandId;
            BandCalibration calibration = Find(Bands, band.ToString());
            return calibration == null ? null : new[] { band, (int)calibration.MagShift, (int)calibration.MagAccuracy };
        }

        internal int[] SearchVector(byte mapType, bool isReal, bool isLong)
        {
            SearchMap map = Find(SearchMaps, Key(mapType));
            if (map == null)
            {
                return null;
            }

            return isLong ? (isReal ? map.LongReal : map.LongImage) : (isReal ? map.ShortReal : map.ShortImage);
        }

        internal string[] CliCommands()
        {
            return new[] { $"<Commands><Command Name=\"{FORCE_FULL_FRAME_COMMAND}\"><Parameter Name=\"IsForce\" /></Command></Commands>" };
        }

        // Runs "SetIsForceSendFullFrame IsForce <0|1>"; refuses anything else
        internal int[] RunCli(string command)
        {
            string[] words = command.Split(' ');
            if (words.Length != 3 || words[0] != FORCE_FULL_FRAME_COMMAND || words[1] != "IsForce" || (words[2] != "0" && words[2] != "1"))
            {
                return null;
            }

            _forcingFullFrames = words[2] == "1";
            return new[] { 0 };
        }

        // While full frames are forced, the heat frames in turn, as Height x Width bytes; else none
        internal byte[] NextHeatFrame()
        {
            if (!_forcingFullFrames || HeatFrames.Count == 0)
            {
                return null;
            }

            return HeatFrames[_nextFrame++ % HeatFrames.Count].SelectMany(row => row).Select(value => (byte)value).ToArray();
        }

        private static string Key(byte mapType)
        {
            return $"0x{mapType:X2}";
        }

        private static T Find<T>(Dictionary<string, T> items, string key) where T : class
        {
            return items != null && items.TryGetValue(key, out T item) ? item : null;
        }

        private static int[] Row(int[][] map, int antenna)
        {
            return map != null && antenna < map.Length ? map[antenna] : null;
        }

        private static byte[] Bytes<T>(T value) where T : struct
        {
            return MemoryMarshal.AsBytes(new[] { value }.AsSpan()).ToArray();
        }
    }
}
