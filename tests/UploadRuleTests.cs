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
    public class UploadRuleTests
    {
        [Fact]
        public void EmptyImageEndsFailedWithoutConnecting()
        {
            // No device listens: a connect would be retried for two minutes.
            foreach (IFirmwareImageUploader uploader in new IFirmwareImageUploader[] { new DSSClient(), new OKPClient() })
            {
                UploadRun run = UploadHost.Run(UploadHost.Prepare(uploader, new ExampleUploadManager("127.0.0.1", 1, "_ocp._tcp."), 1, new Byte[0]));

                Assert.Equal(3, run.Steps);
                Assert.Equal(new[] { FirmwareUploadStatus.Failed }, run.Statuses);
            }
        }

        [Theory]
        [InlineData("dss")]
        [InlineData("okp")]
        public void WrongCrcEndsFailed(String kind)
        {
            FirmwareDevice device = UploadHost.StartDevice(kind, "ocp", "bootloader");
            IFirmwareImageUploader uploader = kind == "dss" ? new DSSClient() : new OKPClient();
            UploadRun run = UploadHost.Run(UploadHost.Prepare(uploader, new ExampleUploadManager("127.0.0.1", (UInt16)device.Port, "_ocp-updt._tcp."), device.Port, UploadHost.Image(1500), 1));

            Assert.Equal(FirmwareUploadStatus.Failed, run.Statuses.Last());
            Assert.Equal(1500, device.Image.Length);
            Assert.False(device.Verified);
            device.Stop();
        }

        [Fact]
        public void UnknownRegistrationTypeEndsFailed()
        {
            UploadRun run = UploadHost.Run(UploadHost.Prepare(new OKPFPGA(), new ExampleUploadManager("127.0.0.1", 1, "_http._tcp."), 1, UploadHost.Image(10)));

            Assert.True(run.Ended);
            Assert.Equal(FirmwareUploadStatus.Failed, run.Statuses.Last());
        }

        [Fact]
        public void DssDeviceInErrorModeOverOcaEndsFailed()
        {
            FirmwareDevice device = UploadHost.StartDevice("dss", "oca", "error");
            UploadRun run = UploadHost.Run(UploadHost.Prepare(new DSSClient(), new ExampleUploadManager("127.0.0.1", (UInt16)device.Port, "_oca._tcp."), device.Port, UploadHost.Image(10)));

            Assert.True(run.Ended);
            Assert.Equal(FirmwareUploadStatus.Failed, run.Statuses.Last());
            Assert.Empty(device.Image);
            device.Stop();
        }

        [Fact]
        public void SecureUploaderTakesDiscoveredPort9470As9471()
        {
            foreach (IFirmwareImageUploader uploader in new IFirmwareImageUploader[] { new DSSClient(), new OKPClient() })
            {
                ExampleUploadManager manager = new ExampleUploadManager("127.0.0.1", 1, "_oca._tcp.");
                UploadHost.Prepare(uploader, manager, 1, UploadHost.Image(10));
                uploader.Secure = true;
                uploader.ExecuteUploadStep();

                manager.Announce("_ocp-updt._tcp. device.local 127.0.0.1 9470");

                Assert.Equal(9471, uploader.Port);
            }
        }

        [Fact]
        public void OkpUploadEndsFailedWhenTheDeviceDropsTheConnectionMidTransfer()
        {
            FirmwareDevice device = UploadHost.StartDevice("okp", "ocp", "bootloader");
            OKPClient uploader = UploadHost.Prepare(new OKPClient(), new ExampleUploadManager("127.0.0.1", (UInt16)device.Port, "_ocp-updt._tcp."), device.Port, UploadHost.Image(20000));

            // Stopped right after the first packet was sent: the uploader is waiting for its
            // acknowledgement.
            UploadRun run = UploadHost.Run(uploader, 10, () =>
            {
                if (device.Image.Length > 0)
                {
                    device.Stop();
                }
            });

            Assert.True(run.Ended);
            Assert.Equal(FirmwareUploadStatus.Failed, run.Statuses.Last());
        }
    }
}
