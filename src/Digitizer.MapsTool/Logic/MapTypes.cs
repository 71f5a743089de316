/*
 * Byte-valued codes that identify the kinds of map a digitizer device stores, in flash or RAM.
 */
namespace Digitizer.MapsTool.Logic
{
    public enum DeviceMapType : byte
    {
        FlashTrack = 0x01,

        RamTrack = 0x10,

        Relative = 37,

        CalibrationSearchMap = 0x40,

        ActiveSearchMap = 0x41,

        RamOtfcRelativeDelta = 0x50,

        RamActivePenCalibration = 0x51,

        FlashPenCalibration = 0x60,

        DiffMaps = 0x61,
    }
}
