// Stand-in for the maker's OCP client stack: only what the uploaders call, over the plain TCP link of
// Transport.cs. A request frame holds the class ID (UInt16), the method index, a flag that is 1 when
// no response is wanted, and the request bytes; the response frame holds a status and the response
// bytes.
using System;
using System.Buffers.Binary;
using Ixdalin.CAP.OCP.Data;
using Ixdalin.CAP.OCP.IBonjourServices;
using Ixdalin.Omneo.Helpers;
using Ixdalin.Stubs;

namespace Ixdalin.CAP.OCP.IBonjourServices
{
    public interface IServiceBrowser
    {
    }
}

namespace Ixdalin.CAP.OCP.Data
{
    /// <summary>
    /// A session's number; equal numbers are the same session.
    /// </summary>
    public readonly record struct SessionID(Int32 Value)
    {
        public static readonly SessionID INVALID = new SessionID(0);

        public override String ToString()
        {
            return Value.ToString();
        }
    }

    public enum OcpStatus : byte
    {
        OCP_OK = 0,
        OCP_ERROR = 1,
    }

    public enum OcpComponent : ushort
    {
        OCP_COMPONENT_ISIS_BOOTLOADER = 0x18,
        OCP_COMPONENT_OKPFIRMWARE_BOOTLOADER = 24,
        OCP_COMPONENT_OKPFIRMWARE_FPGA = 25,
        OCP_COMPONENT_OKPFIRMWARE_CLIENT = 26,
        OCP_COMPONENT_OMNEO_DEVICE_REBOOT = 66,
        OCP_COMPONENT_ISIS_APPLICATION = 0x140,
        APPLICATION_DSP = 0x141,
        OKP_LOGIC = 0x142,
        OKP_DUALCOL_PROGFILE = 0x143,
    }

    public sealed class OcpClassID
    {
        public OcpClassID(UInt16 value)
        {
            Value = value;
        }

        public UInt16 Value { get; }
    }

    public sealed class OcpMethodID
    {
        public OcpMethodID(OcpClassID classID, Byte index)
        {
            ClassID = classID;
            Index = index;
        }

        public OcpClassID ClassID { get; }

        public Byte Index { get; }
    }
}

namespace Ixdalin.CAP.OCP
{
    public sealed class ConnectionLostEventArgs : EventArgs
    {
        public ConnectionLostEventArgs(SessionID sessionID)
        {
            SessionID = sessionID;
        }

        public SessionID SessionID { get; }
    }

    public sealed class OcpCommandHandlerController
    {
        private readonly SessionTable m_sessions = new SessionTable();

        private OcpCommandHandlerController()
        {
            m_sessions.Lost += id => ConnectionLost?.Invoke(this, new ConnectionLostEventArgs(new SessionID(id)));
        }

        public static OcpCommandHandlerController Instance { get; } = new OcpCommandHandlerController();

        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        /// <summary>
        /// Opens a session to host:port; SessionID.INVALID when the device cannot be reached. The
        /// secure flag, the reconnect flag and the browser are taken but the link is plain TCP.
        /// </summary>
        public SessionID Connect(String host, UInt16 port, Boolean secure, Boolean reconnect, IServiceBrowser serviceBrowser)
        {
            return new SessionID(m_sessions.Open(host, port));
        }

        public void Disconnect(SessionID sessionID)
        {
            m_sessions.Close(sessionID.Value);
        }

        public Boolean IsSessionIDValid(SessionID sessionID)
        {
            return m_sessions.IsOpen(sessionID.Value);
        }

        internal Byte[] Exchange(SessionID sessionID, Byte[] request, Boolean responseWanted)
        {
            return m_sessions.Exchange(sessionID.Value, request, responseWanted);
        }
    }
}

namespace Ixdalin.CAP.OCP.Proxies
{
    public class OcpFirmwareManagerProxy : BaseClass
    {
        public static readonly OcpClassID ClassID = new OcpClassID(3);

        private readonly SessionID m_sessionID;

        /// <summary>
        /// The two flags are taken as the callers give them; the stand-in does not act on them.
        /// </summary>
        public OcpFirmwareManagerProxy(SessionID sessionID, Boolean firstFlag, Boolean secondFlag)
        {
            m_sessionID = sessionID;
        }

        /// <summary>
        /// Sends the request and waits for the device's answer; OCP_ERROR when the link failed.
        /// </summary>
        public OcpStatus SendCommandWithResponse(OcpMethodID methodID, Byte[] data, out Byte[] response)
        {
            Byte[] answer = OcpCommandHandlerController.Instance.Exchange(m_sessionID, Request(methodID, data, false), true);
            if (answer == null || answer.Length == 0)
            {
                response = null;
                return OcpStatus.OCP_ERROR;
            }
            response = answer.AsSpan(1).ToArray();
            return (OcpStatus)answer[0];
        }

        /// <summary>
        /// Sends the request without waiting for an answer; false when it could not be sent.
        /// </summary>
        public Boolean SendCommand(OcpMethodID methodID, Byte[] data)
        {
            return OcpCommandHandlerController.Instance.Exchange(m_sessionID, Request(methodID, data, true), false) != null;
        }

        private static Byte[] Request(OcpMethodID methodID, Byte[] data, Boolean noResponse)
        {
            Byte[] request = new Byte[4 + data.Length];
            BinaryPrimitives.WriteUInt16BigEndian(request, methodID.ClassID.Value);
            request[2] = methodID.Index;
            request[3] = noResponse ? (Byte)1 : (Byte)0;
            data.CopyTo(request, 4);
            return request;
        }
    }
}
