using System;
using Ixdalin.CAP.OCP.Data;
using Ixdalin.CAP.OCP.Proxies;
using Ixdalin.Omneo.Helpers;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Ocf;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.Okp
{
    /// <summary>
    /// OKP firmware manager proxy
    /// </summary>
    internal sealed class OKPFirmwareManagerProxy : OcpFirmwareManagerProxy
    {
        /// <summary>
        /// OKP classID
        /// </summary>
        private static readonly OcpClassID OKPFIRMWAREMANAGER_CLASSID = OcpFirmwareManagerProxy.ClassID;

        /// <summary>
        /// Start OKP image update command
        /// </summary>
        private const byte OKPFIRMWAREMANAGER_STARTOKPIMAGEUPDATE_METHODID = 70;

        /// <summary>
        /// Begin OKP component update command
        /// </summary>
        private const byte OKPFIRMWAREMANAGER_BEGINOKPCOMPONENTUPDATE_METHODID = 71;

        /// <summary>
        /// Add OKP image data command
        /// </summary>
        private const byte OKPFIRMWAREMANAGER_ADDOKPIMAGEDATA_METHODID = 72;

        /// <summary>
        /// Verify OKP image command
        /// </summary>
        private const byte OKPFIRMWAREMANAGER_VERIFYOKPIMAGE_METHODID = 73;

        /// <summary>
        /// End OKP image update command
        /// </summary>
        private const byte OKPFIRMWAREMANAGER_ENDOKPIMAGEUPDATE_METHODID = 74;

        /// <summary>
        /// Method ID 75 follows the same class ID as the other commands; it asks the device for its
        /// OcpOKPFirmwareManagerState.
        /// </summary>
        private const byte GET_STATE = 75;

        /// <summary>
        /// Enumeration for the supported OKP device modes
        /// </summary>
        public enum OKP_DEVICE_MODE
        {
            /// <summary>
            /// The value is read straight from the second byte of the StartOKPImageUpdate response,
            /// so these numbers must match what the device sends.
            /// </summary>
            OKP_BOOTLOADER_MODE = 0x00,       //Controller mode is OKP_BOOTLOADER_MODE
            OKP_APPLICATION_MODE = 0x01,      //Controller mode is OKP_APPLICATION_MODE
            OKP_ERROR_MODE = 0x02,            //Controller mode is OKP_ERROR_MODE
        };

        /// <summary>
        /// Values start at 0x40 and are cast directly from the second response byte, so any byte
        /// outside 0x40 to 0x45 yields an unnamed enum value rather than an error.
        /// </summary>
        public enum OcpOKPFirmwareManagerState
            {
            STATUS_UPDATING = 0x40,             //Device is in the processes of updating components
            STATUS_ERROR = 0x41,                //Device has encountered an error and requires reboot or power-cycle
            STATUS_RESET = 0x42,                //Device is resetting
            STATUS_READY = 0x43,
            STATUS_RECEIVED = 0x44,              //Device has received the next image, but has not validated the image
            STATUS_OPERATIONAL = 0x45,          //Device has validated and applied a image update, and is operational.
            }

        /// <summary>
        /// OKPFirmwareManagerProxy Constructor
        /// </summary>
        /// <param name="sessionID">Session ID of the transaction</param>
        public OKPFirmwareManagerProxy(SessionID sessionID)
            : base(sessionID, false, false)
        {
        }

        /// <summary>
        /// Incicates to the Okp that the image update is starting. Returns the OKP state.
        /// </summary>
        /// <returns>OK if OKP in bootloader mode, otherwise error</returns>
        public OKP_DEVICE_MODE StartOKPImageUpdate()
        {
            // The command carries a single flags byte set to zero and no payload.
            var commandData = new byte[1];
            byte[] responseData = null;

            // Stays OKP_ERROR_MODE whenever the command does not return OCP_OK, so callers
            // cannot tell a failed send from a device in error mode.
            var okpReturnStatus = OKP_DEVICE_MODE.OKP_ERROR_MODE;

            //Write flags and expected data length into the command data
            using (var writer = new NetworkBinaryWriter(commandData))
            {
                writer.Write((byte)0);
            }

            var method = new OcpMethodID(OKPFIRMWAREMANAGER_CLASSID, OKPFIRMWAREMANAGER_STARTOKPIMAGEUPDATE_METHODID);
            var status = SendCommandWithResponse(method, commandData, out responseData);
            if (status == OcpStatus.OCP_OK)
            {
                // Byte 0 of the response is skipped and byte 1 holds the mode; a response shorter
                // than two bytes throws IndexOutOfRangeException here.
                okpReturnStatus = (OKP_DEVICE_MODE)responseData[1];
            }

            return okpReturnStatus;
        }

        /// <summary>
        /// Begin OKP component update.
        /// </summary>
        /// <param name="Component">Component type</param>
        /// <returns>Ocp status</returns>
        public OcpStatus BeginOKPComponentUpdate(OcpComponent Component)
        {
            // Three bytes: one flags byte followed by the component as a 16-bit value written by
            // NetworkBinaryWriter.
            var commandData = new byte[3];
            byte[] responseData = null;

            //Write flags and expected data length into the command data
            using (var writer = new NetworkBinaryWriter(commandData))
            {
                //Flags
                writer.Write((byte)0x01);

                //Component
                writer.Write((UInt16)Component);
            }

            var method = new OcpMethodID(OKPFIRMWAREMANAGER_CLASSID, OKPFIRMWAREMANAGER_BEGINOKPCOMPONENTUPDATE_METHODID);
            // The response data is discarded and only the status decides the result.
            return SendCommandWithResponse(method, commandData, out responseData);
        }

        /// <summary>
        /// Sends a single OKP data packet to the device
        /// </summary>
        /// <param name="id">Packet ID</param>
        /// <param name="data">Data</param>
        /// <returns>True if successful</returns>
        public bool AddOKPImageData(UInt32 id, byte[] data)
        {
            // Seven header bytes precede the payload: 1 flags byte, 4 for the packet ID and 2 for
            // the length. For example, a 256-byte packet gives a 263-byte command.
            var commandData = new byte[7 + data.Length];
            byte[] responseData = null;

            using (var writer = new NetworkBinaryWriter(commandData))
            {
                writer.Write((byte)0x03);
                writer.Write(id);
                // The length is written as 16 bits, so a payload of 65536 bytes or more is
                // recorded with a truncated length while the full data is still sent.
                writer.Write((ushort)data.Length);
                writer.Write(data, 0, data.Length);   // Write the data out         
            }

            var method = new OcpMethodID(OKPFIRMWAREMANAGER_CLASSID, OKPFIRMWAREMANAGER_ADDOKPIMAGEDATA_METHODID);
            OcpStatus status = SendCommandWithResponse(method, commandData, out responseData);

            if (status == OcpStatus.OCP_OK)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Verify the firmware image by calculating the crc sum
        /// </summary>
        /// <param name="crc">Crc sum</param>
        /// <returns>Ocp status</returns>
        public OcpStatus VerifyOKPImage(UInt32 crc)
        {
            // Five bytes: flags 0x01 followed by the 32-bit checksum.
            var commandData = new byte[5];
            byte[] responseData;

            using (var writer = new NetworkBinaryWriter(commandData))
            {
                writer.Write((byte)0x01);
                writer.Write(crc);
            }

            var method = new OcpMethodID(OKPFIRMWAREMANAGER_CLASSID, OKPFIRMWAREMANAGER_VERIFYOKPIMAGE_METHODID);
            return SendCommandWithResponse(method, commandData, out responseData);
        }

        /// <summary>
        /// Sends end OKP data transmission command to the device
        /// </summary>
        /// <returns>True if successful</returns>
        public bool EndOKPImageData()
        {
            var method = new OcpMethodID(OKPFIRMWAREMANAGER_CLASSID, OKPFIRMWAREMANAGER_ENDOKPIMAGEUPDATE_METHODID);

            var data = new byte[1];

            using (var writer = new NetworkBinaryWriter(data))
            {
                writer.Write((byte)0);
            }

            // Sent without waiting for a response, unlike the other commands, so the result only
            // reflects whether the send succeeded.
            return SendCommand(method, data);
        }

        /// <summary>
        /// Returns the State
        /// </summary>
        /// <returns>State</returns>
        public OcpOKPFirmwareManagerState GetState()
        {
            var commandData = new byte[1];
            byte[] responseData = null;

            // Stays STATUS_ERROR when the command fails, so a failed request and a device
            // reporting an error look the same to callers.
            var okpReturnStatus = OcpOKPFirmwareManagerState.STATUS_ERROR;

            var method = new OcpMethodID(OKPFIRMWAREMANAGER_CLASSID, GET_STATE);

            using (var writer = new NetworkBinaryWriter(commandData))
            {
                writer.Write((byte)0x00);
            }

            var status = SendCommandWithResponse(method, commandData, out responseData);
            if (status == OcpStatus.OCP_OK)
            {
                // As with StartOKPImageUpdate, the state is in the second response byte and a
                // shorter response throws.
                okpReturnStatus = (OcpOKPFirmwareManagerState)responseData[1];
            }

            return okpReturnStatus;
        }
    }
}
