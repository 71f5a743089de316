/*
 * Extends the NCP protocol base with two configuration queries that share the device transport
 * held by the base class. Each query sends a zero-filled request sized to the expected reply
 * struct through Send. It then converts the reply bytes into that struct and wraps the struct in a
 * result type.
 */
namespace Digitizer.MapsTool.Logic
{
    using System.Runtime.InteropServices;
    using DigitizerTools.Common;
    using DigitizerTools.Common.Structs;
    using NCPTransport;
    using ToolboxOne.Common;

    public class MapsNcpProtocol : NcpProtocol
    {
        public MapsNcpProtocol(ref AccessNcpTransport device, byte entity = 0) : base(ref device, entity)
        {
        }

        public SensorConfiguration GetConfiguration(uint timeout = 3000)
        {
            SensorConfiguration ret = new SensorConfiguration();
            // Only the buffer's length matters: it equals the marshalled size of the payload
            // struct, and its contents stay zero.
            byte[] bufferIn = new byte[Marshal.SizeOf(typeof(SensorConfigurationPayload))];

            var recData = this.Send(MessageGroup.Configuration, AnalysisToolCodes.GetSensorConfiguration, bufferIn, timeout);
            // Only the struct (Item1) of the returned tuple is used.
            var configurationPayload = StructBytesConvertor.BytesToStruct<SensorConfigurationPayload>(recData).Item1;

            // The standard antenna counts win when both are nonzero; otherwise the large-screen
            // pair is tried, e.g. standard 0x0 with large-screen 40x60 yields 40x60.
            if (configurationPayload.HorizontalAntennas > 0 && configurationPayload.VerticalAntennas > 0)
            {
                ret = new SensorConfiguration { HorizontalAntennas = configurationPayload.HorizontalAntennas, VerticalAntennas = configurationPayload.VerticalAntennas };
            }
            else if (configurationPayload.HorizontalAntennasLargeScreen > 0 && configurationPayload.VerticalAntennasLargeScreen > 0)
            {
                ret = new SensorConfiguration { HorizontalAntennas = configurationPayload.HorizontalAntennasLargeScreen, VerticalAntennas = configurationPayload.VerticalAntennasLargeScreen };
            }
            else
            {
                // Throwing here means callers never receive a sensor with a zero dimension.
                throw new CommandFailedException("Received screen size 0");
            }

            return ret;
        }

        public RegionConfiguration GetRegionConfiguration(uint timeout = 3000)
        {
            byte[] bufferIn = new byte[Marshal.SizeOf(typeof(RegionConfigurationByteAntIndices))];

            // bypass writeerror logs in case of an old device
            var errorAction = this._device.OnWriteErrorAction;
            this._device.OnWriteErrorAction = null;
            var recData = this.Send(MessageGroup.Configuration, AnalysisToolCodes.GetRegionConfiguration, bufferIn, timeout);
            // Restores the saved callback so later sends report write errors again.
            this._device.OnWriteErrorAction = errorAction;
            var configurationPayload = StructBytesConvertor.BytesToStruct<RegionConfigurationByteAntIndices>(recData);

            return new RegionConfiguration(configurationPayload.Item1);
        }
    }
}
