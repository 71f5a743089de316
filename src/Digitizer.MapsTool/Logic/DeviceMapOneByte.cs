/*
 * Stores a map with one byte per junction as Height rows of Width bytes and writes it as one
 * table. Read calls ReadAntenna once per row, and each call asks the device to fill a newly
 * allocated row. Dump flattens the jagged rows into a 2D array for MapsDumper and writes it after
 * a header line.
 */
using System.IO;
using System.Text;
using NCPTransport;
using DigitizerTools.Common;
using TelmetryInfra;

namespace Digitizer.MapsTool.Logic
{
    internal class DeviceMapOneByte : DeviceMapBase
    {
        private readonly byte[][] mMap;

        public DeviceMapOneByte(DeviceMapType type, int height, int width, string outFileName, HostTelemetryClient telemetryClient) : base(type, height, width, outFileName, telemetryClient)
        {
            mMap = new byte[height][];
        }

        internal override bool ReadAntenna(int antennaIndex, ref AccessNcpTransport device, byte sensorId)
        {
            // A fresh row is allocated on every call, so a retry does not reuse the buffer from a
            // failed attempt.
            mMap[antennaIndex] = new byte[Width];
            return NcpMessagesApi.ReadAntennaJunctionsByteArray(ref device, (byte)MapType, (ushort)antennaIndex, ref this.mMap[antennaIndex], sensorId);
        }

        internal override bool ReadSearchMap(ref AccessNcpTransport device, byte sensorId)
        {
            throw new System.NotSupportedException();
        }

        protected override bool Dump(StreamWriter writer, bool logCalculatedMap, bool logHeadLine)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"MapType,0x{(int)MapType:X2},Height,{Height},Width,{Width},");
            writer.Write(sb.ToString());
            byte[,] arr = MapsDumper.To2DArray(mMap);
            var resString = MapsDumper.CreateMapFinalResultsDump(false, false, false, false, logHeadLine, arr);
            writer.Write(resString);
            return true;
        }

        protected override bool ReadFullMaps(ref AccessNcpTransport device, byte sensorId)
        {
            throw new System.NotSupportedException();
        }
    }
}
