using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Hashing;
using DeviceStandIn;
using Example;
using Ixdalin.Omneo.FirmwareUploadTool;

namespace Tests
{
    /// <summary>
    /// What the host saw of one upload.
    /// </summary>
    internal sealed class UploadRun
    {
        public List<FirmwareUploadStatus> Statuses { get; } = new List<FirmwareUploadStatus>();

        public List<Double> Progress { get; } = new List<Double>();

        public Boolean Ended { get; set; }

        public Int32 Steps { get; set; }
    }

    /// <summary>
    /// Runs uploads the way the host tool does, against a device stand-in in this process.
    /// </summary>
    internal static class UploadHost
    {
        public static FirmwareDevice StartDevice(String kind, String protocol, String mode, Int32 announcePort = 0)
        {
            FirmwareDevice device = new FirmwareDevice(kind, protocol, mode, 0, announcePort);
            device.Start();
            return device;
        }

        public static Byte[] Image(Int32 length)
        {
            Byte[] image = new Byte[length];
            new Random(length).NextBytes(image);
            return image;
        }

        public static T Prepare<T>(T uploader, ExampleUploadManager manager, Int32 port, Byte[] image, Int32 crcOffset = 0)
            where T : IFirmwareImageUploader
        {
            ((IFirmwareUploadManagerUser)uploader).SetFirmwareUploadManager(manager);
            uploader.HostOrIpAddress = "127.0.0.1";
            uploader.Port = port;
            uploader.SetData(image, (Int32)Crc32.HashToUInt32(image) + crcOffset);
            return uploader;
        }

        /// <summary>
        /// Calls ExecuteUploadStep until it returns false, for at most limitSeconds; afterStep runs
        /// after each step.
        /// </summary>
        public static UploadRun Run(IFirmwareImageUploader uploader, Int32 limitSeconds = 30, Action afterStep = null)
        {
            UploadRun run = new UploadRun();
            uploader.UploadStatus += (sender, e) => run.Statuses.Add(e.Status);
            uploader.UploadProgress += (sender, e) => run.Progress.Add(e.Progress);
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < limitSeconds)
            {
                run.Steps++;
                if (!uploader.ExecuteUploadStep())
                {
                    run.Ended = true;
                    break;
                }
                afterStep?.Invoke();
            }
            return run;
        }
    }
}
