// Stand-in for the maker's OCA client stack (command handler, connect parameters, proxies, logging):
// only what the uploaders call, over the plain TCP link of Transport.cs. A request frame holds the
// method ID (level and index, UInt16 each), the parameter count and the parameters; the response
// frame holds a status, the returned parameter count and the returned parameters.
using System;
using System.Buffers.Binary;
using System.Linq;
using Ixdalin.Stubs;
using Oca.HostInterface.Interfaces;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Ocf;

namespace Oca.HostInterface.Interfaces
{
    public static class OcfHostInterface
    {
        public static void LogInfo(String format, params Object[] args)
        {
            Console.Error.WriteLine("INFO " + format, args);
        }

        public static void LogWarning(String format, params Object[] args)
        {
            Console.Error.WriteLine("WARNING " + format, args);
        }

        public static void LogError(String format, params Object[] args)
        {
            Console.Error.WriteLine("ERROR " + format, args);
        }
    }

    public enum SocketNetworkProtocolType
    {
        Tcp,
    }
}

namespace Oca.Ocf
{
    /// <summary>
    /// A session's number; equal numbers are the same session.
    /// </summary>
    public readonly record struct OcaSessionID(Int32 Value)
    {
        public static readonly OcaSessionID Invalid = new OcaSessionID(0);

        public override String ToString()
        {
            return Value.ToString();
        }
    }

    public sealed class ConnectionLostEventArgs : EventArgs
    {
        public ConnectionLostEventArgs(OcaSessionID sessionID)
        {
            SessionID = sessionID;
        }

        public OcaSessionID SessionID { get; }
    }

    /// <summary>
    /// Where a connection goes; the protocol's parameters derive from it.
    /// </summary>
    public abstract class OcaConnectParameters
    {
        protected OcaConnectParameters(String host, UInt16 port)
        {
            Host = host;
            Port = port;
        }

        public String Host { get; }

        public UInt16 Port { get; }
    }

    /// <summary>
    /// Reads OCA values out of received parameters.
    /// </summary>
    public sealed class OcaReader
    {
        public Boolean Read(OcaUint8[] data, ref Int32 index, out OcaUint8 value)
        {
            value = default(OcaUint8);
            if (data == null || index >= data.Length)
            {
                return false;
            }
            value = data[index++];
            return true;
        }
    }

    /// <summary>
    /// Writes OCA values into parameters, big-endian.
    /// </summary>
    public sealed class OcaWriter
    {
        public Int32 GetSize(OcaUint16 value)
        {
            return 2;
        }

        public Int32 GetSize(OcaUint32 value)
        {
            return 4;
        }

        public Int32 GetSize(OcaUint8[] value)
        {
            return value.Length;
        }

        public void Write(OcaUint16 value, OcaUint8[] data, ref Int32 index)
        {
            Byte[] bytes = new Byte[2];
            BinaryPrimitives.WriteUInt16BigEndian(bytes, (UInt16)value);
            Write(bytes, data, ref index);
        }

        public void Write(OcaUint32 value, OcaUint8[] data, ref Int32 index)
        {
            Byte[] bytes = new Byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, (UInt32)value);
            Write(bytes, data, ref index);
        }

        public void Write(OcaUint8[] value, OcaUint8[] data, ref Int32 index)
        {
            value.CopyTo(data, index);
            index += value.Length;
        }

