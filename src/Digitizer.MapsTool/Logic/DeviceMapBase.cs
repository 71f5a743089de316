/*
 * Defines the shared read-and-dump flow for one device map. Read runs Prefetch, then picks one of
 * three ways to read by MapType: Relative maps go through ReadFullMaps, the two search-map types
 * through ReadSearchMap, and every other type row by row through ReadAntenna. Subclasses keep the
 * fetched data in their own fields. Read must therefore run before DumpMap, which opens a CSV file
 * and lets the subclass's Dump write that data. Height and Width fix the map size for both reading
 * and dumping.
 */
using System;
using System.IO;
using NCPTransport;
using NLog;
using TelmetryInfra;

namespace Digitizer.MapsTool.Logic
{
    public abstract class DeviceMapBase
    {
        protected static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public enum MapReadingType
        {
            Ram = 0,
            Flash = 1,
            RamMinusFlash = 2,
        } // MapReadingType


        protected readonly HostTelemetryClient TelemetryClient;

        protected DeviceMapBase(DeviceMapType mapType, int height, int width, string outfile, HostTelemetryClient telemetryClient)
        {
            MapType = mapType;
            Height = height;
            Width = width;
            OutFile = outfile;
            TelemetryClient = telemetryClient;
        }

        public int Height { get; }
        public int Width { get; }
        /// <summary>
        /// True only for FlashTrack and FlashPenCalibration, the same two types for which the
        /// executor demands a band id list.
        /// </summary>
        internal bool BandIdSupported => MapType == DeviceMapType.FlashTrack || MapType == DeviceMapType.FlashPenCalibration;

        public DeviceMapType MapType { get; }
        public string OutFile { get; }

        /// <summary>
        /// Appended right after MapType in generated file names; it is empty here, so base-class
        /// file names carry no band part.
        /// </summary>
        internal virtual string BandId => string.Empty;

        protected abstract bool Dump(StreamWriter writer, bool logCalculatedMap, bool logHeadLine);

        /// <summary>
        /// Hook run at the start of Read before any map data is fetched. Returning false makes Read
        /// return at once, without the "Map read failure" log. The base version always succeeds.
        /// </summary>
        internal virtual bool Prefetch(ref AccessNcpTransport device, byte sensorId)
        {
            return true;
        } // Prefetch


        /// <summary>
        /// The stamp is local time in day, month, year order, then hours, minutes, seconds and
        /// three-digit milliseconds. A sensorId of 0 leaves out the _Sensor_ segment.
        /// </summary>
        private string GetFileName(byte sensorId = 0)
        {
            DateTime n = DateTime.Now;
            if (sensorId != 0)
            {
                return
                    $"CalibMap_{MapType}{BandId}_Sensor_{sensorId}_{n.Day:d2}{n.Month:d2}{n.Year:d4}_{n.Hour:d2}{n.Minute:d2}{n.Second:d2}{n.Millisecond:d3}.csv";
            }

            return $"CalibMap_{MapType}{BandId}_{n.Day:d2}{n.Month:d2}{n.Year:d4}_{n.Hour:d2}{n.Minute:d2}{n.Second:d2}{n.Millisecond:d3}.csv";
        }

        /// <summary>
        /// With no OutFile, each dump creates a fresh timestamped file. With OutFile set, every map
        /// appends to that same file, so several maps from one run pile up there. Any exception
        /// while opening or writing is logged, sent to telemetry and turned into false. The full
        /// path is logged only on success.
        /// </summary>
        public bool DumpMap(bool logCalculatedMap, bool logHeadLine, byte sensorId = 0)
        {
            bool r;
            string filePath;
            bool append;
            if (string.IsNullOrWhiteSpace(OutFile))
            {
                filePath = GetFileName(sensorId);
                append = false;
            }
            else
            {
                filePath = OutFile;
                append = true;
            }

            try
            {
                // The using block closes the writer, flushing its buffered text, even when Dump
                // throws.
                using (StreamWriter writer = new StreamWriter(filePath, append))
                {
                    r = Dump(writer, logCalculatedMap, logHeadLine);
                }
            }
            catch (Exception ex)
            {
                r = false;
                _log.Error("Failed to create dump file. Error: " + ex.Message);
                TelemetryClient.TrackException(ex);
            }
            if (r)
            {
                string str = Path.GetFullPath(filePath);
                _log.Info("Dump file " + str + " created");
            }

            return r;
        } // DumpMap

        /// <summary>
        /// Tries at most three times and returns the last attempt's result. It sleeps for sleep ms
        /// after every attempt, including a successful one, so each row costs at least one delay
        /// when sleep is positive.
        /// </summary>
        private bool ReadAntennaWithRetries(ref AccessNcpTransport device, byte sensorId, int sleep, int index)
        {
            bool r = false;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                r = this.ReadAntenna(index, ref device, sensorId);
                if (sleep > 0) System.Threading.Thread.Sleep(sleep);
                if (r) break;
                _log.Warn("Antenna:" + index + " retry to read " + (attempt + 1));
            }
            return r;
        }

        /// <summary>
        /// Same three-attempt pattern as the antenna reads, applied to the single whole search-map
        /// request.
        /// </summary>
        private bool ReadSearchMapWithRetries(ref AccessNcpTransport device, byte sensorId, int sleepMs)
        {
            bool r = false;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                r = this.ReadSearchMap(ref device, sensorId);
                if (sleepMs > 0) System.Threading.Thread.Sleep(sleepMs);
                if (r) break;
                _log.Warn("Search Map:" + attempt + " retry to read " + (attempt + 1));
            }

            return r;
        }
        
        
        public bool Read(ref AccessNcpTransport device, byte sensorId, int sleep)
        {
            bool r;
            _log.Info($"Going to read map:{MapType}(0x{(byte) MapType:x2})\t");
            r = Prefetch(ref device, sensorId);
            if (!r)
            {
                return false;
            }

            // Relative goes to ReadFullMaps, the two search-map types to ReadSearchMap, and any
            // other type to row-by-row antenna reads.
            if (MapType == DeviceMapType.Relative)
            {
                r = ReadFullMaps(ref device, sensorId);
            }
            else if (MapType != DeviceMapType.CalibrationSearchMap && MapType != DeviceMapType.ActiveSearchMap)
            {
                // Rows are read in order from 0 to Height-1. The first row that fails all three
                // attempts stops the loop and makes Read fail; later rows stay unread.
                for (int i = 0; i < Height; i++)
                {
                    r = ReadAntennaWithRetries(ref device, sensorId, sleep, i);
                    if (!r)
                    {
                        break;
                    }
                } // i
            }
            else
            {
                r = ReadSearchMapWithRetries(ref device, sensorId, sleep);
            }

            if (r)
            {
                _log.Info("Map read OK");
            }
            else
            {
                _log.Error("Map read failure");
            }

            return r;
        } // Read

        /// <summary>
        /// Fills one map row; Read calls it once per antenna index.
        /// </summary>
        internal abstract bool ReadAntenna(int antennaIndex, ref AccessNcpTransport device, byte sensorId);
        protected abstract bool ReadFullMaps(ref AccessNcpTransport device, byte sensorId);

        internal abstract bool ReadSearchMap(ref AccessNcpTransport device, byte sensorId);
    }
}
