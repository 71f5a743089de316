// Stand-in for the maker's Digitizer.CliTool.Logic library: reads the firmware CLI's command list from the device and sends it commands.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DigitizerTools.Common;
using NCPTransport;
using NLog;

namespace Digitizer.CliTool.Logic
{
    public enum CliType
    {
        Fw,
    }

    public class CliLogic
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private readonly AccessNcpTransport _device;
        private readonly CliType _cliType;
        private readonly byte _sensorId;
        private List<string> _commandNames;

        public CliLogic(ref AccessNcpTransport device, CliType cliType, byte sensorId)
        {
            _device = device;
            _cliType = cliType;
            _sensorId = sensorId;
        }

        public string Command { get; set; }

        // Asks the device for its CLI's command list, an XML text, and keeps the commands' names
        public bool ReadXml()
        {
            string[] answer = _device.Exchange($"GetCliCommands {_cliType}", _sensorId, device => device.CliCommands());
            if (answer == null)
            {
                return false;
            }

            _commandNames = XDocument.Parse(answer[0]).Descendants("Command").Select(command => (string)command.Attribute("Name")).ToList();
            return true;
        }

        public FirmwareErrorCodes SendCommand()
        {
            string name = Command.Split(' ')[0];
            if (_commandNames == null || !_commandNames.Contains(name))
            {
                _log.Error($"The device's CLI has no command {name}");
                return FirmwareErrorCodes.WrongInputParameters;
            }

            return _device.Exchange($"Cli {Command}", _sensorId, device => device.RunCli(Command)) == null ? FirmwareErrorCodes.UnknownError : FirmwareErrorCodes.NoError;
        }
    }
}
