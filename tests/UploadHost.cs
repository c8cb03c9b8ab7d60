using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DeviceStandIn;
using Example;
using Ixdalin.Omneo.FirmwareUploadTool;
using Ixdalin.Stubs;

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

    /// <summary>
    /// An OCP device that starts every update in its bootloader, takes every call and always
    /// reports the same firmware manager state: one that stays out of step with the uploader.
    /// </summary>
    internal sealed class StuckDevice
    {
        private readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);

        public StuckDevice(Byte state)
        {
            m_listener.Start();
            new Thread(() =>
            {
                Byte[] request;
                using (NetworkStream stream = m_listener.AcceptTcpClient().GetStream())
                {
                    try
                    {
                        while ((request = FrameLink.Read(stream)) != null)
                        {
                            Methods.Enqueue(request[2]);
                            if (request[3] == 0)
                            {
                                FrameLink.Write(stream, request[2] == 70 ? new Byte[] { 0, 1, 0 } : request[2] == 75 ? new Byte[] { 0, 1, state } : new Byte[] { 0, 0 });
                            }
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public Int32 Port
        {
            get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// The method index of each call, in order.
        /// </summary>
        public ConcurrentQueue<Int32> Methods { get; } = new ConcurrentQueue<Int32>();
    }
}
