// The example host's IFirmwareUploadManager: what the host tool knows of the one device it uploads
// to, from the command line and then from the device's announcements (its DNS-SD browsing).
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ixdalin.Omneo.FirmwareUploadTool;
using Ixdalin.Omneo.HostInterface.Interfaces;

namespace Example
{
    public sealed class ExampleUploadManager : IFirmwareUploadManager
    {
        private readonly String m_host;
        private String m_registrationType;
        private UInt16 m_port;

        public ExampleUploadManager(String host, UInt16 port, String registrationType)
        {
            m_host = host;
            m_port = port;
            m_registrationType = registrationType;
        }

        public event EventHandler<DiscoveredDeviceEventArgs> DeviceDiscovered;

        public String PskIdentity
        {
            get { return OmneoHostInterface.DefaultPskIdentity; }
        }

        public String GetDeviceRegistrationType(String hostOrIpAddress)
        {
            return m_registrationType;
        }

        public String GetDeviceDomainName(String hostOrIpAddress)
        {
            return "local.";
        }

        public UInt16 GetDevicePort(String hostOrIpAddress)
        {
            return m_port;
        }

        public Object GetServiceBrowser(String registrationType, String domainName)
        {
            return null;
        }

        /// <summary>
        /// Hears the device stand-in's announcements on UDP port udpPort of 127.0.0.1.
        /// </summary>
        public void ListenForAnnouncements(Int32 udpPort)
        {
            UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
            new Thread(() =>
            {
                IPEndPoint sender = null;
                while (true)
                {
                    Announce(Encoding.ASCII.GetString(udp.Receive(ref sender)));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Takes one announcement, "registration-type host-name ip port": the device's registration
        /// type and port when it is this device, then DeviceDiscovered.
        /// </summary>
        public void Announce(String announcement)
        {
            String[] parts = announcement.Split(' ');
            UInt16 port = UInt16.Parse(parts[3]);
            if (m_host.Equals(parts[1], StringComparison.OrdinalIgnoreCase) || m_host.Equals(parts[2], StringComparison.OrdinalIgnoreCase))
            {
                m_registrationType = parts[0];
                m_port = port;
            }
            DeviceDiscovered?.Invoke(this, new DiscoveredDeviceEventArgs(true, parts[1], parts[2], port, parts[0]));
        }
    }
}
