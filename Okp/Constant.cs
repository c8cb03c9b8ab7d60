/*
 * Numeric codes for OKP uploads: extended component identifiers, byte-sized firmware manager
 * states and device modes.
 */
namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.Okp
{
    internal enum ExtendedOcpComponent
    {
        OKPBootloader = 24,
        OKPFPGA = 25,
        OKPClient = 26,
        OKPReboot = 66
    }

    internal enum OKPOCAFirmwareManagerState : byte
    {
        Updating = 64,
        Error = 65,
        Reset = 66,
        Ready = 67,
        Received = 68,
        Operational = 69,
        Maximum = 255
    }

    internal enum OkpDeviceMode : byte
    {
        /// <summary>
        /// Implicit values: bootloader mode is 0, application mode 1 and error mode 2.
        /// </summary>
        OKP_BOOTLOADER_MODE,
        OKP_APPLICATION_MODE,
        OKP_ERROR_MODE,
    }
}
