/*
 * Collects a number of full heat-map frames from the device and writes them as numbered maps in
 * one CSV. ReadFullMaps loads the firmware CLI command set and turns on forced full-frame sending.
 * It then subscribes to a heat report listener and waits until OnNewReportLogic has queued the
 * requested number of frames or the timeout passes, and finally turns full-frame sending off. Dump
 * drains the queue in arrival order, so a later Dump without a new read writes only the header.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using DigitizerTools.Common;
using Digitizer.CliTool.Logic;
using HeatReportManagement;
using NCPTransport;
using TelmetryInfra;

namespace Digitizer.MapsTool.Logic
{
    internal class DeviceMapHeatMap : DeviceMapBase
    {
        private uint mNumberOfHeatMapsToDump;
        private HeatReportListener _heatReportListener;
        private CliLogic _fwCliLogic;
        private const byte RIGHT_SCREEN_SENSOR_ID = 1;
        private const string IS_FORCE_SEND_FULL_FRAME_CLI_COMMAND = "SetIsForceSendFullFrame IsForce";
        private const int ENABLE_FORCE_SEND_FULL_FRAME = 1;
        private const int DISABLE_FORCE_SEND_FULL_FRAME = 0;
        /// <summary>
        /// Allowance per frame: the total wait is this value times the requested count, counting at
        /// least one frame. For example, 5 maps give 5000 ms.
        /// </summary>
        private const int HEAT_MAP_TIMEOUT_MS = 1000;
        /// <summary>
        /// Set by the report callback once enough frames are queued. Nothing resets it, so on the
        /// same instance a later wait returns at once.
        /// </summary>
        private readonly ManualResetEvent mMapCollectionEndEvent = new ManualResetEvent(false);
        /// <summary>
        /// Filled by the listener callback and emptied by Dump.
        /// </summary>
        private Queue<byte[,]> _mapsQueue = new Queue<byte[,]>();

        public DeviceMapHeatMap(DeviceMapType mapType, int height, int width, string outfile, HostTelemetryClient telemetryClient, uint numberOfHeatMapsToDump) :
            base(mapType, height, width, outfile, telemetryClient)
        {
            mNumberOfHeatMapsToDump = numberOfHeatMapsToDump;
        }

        protected override bool Dump(StreamWriter writer, bool logCalculatedMap, bool logHeadLine)
        {
            StringBuilder sb = new StringBuilder();
            int frameNum = 0;
            sb.AppendLine($"MapType,0x{(int)MapType:X2},Height,{Height},Width,{Width},");

            while (_mapsQueue.Count > 0)
            {
                var map = _mapsQueue.Dequeue();
                var resString = MapsDumper.CreateMapFinalResultsDump(false, false, false, false, true, map);
                sb.AppendLine($"Map #{frameNum}");
                sb.Append(resString);
                sb.AppendLine();
                frameNum++;
            }

            writer.Write(sb.ToString());

            return true;
        }

        protected override bool ReadFullMaps(ref AccessNcpTransport device, byte sensorId)
        {
            // The CLI XML must load before EnableDisableSendingFullFrame, which sends its command
            // through _fwCliLogic. A load failure throws MapsToolException instead of returning
            // false.
            _fwCliLogic = new CliLogic(ref device, CliType.Fw, sensorId);
            _log.Trace("Reading FW Cli xml");
            if (!_fwCliLogic.ReadXml())
            {
                throw new MapsToolException("Failed to get cli commands xml from FW", null);
            }

            EnableDisableSendingFullFrame(true);

            _log.Info($"Going to dump {mNumberOfHeatMapsToDump} HeatMaps");
            // The third argument is true for any nonzero sensorId. The fourth is true only when
            // sensorId equals RIGHT_SCREEN_SENSOR_ID (1).
            _heatReportListener =
                new HeatReportListener(ref device, DeviceType.Digitizer, (sensorId > 0), sensorId == RIGHT_SCREEN_SENSOR_ID);
            _heatReportListener.ReportReady += OnNewReportLogic;
            _heatReportListener.StartListen();
            bool allHeatMapsRead = mMapCollectionEndEvent.WaitOne(System.TimeSpan.FromMilliseconds(HEAT_MAP_TIMEOUT_MS * (double)System.Math.Max(mNumberOfHeatMapsToDump, 1)));
            if (!allHeatMapsRead)
            {
                _heatReportListener.StopListen();
            }

            // Runs after both success and timeout, so full-frame mode is switched back off. It is
            // not reached if an earlier step throws.
            EnableDisableSendingFullFrame(false);

            return allHeatMapsRead;
        }

        /// <summary>
        /// Sends the command with the value 1 or 0 appended. Any firmware result other than NoError
        /// throws MapsToolException.
        /// </summary>
        private void EnableDisableSendingFullFrame(bool isEnable)
        {
            int isForceEnableDisableValue = isEnable ? ENABLE_FORCE_SEND_FULL_FRAME : DISABLE_FORCE_SEND_FULL_FRAME;
            var action = isEnable ? "ENABLE_FORCE_SEND_FULL_FRAME" : "DISABLE_FORCE_SEND_FULL_FRAME";
            _log.Trace($"Going to send {action}");
            _fwCliLogic.Command = $"{IS_FORCE_SEND_FULL_FRAME_CLI_COMMAND} {isForceEnableDisableValue}";
            if (_fwCliLogic.SendCommand() != FirmwareErrorCodes.NoError)
            {
                throw new MapsToolException("Error when sending CLI: " + _fwCliLogic.Command, null);
            }
        }

        /// <summary>
        /// Each report is reshaped into a Height by Width byte map and queued. Once the queue holds
        /// the requested count, listening stops and the waiting reader is released. With a
        /// requested count of 0, the first frame already ends collection.
        /// </summary>
        private void OnNewReportLogic(byte[] data)
        {
            _mapsQueue.Enqueue(HeatReportListener.ConvertByteArrayTo2DHeatMap(data, Height, Width));

            if (_mapsQueue.Count >= mNumberOfHeatMapsToDump)
            {
                _heatReportListener.StopListen();
                mMapCollectionEndEvent.Set();
            }
        }

        internal override bool ReadAntenna(int antennaIndex, ref AccessNcpTransport device, byte sensorId)
        {
            throw new System.NotSupportedException();
        }

        internal override bool ReadSearchMap(ref AccessNcpTransport device, byte sensorId)
        {
            throw new System.NotSupportedException();
        }
    }
}
