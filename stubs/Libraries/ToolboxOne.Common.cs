// Stand-in for the maker's ToolboxOne.Common library: the base of the host's firmware tools and their communication dump.
using System;
using System.IO;
using NCPTransport;
using NLog;
using TelmetryInfra;

namespace ToolboxOne.Common
{
    public abstract class FirmwareToolBase
    {
        protected static readonly Logger _log = LogManager.GetCurrentClassLogger();
        protected HostTelemetryClient _telemetryClient = new HostTelemetryClient();
        protected AccessNcpTransport _device;

        public abstract string Author();

        public abstract string ToolDescription { get; }

        protected abstract void ConfigSpecificOptions(object option);

        protected abstract int Execute();

        // The host's one call: hands the parsed options to the tool, then runs it
        public int Run(object option)
        {
            ConfigSpecificOptions(option);
            return Execute();
        }

        // The ports serve remote execution, which the stand-in transport does not offer
        protected bool ConnectDevice(string deviceId, int generalPort, int unsolicitedPort, bool verbose, string dumpCsvPath)
        {
            _device = AccessNcpTransport.Open(deviceId, verbose, dumpCsvPath);
            if (_device == null)
            {
                _log.Error("Failed to connect to the device");
                return false;
            }

            _device.OnWriteErrorAction = message => _log.Error(message);
            return true;
        }

        protected void DisconnectDevice()
        {
            _device = null;
        }

        protected void CloseCommunicationDump(int returnCode, CommunicationDump communicationDump)
        {
            File.AppendAllText(communicationDump.FileName, $"Return code,{returnCode}{Environment.NewLine}");
        }
    }

    public class CommunicationDump
    {
        public CommunicationDump(HostTelemetryClient telemetryClient)
        {
        }

        public string TestName { get; set; }

        public string FileName { get; private set; }

        public string SetDumpFileName()
        {
            FileName = $"{TestName}_{DateTime.Now:yyyy-MM-dd_HH_mm_ss_fff}.csv";
            return FileName;
        }
    }
}
