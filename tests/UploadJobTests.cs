using System;
using System.Linq;
using DeviceStandIn;
using Example;
using Ixdalin.Omneo.FirmwareUploadTool;
using Ixdalin.Omneo.FirmwareUploadTool.Upload.DSS;
using Ixdalin.Omneo.FirmwareUploadTool.Upload.Okp;
using Xunit;

namespace Tests
{
    public class UploadJobTests
    {
        private static void AssertDelivered(FirmwareDevice device, Byte[] image, UInt16 component, UploadRun run)
        {
            Assert.True(run.Ended);
            Assert.Equal(FirmwareUploadStatus.Updated, run.Statuses.Last());
            Assert.Equal(image, device.Image);
            Assert.Equal(component, device.Component);
            Assert.True(device.Verified);
        }

        [Theory]
        [InlineData("ocp", "bootloader", "_ocp-updt._tcp.")]
        [InlineData("oca", "application", "_oca._tcp.")]
        public void DssClientDeliversTheWholeImage(String protocol, String mode, String registrationType)
        {
            FirmwareDevice device = UploadHost.StartDevice("dss", protocol, mode);
            Byte[] image = UploadHost.Image(2500);
            using (DSSClient uploader = UploadHost.Prepare(new DSSClient(), new ExampleUploadManager("127.0.0.1", (UInt16)device.Port, registrationType), device.Port, image))
            {
                UploadRun run = UploadHost.Run(uploader);

                AssertDelivered(device, image, 0x140, run);
                Assert.Equal(new Double[] { 32.768, 65.536, 80, 100 }, run.Progress.Select(progress => Math.Round(progress, 3)));
            }
            device.Stop();
        }

        [Fact]
        public void OkpUploadersOverOcpDeliverToTheirOwnComponents()
        {
            Byte[] image = UploadHost.Image(2500);
            IFirmwareImageUploader[] uploaders = { new OKPBootloader(), new OKPClient(), new OKPFPGA(), new OKPReboot() };
            UInt16[] components = { 24, 26, 25, 66 };
            for (Int32 index = 0; index < uploaders.Length; index++)
            {
                FirmwareDevice device = UploadHost.StartDevice("okp", "ocp", "bootloader");
                using (IFirmwareImageUploader uploader = UploadHost.Prepare(uploaders[index], new ExampleUploadManager("127.0.0.1", (UInt16)device.Port, "_ocp-updt._tcp."), device.Port, image))
                {
                    AssertDelivered(device, image, components[index], UploadHost.Run(uploader));
                }
                device.Stop();
            }
        }

        [Fact]
        public void OkpClientOverOcaInItsBootloaderDeliversTheWholeImage()
        {
            FirmwareDevice device = UploadHost.StartDevice("okp", "oca", "bootloader");
            Byte[] image = UploadHost.Image(2500);
            using (OKPClient uploader = UploadHost.Prepare(new OKPClient(), new ExampleUploadManager("127.0.0.1", (UInt16)device.Port, "_oca._tcp."), device.Port, image))
            {
                AssertDelivered(device, image, 26, UploadHost.Run(uploader));
            }
            device.Stop();
        }
    }

    /// <summary>
    /// A class of its own, so that its 40 s wait runs beside the other tests.
    /// </summary>
    public class OkpOcaUploadJobTests
    {
        [Fact]
        public void OkpClientOverOcaFollowsTheDeviceIntoItsBootloader()
        {
            Int32 announcePort;
            using (System.Net.Sockets.UdpClient probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            {
                announcePort = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            ExampleUploadManager manager = new ExampleUploadManager("127.0.0.1", 0, "_oca._tcp.");
            manager.ListenForAnnouncements(announcePort);
            FirmwareDevice device = UploadHost.StartDevice("okp", "oca", "application", announcePort);
            Byte[] image = UploadHost.Image(2500);
            using (OKPClient uploader = UploadHost.Prepare(new OKPClient(), manager, device.Port, image))
            {
                UploadRun run = UploadHost.Run(uploader, 90);

                Assert.True(run.Ended);
                Assert.Equal(FirmwareUploadStatus.Updated, run.Statuses.Last());
                Assert.Equal(image, device.Image);
                Assert.Equal(26, device.Component);
                Assert.True(device.Verified);
            }
            device.Stop();
        }
    }
}
