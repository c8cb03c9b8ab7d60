// Stand-in for the maker's OCA client stack (its data types): only what the uploaders use.
using System;
using System.Linq;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;

namespace Oca.Occ.DataTypes
{
    public readonly record struct OcaUint8(Byte Value)
    {
        public static implicit operator OcaUint8(Byte value)
        {
            return new OcaUint8(value);
        }

        public static explicit operator Byte(OcaUint8 value)
        {
            return value.Value;
        }
    }

    public readonly record struct OcaUint16(UInt16 Value)
    {
        public static implicit operator OcaUint16(UInt16 value)
        {
            return new OcaUint16(value);
        }

        public static explicit operator UInt16(OcaUint16 value)
        {
            return value.Value;
        }
    }

    public readonly record struct OcaUint32(UInt32 Value)
    {
        public static implicit operator OcaUint32(UInt32 value)
        {
            return new OcaUint32(value);
        }

        public static explicit operator UInt32(OcaUint32 value)
        {
            return value.Value;
        }
    }

    public sealed class OcaString
    {
        public OcaString(String value)
        {
            Value = value;
        }

        public String Value { get; }
    }

    public sealed class OcaBoolean
    {
        public OcaBoolean(Boolean value)
        {
            Value = value;
        }

        public Boolean Value { get; }
    }

    public class OcaBlob
    {
        private readonly Byte[] m_data;

        public OcaBlob(Byte[] data)
        {
            m_data = data;
        }

        public OcaUint16 DataSize
        {
            get { return (UInt16)m_data.Length; }
        }

        public OcaUint8[] GetData()
        {
            return m_data.Select(value => (OcaUint8)value).ToArray();
        }
    }

    /// <summary>
    /// The numbers are those of the OCA standard's OcaStatus.
    /// </summary>
    public enum OcaStatus : byte
    {
        OK = 0,
        ProcessingFailed = 10,
        OCA_STATUS_UNKNOWN_METHOD = 11,
    }
}

namespace Oca.Occ.DataTypes.Framework
{
    public sealed class OcaClassID
    {
        private readonly UInt16[] m_fields;

        public OcaClassID(OcaUint16[] fields)
        {
            m_fields = fields.Select(field => (UInt16)field).ToArray();
        }

        public UInt16 FieldCount
        {
            get { return (UInt16)m_fields.Length; }
        }

        /// <summary>
        /// True when this class ID begins with all the fields of the other one.
        /// </summary>
        public Boolean StartsWith(OcaClassID other)
        {
            return m_fields.Take(other.m_fields.Length).SequenceEqual(other.m_fields);
        }
    }

    public sealed class OcaMethodID
    {
        public OcaMethodID(UInt16 level, OcaUint16 index)
        {
            Level = level;
            Index = (UInt16)index;
        }

        public UInt16 Level { get; }

        public UInt16 Index { get; }
    }
}

namespace Oca.Occ.DataTypes.Management
{
    public enum OcaComponent : ushort
    {
    }
}

namespace Oca.Occ.ControlClasses.Managers
{
    public static class OcaFirmwareManager
    {
        /// <summary>
        /// 1.3.3: root, manager, firmware manager.
        /// </summary>
        public static readonly OcaClassID ClassID = new OcaClassID(new OcaUint16[] { 1, 3, 3 });
    }
}
