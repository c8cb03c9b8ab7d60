/*
 * Declares enums for device mode, firmware manager states with explicit byte codes, and component
 * identifiers.
 */
namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.DSS
{
    /// <summary>
    /// Values are implicit, so bootloader is 0, application 1, error 2.
    /// </summary>
    enum DSSDeviceMode : byte
    {
        DSS_BOOTLOADER_MODE,
        DSS_APPLICATION_MODE,
        DSS_ERROR_MODE
    }

    enum DSSOCAFirmwareManagerState : byte
    {
        Updating = 0x40,
        Error = 0x41,
        Reset = 0x42,
        Ready = 0x43,
        Received = 0x44,
        Operational = 0x45,
        Maximum = 0xFF,
    }

    enum ExtendedOcpComponent
    {
        DSSBootloader = 0x18,
        DSSClient = 0x0140
    }
}
