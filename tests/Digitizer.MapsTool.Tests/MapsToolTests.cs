using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Digitizer.MapsTool.Logic;
using DigitizerTools.Common;
using DigitizerTools.Common.Structs;
using NCPTransport;
using ToolboxOne;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Digitizer.MapsTool.Tests
{
    // Each test runs the tool as the host does, in a folder of its own, on the sample description or a change of it
    public class MapsToolTests : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can put the process's working directory back for the tests that follow.
        /// </summary>
        private readonly string _previousFolder = Directory.GetCurrentDirectory();
        private readonly string _folder = Directory.CreateTempSubdirectory("maps-tool").FullName;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from an unedited
        /// description and its edits never reach other tests.
        /// </summary>
        private readonly JsonNode _device = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample-device.json")));

        public MapsToolTests()
        {
            // Relative paths such as device.json, maps.csv and the tool's default output and dump
            // names all resolve inside this folder.
            Directory.SetCurrentDirectory(_folder);
        }

        public void Dispose()
        {
            // The old directory is restored before the folder is deleted, so the folder is no
            // longer the working directory when it goes.
            Directory.SetCurrentDirectory(_previousFolder);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void FlashTrackMapOfEachBand()
        {
            // Bands 0 and 1 give one flash map of type 0x01 each, each under the header of its own
            // band, in the order they are listed.
            Assert.Equal(0, Run("-b", "--band", "0,1", "-d", "1", "--outfile", "maps.csv").Code);
            Assert.Equal(ShortMap("0x01", "0", _device["FlashMaps"]["0x01"]["0"]) + ShortMap("0x01", "1", _device["FlashMaps"]["0x01"]["1"]), Csv("maps.csv"));
        }

        [Fact]
        public void CalculatedMapUnderHeadlines()
        {
            // The check uses EndsWith, so only the last two tables are compared. "Map" runs
            // straight into the headline, which starts with a comma, so the word sits in the
            // corner cell.
            Run("-b", "--band", "0", "--c", "--e", "--outfile", "maps.csv");
            JsonNode map = _device["FlashMaps"]["0x01"]["0"];
            // For example, MagShift 10 and MagAccuracy 2 give power 2^12 = 4096, so a stored value
            // of 16 becomes sqrt(4096 / 16) = 16.
            double power = Math.Pow(2, (int)_device["Bands"]["0"]["MagShift"] + (int)_device["Bands"]["0"]["MagAccuracy"]);
            string expected = "Map" + Table(map, headLine: true) + "Calculated Map" + Table(map, (value, i, j) => (ushort)Math.Sqrt(power / value), true);
            Assert.EndsWith(expected, Csv("maps.csv"));
        }

        [Fact]
        public void RamMapsAtTheOperatingBandAndFlashPenCalibration()
        {
            Run("-a", "-i", "-j", "-k", "--band", "0", "--outfile", "maps.csv");
            string operatingBand = _device["OperatingBand"].ToString();
            // The three RAM maps are headed with the operating band's calibration, not the one
            // from --band. Only the flash map of type 0x60 follows --band 0.
            string expected = string.Concat(new[] { "0x10", "0x50", "0x51" }.Select(type => ShortMap(type, operatingBand, _device["RamMaps"][type])))
                + ShortMap("0x60", "0", _device["FlashMaps"]["0x60"]["0"]);
            Assert.Equal(expected, Csv("maps.csv"));
        }

        [Fact]
        public void DiffMapsOfTheOperatingBand()
        {
            Run("-l", "--c", "--outfile", "maps.csv");
            string band = _device["OperatingBand"].ToString();
            JsonNode ram = _device["RamMaps"]["0x10"];
            JsonNode flash = _device["FlashMaps"]["0x01"][band];
            // The diff header has no table of its own. Each calculated cell is 0x7ff minus the RAM
            // and flash cells: RAM 100 and flash 200 give 2047 - 300 = 1747.
            string expected = ShortMap("0x61", band, null) + "Ram\n" + Table(ram) + "\nFlash\n" + Table(flash)
                + "\nCalculated Map\n" + Table(ram, (value, i, j) => 0x7ff - value - (int)flash[i][j]);
            Assert.Equal(expected, Csv("maps.csv"));
        }

        [Fact]
        public void OutputFileNames()
        {
            Run("-a", "-s", "1");
            // With no --outfile, the file name carries the sensor index given by -s.
            Assert.Single(Directory.GetFiles(".", "CalibMap_RamTrack_Sensor_1_*.csv"));
            // The time extension adds a timestamp before .csv. Finding the file under "out" also
            // shows the tool created that missing folder.
            Run("-a", "--outfile", "out/ram.csv", "--timeExtensionOutfile");
            Assert.Single(Directory.GetFiles("out", "ram_????-??-??_??_??_??.csv"));
        }

        [Fact]
        public void SensorSizeFallsBackToTheLargeScreen()
        {
            // Fields missing from the JSON are read as zero, so the regular antenna counts are 0
            // and the tool uses the large-screen counts.
            _device["Sensor"] = JsonNode.Parse("{\"HorizontalAntennasLargeScreen\": 4, \"VerticalAntennasLargeScreen\": 3}");
            Assert.Contains("Sensor size is H:4 V:3", Run("-a").Log);
            // With every count at zero, nothing is left to fall back on, and the run fails.
            _device["Sensor"] = JsonNode.Parse("{}");
            AssertFails(FirmwareErrorCodes.UnknownError, "Failed to read sensor configuration", "-a");
        }

        [Fact]
        public void MistakesEndWithTheirCodes()
        {
            AssertFails(FirmwareErrorCodes.WrongInputParameters, "Please provide at least one map to download");
            AssertFails(FirmwareErrorCodes.WrongInputParameters, "Please provide at least one band id", "-b");
            AssertFails(FirmwareErrorCodes.DeviceConnectionFailed, "No device found at 'missing.json'", "-a", "--device", "missing.json");
            // The message shows the device has 2 entities, so valid sensor indexes are 0 and 1,
            // and 2 is out of range.
            AssertFails(FirmwareErrorCodes.UnknownError, "Invalid entity index 2! Device has 2 entities", "-a", "-s", "2");
            // Band 7 has no entry under Bands, so the device refuses the mag shift request.
            AssertFails(FirmwareErrorCodes.UnknownError, "Failed to get magshift info for band index 7", "-b", "--band", "7");
            // A locked device throws DeviceLockedException on every exchange. The tool reports
            // this with its message and UnknownError.
            _device["Locked"] = true;
            AssertFails(FirmwareErrorCodes.UnknownError, "Device is locked", "-a");
        }

        [Theory]
        [InlineData("--help")]
        [InlineData("-z")]
        [InlineData("-s")]
        [InlineData("-s", "x")]
        public void HelpIsShownForHelpAndMistakenOptions(params string[] args)
        {
            // --help skips parsing. -z is an unknown option, a bare -s has no value, and "-s x" is
            // not a number. Every case prints the error line, then the description with its
            // author, then the option help.
            AssertFails(FirmwareErrorCodes.WrongInputParameters, "Reads calibration maps from device (author: Alex Sample)\n" + new MapsToolOption().SpecificHelp, args);
        }

        [Fact]
        public void VerboseAndTheDumpSeeEachExchange()
        {
            // This is the text Record writes: the request, a comma, then the answer's values
            // joined by spaces. Here it is row 3 of RAM map 0x10.
            string exchange = "ReadAntennaJunctions 0x10 antenna 3," + string.Join(" ", _device["RamMaps"]["0x10"][3].AsArray());
            Assert.Contains(exchange, Run("-a", "--verbose").Log);
            string dump = Csv(Directory.GetFiles(".", "MAPS_DOWNLOAD_*.csv").Single());
            // A dump line reads time, sensor id, request, answer, so the sensor id 0 comes right
            // before the request.
            Assert.Contains(",0," + exchange + "\n", dump);
            // CloseCommunicationDump appends the return code after every exchange.
            Assert.EndsWith("Return code,0\n", dump);
        }

        [Fact]
        public void FingerEffectHeatMaps()
        {
            string log = Run("-f", "-m", "3", "--verbose", "--outfile", "heat.csv").Log;
            JsonArray frames = _device["HeatFrames"].AsArray();
            // Three maps are asked for, and frames[n % 2] expects the device to cycle through two
            // frames, so map 2 repeats frame 0.
            string expected = "MapType,0x25,Height,4,Width,3,\n" + string.Concat(Enumerable.Range(0, 3).Select(n => $"Map #{n}\n" + Table(frames[n % 2], headLine: true) + "\n"));
            Assert.Equal(expected, Csv("heat.csv"));
            // The last command turning full frames off, answered with 0, must come after the last
            // heat report and after forcing was turned on.
            Assert.True(log.LastIndexOf("IsForce 0,0") > Math.Max(log.LastIndexOf("Heat report"), log.LastIndexOf("IsForce 1")));

            _device["HeatFrames"] = new JsonArray();
            // With no frames the device sends no report and the run fails, yet the log must still
            // show forcing being turned off.
            AssertFails(FirmwareErrorCodes.UnknownError, "Cli SetIsForceSendFullFrame IsForce 0,0", "-f", "-m", "2", "--verbose");
        }

        [Fact]
        public void SearchMapsWithMagnitudes()
        {
            Run("-g", "-h", "--outfile", "search.csv");
            // V labels the long vector (Height values) and H the short one (Width values), each as
            // real parts, imaginary parts and magnitudes.
            string expected = string.Concat(new[] { "0x40", "0x41" }.Select(type => $"MapType,{type},Height,4,Width,3,\n"
                + Vector("V", _device["SearchMaps"][type]["LongReal"], _device["SearchMaps"][type]["LongImage"])
                + Vector("H", _device["SearchMaps"][type]["ShortReal"], _device["SearchMaps"][type]["ShortImage"])));
            Assert.Equal(expected, Csv("search.csv"));
        }

        [Fact]
        public void RegionConfigurationAndTheOlderDevicesRefusal()
        {
            File.WriteAllText("device.json", _device.ToJsonString());
            AccessNcpTransport device = AccessNcpTransport.Open("device.json", false, null);
            // This test calls the protocol directly, without the host, to read the region indices
            // the description holds.
            RegionConfiguration region = new MapsNcpProtocol(ref device).GetRegionConfiguration();
            JsonNode expected = _device["Region"];
            Assert.Equal(((int)expected["FirstHorizontalAntenna"], (int)expected["LastHorizontalAntenna"], (int)expected["FirstVerticalAntenna"], (int)expected["LastVerticalAntenna"]),
                (region.FirstHorizontalAntenna, region.LastHorizontalAntenna, region.FirstVerticalAntenna, region.LastVerticalAntenna));

            _device.AsObject().Remove("Region");
            File.WriteAllText("device.json", _device.ToJsonString());
            AccessNcpTransport olderDevice = AccessNcpTransport.Open("device.json", false, null);
            string logged = null;
            olderDevice.OnWriteErrorAction = message => logged = message;
            // Once Region is removed, the device refuses the request, and Send turns that refusal
            // into CommandFailedException.
            Assert.Throws<CommandFailedException>(() => new MapsNcpProtocol(ref olderDevice).GetRegionConfiguration());
            Assert.Null(logged);
        }

        private (int Code, string Log) Run(params string[] args)
        {
            // The description is written at every call, so edits made to _device before Run take
            // effect.
            File.WriteAllText("device.json", _device.ToJsonString());
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                int code = Program.Main(new[] { "Digitizer", "-t", "Maps", "--device", "device.json" }.Concat(args).ToArray());
                // Line endings are normalised so the expected strings can use \n on any platform.
                return (code, log.ToString().ReplaceLineEndings("\n"));
            }
            finally
            {
                // The real console is restored even when Main throws, so later output is not lost
                // in a discarded writer.
                Console.SetOut(console);
            }
        }

        private void AssertFails(FirmwareErrorCodes expected, string message, params string[] args)
        {
            var (code, log) = Run(args);
            Assert.Equal((int)expected, code);
            // This is a substring match, because the captured output also holds other log lines.
            Assert.Contains(message, log);
        }

        private static string Csv(string path)
        {
            return File.ReadAllText(path).ReplaceLineEndings("\n");
        }

        private string ShortMap(string mapType, string band, JsonNode map)
        {
            JsonNode calibration = _device["Bands"][band];
            // Height 4 and Width 3 are fixed here, so these expectations hold only while the
            // sample describes a 4-by-3 sensor. A null map gives only the header, as the diff
            // output has.
            return $"MapType,{mapType},Height,4,Width,3,\nBand ID,{band},\nMag Shift,{calibration["MagShift"]},\nMag Accuracy,{calibration["MagAccuracy"]},\n" + (map == null ? "" : Table(map));
        }

        // The table that MapsDumper writes: cell computes each value from the description's, the headline numbers the columns and rows
        private static string Table(JsonNode map, Func<int, int, int, object> cell = null, bool headLine = false)
        {
            JsonArray rows = map.AsArray();
            string table = headLine ? string.Concat(rows[0].AsArray().Select((_, j) => $",{j}")) + ",\n" : "";
            for (int i = 0; i < rows.Count; i++)
            {
                JsonArray row = rows[i].AsArray();
                // For example, rows [[5,6]] with headLine give ",0,1,\n0,5,6,\n", and without it
                // just "5,6,\n".
                table += (headLine ? $"{i}," : "") + string.Concat(row.Select((value, j) => $"{(cell == null ? (int)value : cell((int)value, i, j))},")) + "\n";
            }

            return table;
        }

        private static string Vector(string axis, JsonNode realNode, JsonNode imageNode)
        {
            int[] real = realNode.Deserialize<int[]>();
            int[] image = imageNode.Deserialize<int[]>();
            // For example, axis V with real [3] and image [4] gives
            // ",V0,\nReal,3,\nImage,4,\nMagnitude,5,\n". The leading comma leaves the corner cell
            // above the row labels empty.
            return "," + string.Concat(real.Select((_, i) => $"{axis}{i},")) + "\nReal," + string.Concat(real.Select(value => $"{value},"))
                + "\nImage," + string.Concat(image.Select(value => $"{value},"))
                + "\nMagnitude," + string.Concat(real.Select((value, i) => $"{Math.Sqrt(value * value + image[i] * image[i])},")) + "\n";
        }
    }
}
