/*
 * Reads a map of 16-bit values from a device over the NCP transport, one row per antenna, and
 * writes it as text together with its band and calibration values. Prefetch runs first: it settles
 * the band id and reads the calibration shift and accuracy. ReadAntenna then fills one row per
 * antenna index into the arrays that MapReadingType selects. Dump writes a header and the raw map,
 * and can also derive a calculated map from the stored rows. In RamMinusFlash mode the RAM and
 * flash track maps are both read and dumped, and the calculated map combines them into one signed
 * value per cell.
 */
namespace Digitizer.MapsTool.Logic
{
    using System;
    using System.IO;
    using System.Text;
    using DigitizerTools.Common;
    using NCPTransport;
    using NLog;
    using TelmetryInfra;

    internal class DeviceMapShort : DeviceMapBase
    {
        /// <summary>
        /// Given as the band id for RAM and diff maps so that GetBitShift has a band to query; for
        /// diff maps Prefetch replaces it with the operating band first.
        /// </summary>
        public const byte RAM_BIT_SHIFT_BAND_ID = 0xFF;
        /// <summary>
        /// Raw rows for Ram and Flash modes; each row is allocated by ReadAntenna, so rows never
        /// read stay null.
        /// </summary>
        private readonly ushort[][] mData;
        private readonly ushort[][] mCalcData;
        /// <summary>
        /// Signed results for RamMinusFlash mode, built from mDataRam and mDataFlash, which are
        /// only filled in that mode.
        /// </summary>
        private readonly int[][] mCalcDataDiff;
        private readonly ushort[][] mDataRam;
        private readonly ushort[][] mDataFlash;
        /// <summary>
        /// Null makes GetBitShift fail; after a successful read it holds the band the device
        /// reports back.
        /// </summary>
        private byte? _bandId;
        private uint _calibAccuracy;
        private uint _calibShift;

        public MapReadingType MapReadingType { get; set; }

        public DeviceMapShort(DeviceMapType type, int height, int width, byte? bandId, string outFileName, HostTelemetryClient telemetryClient)
                              : base(type, height, width, outFileName, telemetryClient)
        {
            this._bandId = bandId;
            this._calibAccuracy = 0U;
            this._calibShift = 0U;
            this.mData = new ushort[height][];
            this.mCalcData = new ushort[height][];
            this.mCalcDataDiff = new int[height][];
            this.mDataRam = new ushort[height][];
            this.mDataFlash = new ushort[height][];
        }

        /// <summary>
        /// Only RamMinusFlash asks the device for its operating band before reading the shift, so
        /// diff maps use the live band rather than the constructor value.
        /// </summary>
        internal override bool Prefetch(ref AccessNcpTransport device, byte sensorId)
        {
            if (this.MapReadingType != MapReadingType.RamMinusFlash)
            {
                return this.GetBitShift(ref device, sensorId);
            }

            if (!this.GetOperatingFrequency(ref device, sensorId))
            {
                _log.Error("Failed to get current working frequency");
                return false;
            }

            return this.GetBitShift(ref device, sensorId);
        }

        /// <summary>
        /// On success this overwrites _bandId, which GetBitShift then uses as the band to query; on
        /// failure _bandId keeps its earlier value.
        /// </summary>
        private bool GetOperatingFrequency(ref AccessNcpTransport device, byte sensorId)
        {
            _log.Info("Trying to get current working frequency");
            byte bandId;
            var ok = NcpMessagesApi.GetOperatingFrequency(ref device, out bandId, sensorId);
            if (!ok)
            {
                return false;
            }

            _log.Info($"Current working frequency is {bandId}");
            this._bandId = bandId;
            return true;
        }

        /// <summary>
        /// Yields a file-name suffix such as "_Band3" when the base reports band support, else an
        /// empty string.
        /// </summary>
        internal override string BandId => this.BandIdSupported ? $"_Band{this._bandId}" : string.Empty;

