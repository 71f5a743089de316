/*
 * Declares the maps tool's command-line options for the CommandLineLocal parser. Each boolean map
 * flag adds one map type to the download list that MapsToolExecutor.Execute builds. The other
 * options set the device index, delay, band ids, output file handling, heat-map count, logging
 * flags and remote connection settings.
 */
using DigitizerTools.Common;
using CommandLineLocal;

namespace Digitizer.MapsTool
{
    public class MapsToolOption : FirmwareOptionBase
    {
        /// <summary>
        /// The getter always returns the fixed usage text below. The setter ignores the assigned
        /// value and pushes that same text to the base.
        /// </summary>
        public override string SpecificHelp
        {
            get
            {
                return _SpecificHelp;
            }
            set
            {
                base.SpecificHelp = _SpecificHelp;
            }
        }

        [Option('s', "sid", DefaultValue = (byte)0, HelpText = "Device entity index")]
        public byte DeviceIndex { get; set; }

        [Option('d', "Delay", DefaultValue = (byte)0, HelpText = "Delay between antennas reads")]
        public byte Delay { get; set; }

        /// <summary>
        /// Together with -k, makes --band required by the executor.
        /// </summary>
        [Option('b', "base", HelpText = "Download Base Map (Flash track)")]
        public bool FlashTrackMap { get; set; }

        /// <summary>
        /// Default 5. In the heat-map reader, it also scales the collection timeout.
        /// </summary>
        [Option('m', "numberOfHeatMapToDump", DefaultValue = (uint)5, HelpText = "Number of heat maps to download, used by finger effect map")]
        public uint NumberOfHeatMapsToDump { get; set; }

        [Option('a', "active", HelpText = "Download Active Map (Ram track)")]
        public bool RamTrackMap { get; set; }

        [Option('f', "finger", HelpText = "Download finger effect Map (relative)")]
        public bool RelativeMap { get; set; }

        [Option('g', "CalibrationSearchMap", HelpText = "Download Calibration Search Map")]
        public bool CalibrationSearchMap { get; set; }

        [Option('h', "ActiveSearchMap", HelpText = "Download Active Search Map")]
        public bool ActiveSearchMap { get; set; }

        [Option('i', "OtfcRelativeDeltaMap", HelpText = "OTFC relative delta map from RAM (relevant only for Aruba) ")]
        public bool RamOtfcRelativeDelta { get; set; }

        [Option('j', "ActivePenCalibration", HelpText = "Active Pen Calibration map from RAM (relevant only for Aruba)")]
        public bool RamActivePenCalibration { get; set; }

        /// <summary>
        /// Together with -b, makes --band required by the executor.
        /// </summary>
        [Option('k', "PenCalibration", HelpText = "Pen Calibration map from flash (relevant only for Aruba)")]
        public bool FlashPenCalibration { get; set; }

        [Option('l', "DiffMaps", HelpText = "Diff between Ram and Flash maps for the current bandId (relevant only for Aruba)")]
        public bool DiffMaps { get; set; }

        /// <summary>
        /// Parsed as comma-separated integers only when -b or -k is given; otherwise band 0 is
        /// used.
        /// </summary>
        [Option("band", HelpText = "Defined band ID for base map (it can be comma separated values")]
        public string BandId { get; set; }

        /// <summary>
        /// An empty default gives each map its own timestamped file. A given name makes every map
        /// append into that one file.
        /// </summary>
        [Option("outfile", DefaultValue = "", HelpText= "Name of the file to store maps - (default - tool doesn't add date and time to end of file name, unlike MapsTest tool)")]
        public string OutFileName { get; set; }

        /// <summary>
        /// Has an effect only with a non-empty --outfile. The extension is then replaced by a
        /// timestamped .csv suffix.
        /// </summary>
        [Option("timeExtensionOutfile", DefaultValue = false, HelpText = "Add date and time extension to specified outfile")]
        public bool TimeExtensionOutfile { get; set; }

        /// <summary>
        /// Passed to GetMaps as is.
        /// </summary>
        [Option("c", DefaultValue = false, HelpText = "Log Calculated Map")]
        public bool LogCalculatedMap { get; set; }

        /// <summary>
        /// Passed to GetMaps as is; the one-byte map dump uses it as its headline flag.
        /// </summary>
        [Option("e", DefaultValue = false, HelpText = "Log headline")]
        public bool LogheadLine { get; set; }

        /// <summary>
        /// A null default is passed to ConnectDevice as the device id.
        /// </summary>
        [Option("device", Required = false, DefaultValue = null,
            HelpText = "For local execution: Device HID ID if exists more than one device. For remote execution: IP of remote machine in format x.x.x.x")]
        public string DeviceID { get; set; }

        [Option("generalPort", Required = false, DefaultValue = 8000,
            HelpText = "General port for remote execution")]
        public int GeneralPort { get; set; }

        [Option("unsolicitedPort", Required = false, DefaultValue = 8001,
            HelpText = "Unsolicited port for remote execution")]
        public int UnsolicitedPort { get; set; }

        /// <summary>
        /// Returned by SpecificHelp for the help output.
        /// </summary>
        private string _SpecificHelp = "Specific Usage Example: ToolboxOne Digitizer -t Maps [-d] [value] [-b] [value] [-m] [value]" +
                                       "[-a] [value] [-f] [value] [-g] [value] [-h] [value] [--band] [value] " +
                                       "[--outfile] [value] [-c] [value] [-e] [value] [-s] [value] [--device] [value] [--verbose]" +
                                       "\n\nReal World Example: ToolboxOne Digitizer -t Maps -b --band 0";
    }
}
