// The example host: does the host tool's part for one upload. It loads an uploader by its class name,
// hands it an ExampleUploadManager, sets host, port, secure and image, and calls ExecuteUploadStep
// until it returns false.
using System;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using Ixdalin.Omneo.FirmwareUploadTool;
using Ixdalin.Omneo.FirmwareUploadTool.Upload.DSS;

namespace Example
{
    public static class Program
    {
        public static Int32 Main(String[] args)
        {
            Int32 port;
            // Index of the --discovery switch, or -1 when it is absent; the check below rejects
            // the call when no port argument follows the switch.
            Int32 discoveryIndex = Array.IndexOf(args, "--discovery");
            // Looks in the assembly holding DSSClient for a concrete IFirmwareImageUploader whose
            // simple name equals args[0]; with fewer than five arguments it stays null, so the
            // short-circuit check rejects the call before args[2] to args[4] are read.
            Type uploaderType = args.Length < 5 ? null : typeof(DSSClient).Assembly.GetTypes()
                .FirstOrDefault(type => type.Name == args[0] && !type.IsAbstract && typeof(IFirmwareImageUploader).IsAssignableFrom(type));
            if (uploaderType == null || !Int32.TryParse(args[2], out port) || !File.Exists(args[4]) || (discoveryIndex >= 0 && discoveryIndex + 1 >= args.Length))
            {
                Console.Error.WriteLine("usage: Example DSSClient|OKPBootloader|OKPClient|OKPFPGA|OKPReboot <host> <port> <registration type> <image file> [--secure] [--discovery P]");
                return 2;
            }

            ExampleUploadManager manager = new ExampleUploadManager(args[1], (UInt16)port, args[3]);
            if (discoveryIndex >= 0)
            {
                // Listening starts before the uploader is created, so announcements that arrive
                // during the upload can still change the manager's registration type and port.
                manager.ListenForAnnouncements(Int32.Parse(args[discoveryIndex + 1]));
            }
            Byte[] image = File.ReadAllBytes(args[4]);
            // Stays Failed when the uploader never raises a status event, which gives exit code 1.
            FirmwareUploadStatus lastStatus = FirmwareUploadStatus.Failed;
            using (IFirmwareImageUploader uploader = (IFirmwareImageUploader)Activator.CreateInstance(uploaderType))
            {
                ((IFirmwareUploadManagerUser)uploader).SetFirmwareUploadManager(manager);
                uploader.HostOrIpAddress = args[1];
                uploader.Port = port;
                uploader.Secure = args.Contains("--secure");
                // CRC-32 of the whole image; the unsigned result is cast to Int32 bit for bit, so
                // any value above Int32.MaxValue becomes negative.
                uploader.SetData(image, (Int32)Crc32.HashToUInt32(image));
                uploader.UploadStatus += (sender, e) =>
                {
                    // Each event overwrites the previous one, so only the final reported status
                    // decides the exit code.
                    lastStatus = e.Status;
                    Console.WriteLine("Status {0} ({1} on {2}:{3})", e.Status, e.Component, e.HostOrIpAddress, e.Port);
                };
                uploader.UploadProgress += (sender, e) => Console.WriteLine("Progress {0:0.#} %", e.Progress);
                // Each call runs one step of the upload.
                while (uploader.ExecuteUploadStep())
                {
                }
            }
            // Exit code 0 only when the last reported status is Updated.
            return lastStatus == FirmwareUploadStatus.Updated ? 0 : 1;
        }
    }
}
