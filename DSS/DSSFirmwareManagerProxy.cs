/*
 * Wraps the device's DSS firmware manager behind the ordinary OCP firmware manager class ID,
 * sending each DSS step as a method numbered 70 to 75. Each call packs its arguments into a
 * fixed-size byte buffer. The buffer's first byte matches the number of fields that follow. The
 * call then sends the buffer over the session and turns the reply into a status, a bool, a device
 * mode or a state. The proxy keeps no state between calls, so it does not check the order in which
 * start, begin, add, verify and end are sent.
 */
using Ixdalin.CAP.OCP.Data;
using Ixdalin.CAP.OCP.Proxies;
using Ixdalin.Omneo.FirmwareUploadTool;
using Ixdalin.Omneo.Helpers;

using System;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.DSS
{
    internal sealed class DSSFirmwareManagerProxy : OcpFirmwareManagerProxy
    {
        /// <summary>
        /// Reuses the base firmware manager's class ID, so the DSS commands are told apart only by
        /// the method IDs below.
        /// </summary>
        private static readonly OcpClassID DSSFIRMWAREMANAGER_CLASSID = OcpFirmwareManagerProxy.ClassID;

        private const byte DSSFIRMWAREMANAGER_STARTDSSIMAGEUPDATE_METHODID = 70;
        /// <summary>
        /// Device mode decoded from the StartDSSImageUpdate reply; DSS_ERROR_MODE is also what the
        /// method returns when the call fails.
        /// </summary>
        public enum DSS_DEVICE_MODE : int
        {
            DSS_BOOTLOADER_MODE = 0,
            DSS_APPLICATION_MODE = 1,
            DSS_ERROR_MODE = 2

        }


        private const byte DSSFIRMWAREMANAGER_BEGINDSSCOMPONENTUPDATE_METHODID = 71;


        private const byte DSSFIRMWAREMANAGER_ADDDSSIMAGEDATA_METHODID = 72;

        private const byte DSSFIRMWAREMANAGER_VERIFYDSSIMAGE_METHODID = 73;

        private const byte DSSFIRMWAREMANAGER_ENDDSSIMAGEUPDATE_METHODID = 74;
        private const byte GET_STATE = 75;

        /// <summary>
        /// Constructor
        /// </summary>
        public DSSFirmwareManagerProxy(SessionID sessionID)
            : base(sessionID, false, false)
        {
        }

        public DSSFirmwareManagerProxy.DSS_DEVICE_MODE StartDSSImageUpdate()
        {
            // The single byte written is 0, matching a command with no further fields.
            byte[] data = new byte[1];
            byte[] params_ret = null;
            DSSFirmwareManagerProxy.DSS_DEVICE_MODE deviceMode = DSS_DEVICE_MODE.DSS_ERROR_MODE;
            NetworkBinaryWriter writer = null;
            try
            {
                writer = new NetworkBinaryWriter(data);
                writer.Write((byte)0);
                OcpMethodID methodID = new OcpMethodID(DSSFIRMWAREMANAGER_CLASSID, DSSFIRMWAREMANAGER_STARTDSSIMAGEUPDATE_METHODID);
                OcpStatus status = SendCommandWithResponse(methodID, data, out params_ret);
                if (status == OcpStatus.OCP_OK)
                {
                    // The mode is taken from the second reply byte; a value outside 0 to 2 still
                    // casts to the enum without error.
                    deviceMode = (DSS_DEVICE_MODE)params_ret[1];
                }
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
            // Any status other than OCP_OK leaves the default DSS_ERROR_MODE.
            return deviceMode;
        }

        public OcpStatus BeginDSSComponentUpdate(OcpComponent Component, UInt32 imageLength)
        {
            // 7 bytes: 1 leading byte (2, matching the two fields that follow), 2 for the
            // component as UInt16 and 4 for imageLength.
            byte[] data = new byte[7];
            byte[] params_ret = null;
            NetworkBinaryWriter writer = null;
            OcpStatus status;
            try
            {
                writer = new NetworkBinaryWriter(data);
                writer.Write((byte)2);
                writer.Write((UInt16)Component);
                writer.Write(imageLength);
                OcpMethodID methodID = new OcpMethodID(DSSFIRMWAREMANAGER_CLASSID, DSSFIRMWAREMANAGER_BEGINDSSCOMPONENTUPDATE_METHODID);
                status = SendCommandWithResponse(methodID, data, out params_ret);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
            // The raw status is returned unchanged; the reply payload is not read.
            return status;
        }

        public bool AddDSSImageData(UInt32 id, byte[] data)
        {
            // Sized as 1 leading byte, 4 for id, 2 for the length and the chunk itself, so a
            // 512-byte chunk needs a 519-byte buffer.
            byte[] o_data = new byte[7 + data.Length];
            byte[] params_ret = null;
            NetworkBinaryWriter writer = null;
            OcpStatus status;
            try
            {
                writer = new NetworkBinaryWriter(o_data);
                writer.Write((byte)3);
                writer.Write(id);
                writer.Write((UInt16)data.Length);
                writer.Write(data, 0, data.Length);
                OcpMethodID methodID = new OcpMethodID(DSSFIRMWAREMANAGER_CLASSID, DSSFIRMWAREMANAGER_ADDDSSIMAGEDATA_METHODID);
                status = SendCommandWithResponse(methodID, o_data, out params_ret);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
            // Collapses the status to a bool: only OCP_OK gives true.
            if (status == OcpStatus.OCP_OK)
                return true;
            return false;
        }

        public OcpStatus VerifyDSSImage(UInt32 crc)
        {
            // 5 bytes: the leading 1 for the single field, then the 4-byte crc.
            byte[] data = new byte[5];
            NetworkBinaryWriter writer = null;
            OcpStatus status;
            try
            {
                writer = new NetworkBinaryWriter(data);
                writer.Write((byte)1);
                writer.Write(crc);
                OcpMethodID methodID = new OcpMethodID(DSSFIRMWAREMANAGER_CLASSID, DSSFIRMWAREMANAGER_VERIFYDSSIMAGE_METHODID);
                byte[] res_Data = null;
                // The reply payload is discarded; only the status is passed back to the caller.
                status = SendCommandWithResponse(methodID, data, out res_Data);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }

            return status;
        }

        public bool EndDSSImageData()
        {
            OcpMethodID methodID = new OcpMethodID(DSSFIRMWAREMANAGER_CLASSID, DSSFIRMWAREMANAGER_ENDDSSIMAGEUPDATE_METHODID);
            byte[] data = new byte[1];
            NetworkBinaryWriter writer = null;
            try
            {
                writer = new NetworkBinaryWriter(data);
                writer.Write((byte)0);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
            // Sent with SendCommand, which takes no reply payload, unlike the other commands; its
            // bool result goes straight to the caller.
            return SendCommand(methodID, data);
        }

        /// <summary>
        /// OCP DSS Firmware Manager states 
        /// </summary>
        public enum OcpDSSFirmwareManagerState : int
        {
            /// <summary>
            /// Values 0x40 to 0x45 as decoded from the GetState reply; other byte values still cast
            /// to this enum without a name.
            /// </summary>
            STATUS_UPDATING = 0x40,
            STATUS_ERROR = 0x41,
            STATUS_RESET = 0x42,
            STATUS_READY = 0x43,
            STATUS_RECEIVED = 0x44,
            STATUS_OPERATIONAL = 0x45,
        }

        public DSSFirmwareManagerProxy.OcpDSSFirmwareManagerState GetState()
        {
            byte[] data = new byte[1];
            byte[] params_ret = null;
            // STATUS_ERROR is returned whenever the request does not complete with OCP_OK.
            DSSFirmwareManagerProxy.OcpDSSFirmwareManagerState state = DSSFirmwareManagerProxy.OcpDSSFirmwareManagerState.STATUS_ERROR;
            OcpMethodID methodID = new OcpMethodID(DSSFIRMWAREMANAGER_CLASSID, GET_STATE);
            NetworkBinaryWriter writer = null;
            try
            {
                writer = new NetworkBinaryWriter(data);
                writer.Write((byte)0);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
            // The writer is already closed here; the filled data array is what gets sent.
            OcpStatus status = SendCommandWithResponse(methodID, data, out params_ret);
            if (status == OcpStatus.OCP_OK)
            {
                // As in StartDSSImageUpdate, the state comes from the second reply byte.
                state = (DSSFirmwareManagerProxy.OcpDSSFirmwareManagerState)params_ret[1];
            }

            return state;
        }

    }
}
