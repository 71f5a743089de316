/*
 * Runs the maps download command. It turns the option flags into a list of map types and requires
 * at least one type. For flash-based types it also requires band ids. It then connects to the
 * device with a communication dump and hands everything to MapsDownloadLogic.GetMaps. The outcome
 * becomes the integer return code. Once validation passes, the device is disconnected and the dump
 * closed on every path, failures included. ConfigSpecificOptions must run before Execute so
 * _options is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ToolboxOne.Common;
using DigitizerTools.Common;
using Digitizer.MapsTool.Logic;

namespace Digitizer.MapsTool
{
    public class MapsToolExecutor : FirmwareToolBase
    {
        private const string TEST_NAME_MAPS_TEST = "MAPS_DOWNLOAD";
        private MapsToolOption _options;
        
        public override string Author()
        {
            return "Alex Sample";
        }

        public override string ToolDescription { get { return "Reads calibration maps from device"; } }

        protected override void ConfigSpecificOptions(object option)
        {
            _options = option as MapsToolOption;
        }

        /// <summary>
        /// Null or empty input is returned unchanged, which leaves each map to create its own
        /// timestamped file. With the flag set, the extension is dropped and
        /// _yyyy-MM-dd_HH_mm_ss.csv is added, so out/maps.txt becomes out/maps_&lt;stamp&gt;.csv.
        /// Any directory part of the path is created up front.
        /// </summary>
        public static string GetMapFilePath(string filePath, bool isAddDateTimeExtension)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return filePath;
            }
            string result = filePath;
            if (isAddDateTimeExtension)
            {
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                result = Path.Combine(Path.GetDirectoryName(filePath) ?? "", string.Format("{0}_{1:yyyy-MM-dd_HH_mm_ss}.csv", fileName, DateTime.Now));
            }
            string directory = Path.GetDirectoryName(result);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            return result;
        }

        protected override int Execute()
        {

            FirmwareErrorCodes returnCode = FirmwareErrorCodes.NoError;

            // The list follows the order of the checks below, not the order on the command line,
            // and is passed to GetMaps in that order.
            List<DeviceMapType> deviceMapTypes = new List<DeviceMapType>();
            if (_options.RamTrackMap)
            {
                deviceMapTypes.Add(DeviceMapType.RamTrack);
            }

            if (_options.FlashTrackMap)
            {
                deviceMapTypes.Add(DeviceMapType.FlashTrack);
            }

            if (_options.RelativeMap)
            {
                deviceMapTypes.Add(DeviceMapType.Relative);
            }

            if (_options.CalibrationSearchMap)
            {
                deviceMapTypes.Add(DeviceMapType.CalibrationSearchMap);
            }

            if (_options.ActiveSearchMap)
            {
                deviceMapTypes.Add(DeviceMapType.ActiveSearchMap);
            }

            if (_options.RamOtfcRelativeDelta)
            {
                deviceMapTypes.Add(DeviceMapType.RamOtfcRelativeDelta);
            }

            if (_options.RamActivePenCalibration)
            {
                deviceMapTypes.Add(DeviceMapType.RamActivePenCalibration);
            }

            if (_options.FlashPenCalibration)
            {
                deviceMapTypes.Add(DeviceMapType.FlashPenCalibration);
            }

            if (_options.DiffMaps)
            {
                deviceMapTypes.Add(DeviceMapType.DiffMaps);
            }

            _log.Info("\n\rMaps download setup:");
            _log.Info(deviceMapTypes.Aggregate("Maps to download: ", (current, deviceMapType) => current + string.Format("{0}(0x{1:x2})\t", deviceMapType, (byte)deviceMapType)));
            _log.Info(string.Format("Band ID:{0} Delay:{1} Sid:{2}", _options.BandId == null ? "NA" : _options.BandId, _options.Delay, _options.DeviceIndex));

            // Validation failures return before any connection is made, so no disconnect or dump
            // close is needed.
            if (!deviceMapTypes.Any())
            {
                _log.Error("Please provide at least one map to download");
                returnCode = FirmwareErrorCodes.WrongInputParameters;
                return (int)returnCode;
            }


            // The single default band 0 is used when no flash map is requested; any --band value
            // is then ignored.
            int[] bandIds = new [] { 0 };
            if (_options.FlashTrackMap || _options.FlashPenCalibration)
            {

                if (string.IsNullOrWhiteSpace(_options.BandId))
                {
                    _log.Error("Please provide at least one band id");
                    returnCode = FirmwareErrorCodes.WrongInputParameters;
                    return (int)returnCode;
                }

                // Comma-separated ids, so "0,2" gives {0, 2}. int.Parse accepts spaces around each
                // entry.
                bandIds = _options.BandId.Split(',').Select(int.Parse).ToArray();
            }

            CommunicationDump communicationDump = new CommunicationDump(_telemetryClient) { TestName = TEST_NAME_MAPS_TEST };
            // The dump file path is obtained before connecting and passed to ConnectDevice.
            string dumpToFileCsvPath = communicationDump.SetDumpFileName();
            if (!ConnectDevice(_options.DeviceID, _options.GeneralPort, _options.UnsolicitedPort, _options.Verbose, dumpToFileCsvPath))
            {
                returnCode = FirmwareErrorCodes.DeviceConnectionFailed;
            }
            else
            {
                try
                {
                    // Null or empty OutFileName passes through unchanged, so each map gets its own
                    // file.
                    string timeExtendedOutfile = GetMapFilePath(_options.OutFileName, _options.TimeExtensionOutfile);
                    if (!MapsDownloadLogic.GetMaps(ref _device, deviceMapTypes.ToArray(), _options.Delay, _options.DeviceIndex, bandIds, timeExtendedOutfile, _options.LogCalculatedMap,
                            _options.LogheadLine, _telemetryClient, _options.NumberOfHeatMapsToDump))
                    {
                        // GetMaps returning false maps to UnknownError; an exception maps to
                        // ApplicationExceptionError in the catch below.
                        returnCode = FirmwareErrorCodes.UnknownError;
                    }

                }
                catch (Exception ex)
                {
                   returnCode = FirmwareErrorCodes.ApplicationExceptionError;
                   _log.Fatal($"Exception thrown: {ex}");
                   _telemetryClient.TrackException(ex);
                }
            }

            // Runs after both success and failure, once the input has been validated.
            DisconnectDevice();
            CloseCommunicationDump((int)returnCode, communicationDump);
            return (int)returnCode;
        }
    }
}
