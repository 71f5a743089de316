// Stand-in for the maker's TelmetryInfra library: there is no telemetry service here, so the client logs what it is handed.
using System;
using NLog;

namespace TelmetryInfra
{
    public class HostTelemetryClient
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public void TrackException(Exception exception)
        {
            _log.Error(exception, "Telemetry: exception tracked");
        }
    }
}