        private void Write(Byte[] bigEndian, OcaUint8[] data, ref Int32 index)
        {
            Write(bigEndian.Select(value => (OcaUint8)value).ToArray(), data, ref index);
        }
    }

    public sealed class OcaCommandHandler
    {
        private readonly SessionTable m_sessions = new SessionTable();
        private readonly OcaReader m_reader = new OcaReader();
        private readonly OcaWriter m_writer = new OcaWriter();

        internal OcaCommandHandler()
        {
            m_sessions.Lost += id => ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(new OcaSessionID(id)));
        }

        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        /// <summary>
        /// Opens a session to the host and port of the parameters; OcaSessionID.Invalid when the
        /// device cannot be reached. The network object number is taken but not used.
        /// </summary>
        public OcaSessionID Connect(UInt32 networkObjectNumber, OcaConnectParameters parameters)
        {
            return new OcaSessionID(m_sessions.Open(parameters.Host, parameters.Port));
        }

        public void Disconnect(OcaSessionID sessionID)
        {
            m_sessions.Close(sessionID.Value);
        }

        public Boolean IsSessionIDValid(OcaSessionID sessionID)
        {
            return m_sessions.IsOpen(sessionID.Value);
        }

        public OcaReader GetReader(OcaSessionID sessionID)
        {
            return IsSessionIDValid(sessionID) ? m_reader : null;
        }

        public OcaWriter GetWriter(OcaSessionID sessionID)
        {
            return IsSessionIDValid(sessionID) ? m_writer : null;
        }

        internal Byte[] Exchange(OcaSessionID sessionID, Byte[] request)
        {
            return m_sessions.Exchange(sessionID.Value, request, true);
        }
    }

    public static class OcaCommandHandlerController
    {
        public static OcaCommandHandler Instance { get; } = new OcaCommandHandler();
    }
}

namespace Oca.Ocp1
{
    public sealed class Ocp1ConnectParameters : OcaConnectParameters
    {
        /// <summary>
        /// Secure, PskIdentity, HostName and ServiceBrowser are only stored here. Connect reads
        /// just Host and Port, so a secure request still opens a plain TCP link, whereas OCA's
        /// secure connections run over TLS with the pre-shared key.
        /// </summary>
        public Ocp1ConnectParameters(OcaString host, OcaUint16 port, SocketNetworkProtocolType protocolType, Object serviceBrowser, OcaString hostName, OcaBoolean secure, OcaString pskIdentity)
            : base(host.Value, (UInt16)port)
        {
            ProtocolType = protocolType;
            ServiceBrowser = serviceBrowser;
            HostName = hostName.Value;
            Secure = secure.Value;
            PskIdentity = pskIdentity.Value;
        }

        public SocketNetworkProtocolType ProtocolType { get; }

        public Object ServiceBrowser { get; }

        public String HostName { get; }

        public Boolean Secure { get; }

        public String PskIdentity { get; }
    }
}

namespace Oca.Occ.Proxies.Managers
{
    public class OcaFirmwareManagerProxy : IDisposable
    {
        public OcaFirmwareManagerProxy(OcaSessionID sessionID)
        {
            SessionID = sessionID;
        }

        public OcaSessionID SessionID { get; }

        /// <summary>
        /// Sends the method with its parameters and waits for the device's answer;
        /// ProcessingFailed when the link failed.
        /// </summary>
        public OcaStatus SendCommandWithResponse(OcaMethodID methodID, OcaUint8 parameterCount, OcaUint8[] parameters, out OcaUint8 returnedParameterCount, out OcaUint8[] returnedParameters)
        {
            Byte[] request = new Byte[5 + parameters.Length];
            BinaryPrimitives.WriteUInt16BigEndian(request, methodID.Level);
            BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(2), methodID.Index);
            request[4] = (Byte)parameterCount;
            parameters.Select(value => (Byte)value).ToArray().CopyTo(request, 5);
            Byte[] answer = OcaCommandHandlerController.Instance.Exchange(SessionID, request);
            if (answer == null || answer.Length < 2)
            {
                returnedParameterCount = 0;
                returnedParameters = new OcaUint8[0];
                return OcaStatus.ProcessingFailed;
            }
            returnedParameterCount = answer[1];
            returnedParameters = answer.Skip(2).Select(value => (OcaUint8)value).ToArray();
            return (OcaStatus)answer[0];
        }

        public void Dispose()
        {
        }
    }

    public class OcaDeviceManagerProxy : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
