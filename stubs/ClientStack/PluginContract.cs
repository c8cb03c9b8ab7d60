// Stand-in for the host tool's plug-in contract: what an uploader offers the host and what the host
// hands an uploader, as far as the uploaders and the example host use it.
using System;
using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Omneo.FirmwareUploadTool
{
    /// <summary>
    /// An uploader as the host runs it: set host, port and image, then call ExecuteUploadStep until
    /// it returns false.
    /// </summary>
    public interface IFirmwareImageUploader : IDisposable
    {
        event EventHandler<UploadEventArgs> UploadStatus;

        event EventHandler<ProgressEventArgs> UploadProgress;

        String HostOrIpAddress { get; set; }

        Int32 Port { get; set; }

        Boolean Secure { get; set; }

        void SetData(Byte[] data, Int32 crc);

        Boolean ExecuteUploadStep();
    }

    public interface IFirmwareUploadManagerUser
    {
        void SetFirmwareUploadManager(IFirmwareUploadManager firmwareUploadManager);
    }

    /// <summary>
    /// What the host knows of the devices on the network.
    /// </summary>
    public interface IFirmwareUploadManager
    {
        event EventHandler<DiscoveredDeviceEventArgs> DeviceDiscovered;

        String PskIdentity { get; }

        String GetDeviceRegistrationType(String hostOrIpAddress);

        String GetDeviceDomainName(String hostOrIpAddress);

        UInt16 GetDevicePort(String hostOrIpAddress);

        Object GetServiceBrowser(String registrationType, String domainName);
    }

    public sealed class DiscoveredDeviceEventArgs : EventArgs
    {
        public DiscoveredDeviceEventArgs(Boolean added, String hostName, String hostIpAddress, UInt16 port, String registrationType)
        {
            Added = added;
            HostName = hostName;
            HostIpAddress = hostIpAddress;
            Port = port;
            RegistrationType = registrationType;
        }

        public Boolean Added { get; }

        public String HostName { get; }

        public String HostIpAddress { get; }

        public UInt16 Port { get; }

        public String RegistrationType { get; }
    }

    public sealed class UploadEventArgs : EventArgs
    {
        public UploadEventArgs(OcpComponent component, String hostOrIpAddress, Int32 port, FirmwareUploadStatus status)
        {
            Component = component;
            HostOrIpAddress = hostOrIpAddress;
            Port = port;
            Status = status;
        }

        public OcpComponent Component { get; }

        public String HostOrIpAddress { get; }

        public Int32 Port { get; }

        public FirmwareUploadStatus Status { get; }
    }

    public sealed class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(OcpComponent component, String hostOrIpAddress, Int32 port, Double progress)
        {
            Component = component;
            HostOrIpAddress = hostOrIpAddress;
            Port = port;
            Progress = progress;
        }

        public OcpComponent Component { get; }

        public String HostOrIpAddress { get; }

        public Int32 Port { get; }

        public Double Progress { get; }
    }

    public enum FirmwareUploadStatus
    {
        Uploading,
        Updated,
        Failed,
    }

    public static class FirmwareUploadManagerHelpers
    {
        public const String REG_TYPE_OCA = "_oca._tcp.";
        public const String REG_TYPE_OCA_SEC = "_ocasec._tcp.";
        public const UInt32 FWUT_OCA_NETWORK_ONO = 1;
    }
}
