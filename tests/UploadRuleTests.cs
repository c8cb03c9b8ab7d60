using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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

        [Theory]
        [InlineData("dss", "oca")]
        [InlineData("dss", "ocp")]
        [InlineData("okp", "oca")]
        [InlineData("okp", "ocp")]
        public void DeviceInErrorModeEndsFailed(String kind, String protocol)
        {
            FirmwareDevice device = UploadHost.StartDevice(kind, protocol, "error");
            IFirmwareImageUploader uploader = kind == "dss" ? new DSSClient() : new OKPClient();
            UploadRun run = UploadHost.Run(UploadHost.Prepare(uploader, new ExampleUploadManager("127.0.0.1", (UInt16)device.Port, "_" + protocol + "._tcp."), device.Port, UploadHost.Image(10)));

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

        /// <summary>
        /// 0x43: the device never reports Updating; 0x40: it never acknowledges a packet. The
        /// upload fails and still ends the image update (method 74).
        /// </summary>
        [Theory]
        [InlineData("dss", 0x43)]
        [InlineData("okp", 0x43)]
        [InlineData("okp", 0x40)]
        public void UploadEndsFailedWhenTheDeviceStaysInOneState(String kind, Byte state)
        {
            StuckDevice device = new StuckDevice(state);
            IFirmwareImageUploader uploader = kind == "dss" ? new DSSClient() : new OKPClient();
            UploadRun run = UploadHost.Run(UploadHost.Prepare(uploader, new ExampleUploadManager("127.0.0.1", (UInt16)device.Port, "_ocp-updt._tcp."), device.Port, UploadHost.Image(2500)), 40);

            Assert.True(run.Ended);
            Assert.Equal(FirmwareUploadStatus.Failed, run.Statuses.Last());
            Assert.True(SpinWait.SpinUntil(() => device.Methods.Contains(74), 5000));
        }
    }

    /// <summary>
    /// Classes of their own, so that their long waits run beside the other tests.
    /// </summary>
    public class OkpOperationalWaitTests
    {
        [Fact]
        public void OkpUploadEndsFailedWhenTheDeviceIsNotBackAfterVerification()
        {
            FirmwareDevice device = UploadHost.StartDevice("okp", "ocp", "bootloader");
            OKPClient uploader = UploadHost.Prepare(new OKPClient(), new ExampleUploadManager("127.0.0.1", (UInt16)device.Port, "_ocp-updt._tcp."), device.Port, UploadHost.Image(2500));

            UploadRun run = UploadHost.Run(uploader, 75, () =>
            {
                if (device.Verified)
                {
                    device.Stop();
                }
            });

            Assert.True(run.Ended);
            Assert.Equal(FirmwareUploadStatus.Failed, run.Statuses.Last());
        }
    }

    public class ReconnectWaitTests
    {
        /// <summary>
        /// The DSS device never comes back from its reboot; the OKP device comes back in its
        /// bootloader, but no announcement tells the uploader so.
        /// </summary>
        [Fact]
        public async Task UploadEndsFailedWhenTheDeviceIsNotBackAfterItsReboot()
        {
            FirmwareDevice dssDevice = UploadHost.StartDevice("dss", "ocp", "application");
            FirmwareDevice okpDevice = UploadHost.StartDevice("okp", "oca", "application");
            Int32 dssSteps = 0;
            Task<UploadRun> dssRun = Task.Run(() => UploadHost.Run(UploadHost.Prepare(new DSSClient(), new ExampleUploadManager("127.0.0.1", (UInt16)dssDevice.Port, "_ocp._tcp."), dssDevice.Port, UploadHost.Image(10)), 180, () =>
            {
                // The fourth step is Start, which sends the device into its reboot.
                if (++dssSteps == 4)
                {
                    dssDevice.Stop();
                }
            }));
            UploadRun okpRun = UploadHost.Run(UploadHost.Prepare(new OKPClient(), new ExampleUploadManager("127.0.0.1", (UInt16)okpDevice.Port, "_oca._tcp."), okpDevice.Port, UploadHost.Image(10)), 180);

            foreach (UploadRun run in new[] { await dssRun, okpRun })
            {
                Assert.True(run.Ended);
                Assert.Equal(FirmwareUploadStatus.Failed, run.Statuses.Last());
            }
            okpDevice.Stop();
        }
    }
}
