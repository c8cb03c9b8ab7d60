// Stand-in for the maker's client stack (the Ixdalin.Omneo.DataTypes and HostInterface types): only what the uploaders use.
using System;
using System.Buffers.Binary;
using Oca.Occ.DataTypes;

namespace Ixdalin.Omneo.DataTypes
{
    /// <summary>
    /// A CRC carried as a blob of four big-endian bytes.
    /// </summary>
    public sealed class OmneoCrc : OcaBlob
    {
        public OmneoCrc(OcaUint32 crc)
            : base(BigEndian((UInt32)crc))
        {
        }

        private static Byte[] BigEndian(UInt32 crc)
        {
            Byte[] bytes = new Byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, crc);
            return bytes;
        }
    }

    public enum OmneoComponent : ushort
    {
    }
}

namespace Ixdalin.Omneo.HostInterface.Interfaces
{
    public static class OmneoHostInterface
    {
        public const String DefaultPskIdentity = "default";
    }

    public class OmneoServiceBrowser
    {
    }
}
