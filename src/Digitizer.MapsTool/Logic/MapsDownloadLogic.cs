/*
 * Downloads the requested device maps for one sensor entity and writes each one to output. It
 * checks the entity index, reads the sensor configuration to get the antenna counts, and then
 * builds a map object for each requested type with the reading mode that type needs. The maps are
 * then read and dumped one at a time in order, and the first failure stops the run.
 */
using System.Collections.Generic;
using System.Linq;
using DigitizerTools.Common;
using DigitizerTools.Common.Structs;
using NLog;
using NCPTransport;
using TelmetryInfra;

namespace Digitizer.MapsTool.Logic
{
    public static class MapsDownloadLogic
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns true only when every map built was read and dumped; an empty request, or one
        /// whose types are all unmatched, returns false.
        /// </summary>
        public static bool GetMaps(ref AccessNcpTransport device, DeviceMapType[] mapsToGet, int delay, byte sensorId, int[] bandIds, string outFileName, bool logCalculatedMap, bool logHeadLine, HostTelemetryClient telemetryClient, uint numberOfHeatMapsToDump)
        {
            if (sensorId > 0)
            {
                _log.Info($"Getting maps for entity {sensorId}");
            }
            else
            {
                _log.Info("Getting maps");
            }

            // Entity 0 skips the range check; any other index must be below the device's entry
            // count.
            if (sensorId > 0 && sensorId >= device.NumberOfLffEntries)
            {
                _log.Error($"Invalid entity index {sensorId}! Device has {device.NumberOfLffEntries} entities");
                return false;
            }

            var protocol = new MapsNcpProtocol(ref device, sensorId);
            SensorConfiguration config;

            // Configuration failures are logged and reported as false rather than passed on as
            // exceptions.
            try
            {
                config = protocol.GetConfiguration();
            }
            catch (CommandFailedException)
            {
                _log.Error("Failed to read sensor configuration");
                return false;
            }
            catch (DeviceLockedException)
            {
                _log.Error("Device is locked");
                return false;
            }

            _log.Info($"Sensor size is H:{config.HorizontalAntennas} V:{config.VerticalAntennas}");

            var maps = new List<DeviceMapBase>();
            // Types with no case here are skipped without a message.
            foreach (var mapType in mapsToGet)
            {
                switch (mapType)
                {
                    case DeviceMapType.FlashTrack:
                    case DeviceMapType.FlashPenCalibration:
                        // One flash map per band id, each band cast to byte; an empty bandIds
                        // array adds no maps for these types.
                        maps.AddRange(bandIds.Select(bandId=>new DeviceMapShort(mapType, config.HorizontalAntennas, config.VerticalAntennas, (byte)bandId, outFileName, telemetryClient)
                            { MapReadingType = DeviceMapBase.MapReadingType.Flash }));
                        break;
                    case DeviceMapType.RamTrack:
                    case DeviceMapType.RamOtfcRelativeDelta:
                    case DeviceMapType.RamActivePenCalibration:
                        maps.Add(new DeviceMapShort(mapType, config.HorizontalAntennas, config.VerticalAntennas, DeviceMapShort.RAM_BIT_SHIFT_BAND_ID, outFileName, telemetryClient)
                            { MapReadingType = DeviceMapBase.MapReadingType.Ram });
                        break;
                    case DeviceMapType.Relative:
                        maps.Add(new DeviceMapHeatMap(mapType, config.HorizontalAntennas, config.VerticalAntennas, outFileName, telemetryClient, numberOfHeatMapsToDump));
                        break;
                    case DeviceMapType.CalibrationSearchMap:
                        maps.Add(new DeviceMapComplex(mapType, config.HorizontalAntennas, config.VerticalAntennas, outFileName, telemetryClient));
                        break;
                    case DeviceMapType.ActiveSearchMap:
                        maps.Add(new DeviceMapComplex(mapType, config.HorizontalAntennas, config.VerticalAntennas, outFileName, telemetryClient));
                        break;
                    case DeviceMapType.DiffMaps:
                        // Diff maps start with the RAM band id, but their Prefetch replaces it
                        // with the device's operating band.
                        maps.Add(new DeviceMapShort(mapType, config.HorizontalAntennas, config.VerticalAntennas, DeviceMapShort.RAM_BIT_SHIFT_BAND_ID, outFileName, telemetryClient)
                          { MapReadingType = DeviceMapBase.MapReadingType.RamMinusFlash });
                        break;
                }
            }

            var ok = false; // assume failure, aggregate success
            foreach (var map in maps)
            {
                ok = map.Read(ref device, sensorId, delay);

                if (ok)
                {
                    ok = map.DumpMap(logCalculatedMap, logHeadLine, sensorId);
                }

                // Maps already dumped stay written; the maps after the failed one are neither read
                // nor dumped.
                if (!ok)
                {
                    break;
                }
            }

            return ok;
        }
    }
}