        /// <summary>
        /// Returns false when no band id is set or the device call fails; Dump still writes
        /// whatever shift and accuracy values remain in that case.
        /// </summary>
        private bool GetBitShift(ref AccessNcpTransport device, byte sensorId)
        {
            bool ok = false;
            byte bandId;
            if (this._bandId.HasValue)
            {
                _log.Info("Trying to read magshift info for band index " + this._bandId);
                // The shift and accuracy are written straight into the fields that
                // CalculatedMapValue later uses as the exponent.
                ok = NcpMessagesApi.MapShiftGet(ref device, this._bandId.Value, out bandId, out this._calibShift, out this._calibAccuracy, sensorId);
                if (!ok)
                {
                    _log.Warn("Failed to get magshift info for band index " + this._bandId);
                }
                else
                {
                    _log.Info($"Band Id:{bandId} Shift {this._calibShift}  Accuracy {this._calibAccuracy}");
                    // The band reported by the device replaces the requested one, so the dump
                    // header shows the device's value.
                    this._bandId = bandId;
                }
            }
            else
            {
                _log.Error("Band ID parameter is missing");
            }

            return ok;
        }

        /// <summary>
        /// Allocates fresh rows in all five arrays for this index in every mode, so
        /// CreateCalculatedMaps can index each row once every antenna index from 0 to Height-1 has
        /// been read.
        /// </summary>
        internal override bool ReadAntenna(int antennaIndex, ref AccessNcpTransport device, byte sensorId)
        {
            this.mData[antennaIndex] = new ushort[this.Width];
            this.mCalcData[antennaIndex] = new ushort[this.Width];
            this.mDataRam[antennaIndex] = new ushort[this.Width];
            this.mDataFlash[antennaIndex] = new ushort[this.Width];
            this.mCalcDataDiff[antennaIndex] = new int[this.Width];

            switch (this.MapReadingType)
            {
                case MapReadingType.Ram:
                    if (!NcpMessagesApi.ReadAntennaJunctionsUshortArray(ref device, (byte)this.MapType, (ushort)antennaIndex, ref this.mData[antennaIndex], sensorId))
                    {
                        return false;
                    }

                    break;
                case MapReadingType.Flash:
                    // Flash reads need _bandId to hold a value, which the constructor or Prefetch
                    // provides.
                    if (!NcpMessagesApi.CalibrationMapAntennaGet(ref device, (byte)this.MapType, (byte)antennaIndex, this._bandId.Value, ref this.mData[antennaIndex], sensorId))
                    {
                        return false;
                    }

                    break;
                // Reads the RamTrack and FlashTrack maps whatever this instance's MapType is.
                case MapReadingType.RamMinusFlash:
                    if (!NcpMessagesApi.ReadAntennaJunctionsUshortArray(ref device, (byte)DeviceMapType.RamTrack, (ushort)antennaIndex, ref this.mDataRam[antennaIndex], sensorId))
                    {
                        return false;
                    }

                    if (!NcpMessagesApi.CalibrationMapAntennaGet(ref device, (byte)DeviceMapType.FlashTrack, (byte)antennaIndex, this._bandId.Value, ref this.mDataFlash[antennaIndex], sensorId))
                    {
                        return false;
                    }

                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            return true;
        }

        /// <summary>
        /// The ushort values are reinterpreted as signed 16-bit before subtracting, so 0xFFFF
        /// counts as -1. Example: RAM 100 and flash 50 give 0x7ff - 100 - 50 = 2047 - 150 = 1897.
        /// </summary>
        private static int CalculatedDiffValue(ushort dataRamValue, ushort dataFlashValue)
        {
            return 0x7ff - (short)dataRamValue - (short)dataFlashValue;
        }

        internal override bool ReadSearchMap(ref AccessNcpTransport device, byte sensorId)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The header goes to the writer at once; the map text is collected in a separate builder
        /// and written after it.
        /// </summary>
        protected override bool Dump(StreamWriter writer, bool logCalculatedMap, bool logHeadLine)
        {
            StringBuilder stringOutput = new StringBuilder();
            StringBuilder stringMaps = new StringBuilder();

            stringOutput.AppendLine($"MapType,0x{(byte)this.MapType:X2},Height,{this.Height},Width,{this.Width},");
            stringOutput.AppendLine($"Band ID,{this._bandId},");
            stringOutput.AppendLine($"Mag Shift,{this._calibShift},");
            stringOutput.AppendLine($"Mag Accuracy,{this._calibAccuracy},");
            writer.Write(stringOutput.ToString());
            if (logHeadLine)
            {
                stringMaps.AppendFormat("Map");
            }

            this.DumpMap(ref stringMaps, logHeadLine);

            // The calculated map is recomputed on every dump from the current rows.
            if (logCalculatedMap)
            {
                this.CreateCalculatedMaps();
                stringMaps.AppendFormat("Calculated Map");
                // Only without a head line is a line break added after the label, so with it the
                // label runs straight into the dumped output's first line.
                if (!logHeadLine)
                {
                    stringMaps.AppendLine();
                }

                this.DumpCalculatedMap(ref stringMaps, logHeadLine);
            }

            writer.Write(stringMaps.ToString());

            return true;
        }

        /// <summary>
        /// Fills mCalcData in Ram and Flash modes and mCalcDataDiff in RamMinusFlash mode; the
        /// other array keeps its zeros.
        /// </summary>
        private void CreateCalculatedMaps()
        {
            for (int index = 0; index < this.Height; index++)
            {
                for (int jindex = 0; jindex < this.Width; jindex++)
                {
                    if (this.MapReadingType != MapReadingType.RamMinusFlash)
                    {
                        this.mCalcData[index][jindex] = this.CalculatedMapValue(this.mData[index][jindex]);
                    }
                    else
                    {
                        this.mCalcDataDiff[index][jindex] = CalculatedDiffValue(this.mDataRam[index][jindex], this.mDataFlash[index][jindex]);
                    }
                }
            }
        }

        private void DumpMap(ref StringBuilder sbMaps, bool logHeadLine)
        {
            if (this.MapReadingType != MapReadingType.RamMinusFlash)
            {
                DumpSingleMap(ref sbMaps, logHeadLine);
            }
            else
            {
                DumpRamAndFlashMaps(ref sbMaps, logHeadLine);
            }
        }

        /// <summary>
        /// Writes a "Ram" block and then a "Flash" block, each followed by an empty line.
        /// </summary>
        private void DumpRamAndFlashMaps(ref StringBuilder sbMaps, bool logHeadLine)
        {
            var ramMap = MapsDumper.To2DArray(this.mDataRam);
            var ramOutput = MapsDumper.CreateMapFinalResultsDump(false, false, false, false, logHeadLine, ramMap, null, false);
            var flashMap = MapsDumper.To2DArray(this.mDataFlash);
            var flashOutput = MapsDumper.CreateMapFinalResultsDump(false, false, false, false, logHeadLine, flashMap, null, false);
            sbMaps.AppendLine("Ram");
            sbMaps.Append(ramOutput);
            sbMaps.AppendLine(string.Empty);
            sbMaps.AppendLine("Flash");
            sbMaps.Append(flashOutput);
            sbMaps.AppendLine(string.Empty);
        }

        private void DumpSingleMap(ref StringBuilder sbMaps, bool logHeadLine)
        {
            var map = MapsDumper.To2DArray(this.mData);
            var output = MapsDumper.CreateMapFinalResultsDump(false, false, false, false, logHeadLine, map, null, false);
            sbMaps.Append(output);
        }

        private void DumpCalculatedMap(ref StringBuilder sbMaps, bool logHeadLine)
        {
            if (this.MapReadingType != MapReadingType.RamMinusFlash)
            {
                var calMap = MapsDumper.To2DArray(this.mCalcData);
                var output = MapsDumper.CreateMapFinalResultsDump(false, false, false, false, logHeadLine, calMap, null, false);
                sbMaps.Append(output);
            }
            else
            {
                var calDiffMap = MapsDumper.To2DArray(this.mCalcDataDiff);
                var diffOutput = MapsDumper.CreateMapFinalResultsDump(false, false, false, false, logHeadLine, calDiffMap, null, false);
                sbMaps.Append(diffOutput);
            }
        }

        /// <summary>
        /// Computes sqrt(2^(accuracy + shift) / v) and truncates it to ushort. Example: accuracy 10
        /// and shift 6 give 2^16 = 65536; for v = 16 that is 4096, and its root is 64.
        /// </summary>
        internal ushort CalculatedMapValue(double v)
        {
            return (ushort)Math.Sqrt(Math.Pow(2d, this._calibAccuracy + this._calibShift) / v);
        }

        /// <summary>
        /// Full map reads are not supported for this map kind; like ReadSearchMap it always throws.
        /// </summary>
        protected override bool ReadFullMaps(ref AccessNcpTransport device, byte sensorId)
        {
            throw new NotSupportedException();
        }
    }
}
