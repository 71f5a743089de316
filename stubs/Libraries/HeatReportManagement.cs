// Stand-in for the maker's HeatReportManagement library: listens in the background for the heat reports that the device sends unsolicited.
using System;
using System.Threading;
using DigitizerTools.Common;
using NCPTransport;

namespace HeatReportManagement
{
    public class HeatReportListener
    {
        private readonly AccessNcpTransport _device;
        private volatile bool _listening;

        // The device type and the sensor flags choose among a real device's reports; the stand-in device sends one kind
        public HeatReportListener(ref AccessNcpTransport device, DeviceType deviceType, bool isMultiSensor, bool isRightScreen)
        {
            _device = device;
        }

        public event Action<byte[]> ReportReady;

        public void StartListen()
        {
            _listening = true;
            new Thread(() =>
            {
                while (_listening)
                {
                    byte[] report = _device.ReadReport();
                    if (report == null)
                    {
                        Thread.Sleep(10);
                    }
                    else
                    {
                        ReportReady?.Invoke(report);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        // Called from inside a ReportReady handler too, so it only tells the listener to stop
        public void StopListen()
        {
            _listening = false;
        }

        public static byte[,] ConvertByteArrayTo2DHeatMap(byte[] report, int height, int width)
        {
            var map = new byte[height, width];
            Buffer.BlockCopy(report, 0, map, 0, Math.Min(report.Length, height * width));
            return map;
        }
    }
}
