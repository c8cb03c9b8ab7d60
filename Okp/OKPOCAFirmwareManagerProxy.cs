/*
 * Wraps the OKP image-update commands of an OCA firmware manager subclass. Each call builds a
 * method ID from this class ID's field count and a fixed index from 70 to 75, and sends it through
 * the base SendCommandWithResponse. Arguments are serialized with the session's writer from the
 * shared OcaCommandHandlerController into a buffer sized exactly by GetSize. One-byte replies are
 * decoded with the matching reader. Calls that get no writer return ProcessingFailed without
 * sending anything, and the two query calls fall back to an error value on any failure.
 */
using System;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.ControlClasses.Managers;
using Oca.Ocf;
using Oca.Occ.DataTypes.Management;
using Oca.Occ.Proxies.Managers;
using System.Diagnostics;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.Okp
    {
    /// <summary>
    /// OKP OCA firmware manager proxy
    /// </summary>
    internal sealed class OKPOCAFirmwareManagerProxy : OcaFirmwareManagerProxy
        {
        /// <summary>
        /// Commands
        /// </summary>
        private static OcaUint16 START_OKP_IMAGE_UPDATE = 70;
        /// <summary>
        /// Each of these indices is paired with the class ID's field count in every OcaMethodID, so
        /// they refer to methods at the level this class adds.
        /// </summary>
        private static OcaUint16 BEGIN_OKP_ACTIVE_IMAGE_UPDATE = 71;
        private static OcaUint16 ADD_OKP_IMAGE_DATA = 72;
        private static OcaUint16 VERIFY_OKP_IMAGE_DATA = 73;
        private static OcaUint16 END_OKP_IMAGE_UPDATE = 74;
        private static OcaUint16 GET_OKP_STATE = 75;


        #region OKP OCA FirmwareManager classID (1.3.3.41008)
        /// <summary>
        /// oca Firmware manager classID
        /// </summary>
        public static OcaClassID OKPOCAFirmwareManagerClassID = new OcaClassID(new OcaUint16[] {1,3,3,0xA030});
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sessionID">Oca session ID</param>
        public OKPOCAFirmwareManagerProxy(OcaSessionID sessionID)
            : base(sessionID)
        {
            // Only checked in debug builds: the class ID must extend the base firmware manager
            // class ID by exactly one field. This keeps the field count used in every method ID
            // one level above the base class.
            Debug.Assert(OKPOCAFirmwareManagerClassID.StartsWith(OcaFirmwareManager.ClassID));
            Debug.Assert(OKPOCAFirmwareManagerClassID.FieldCount == OcaFirmwareManager.ClassID.FieldCount + 1);
        }

        /// <summary>
        /// Incicates to the Okp that the image update is starting. Returns the OKP state.
        /// </summary>
        /// <returns>OK if OKP in bootloader mode, otherwise error</returns>
        public OkpDeviceMode StartOKPImageUpdate()
            {
            OkpDeviceMode okpReturnStatus = OkpDeviceMode.OKP_ERROR_MODE;
            // The first argument is the field count of the four-field class ID, so it is 4.
            var methodId = new OcaMethodID(OKPOCAFirmwareManagerClassID.FieldCount, START_OKP_IMAGE_UPDATE);
            OcaUint8 status;
            OcaUint8[] response;
            // The byte argument matches the number of values placed in the payload in every call
            // here: 0 when the payload is empty, 1 for a single component or CRC blob, and 2 for
            // the packet number plus the data blob.
            OcaStatus retVal = SendCommandWithResponse(methodId, 0x00, new OcaUint8[] { }, out status, out response);

            // The reply is decoded only when the send succeeded and the status byte is 1. In every
            // other case the method returns OKP_ERROR_MODE, so a failed send and a device that
            // reports error mode look the same to the caller.
            if (retVal == OcaStatus.OK && (byte)status == 0x01)
                {
                OcaUint8 statusCode;
                int index = 0;
                // The reader is looked up per session and may be null. In that case the error
                // default is kept.
                var reader = OcaCommandHandlerController.Instance.GetReader(SessionID);
                if (reader != null && reader.Read(response, ref index, out statusCode))
                {
                    // The raw byte is cast without a range check, so a value outside OkpDeviceMode
                    // is passed through unchanged.
                    okpReturnStatus = (OkpDeviceMode)(Byte)statusCode;
                }
                
        }
            return okpReturnStatus;
            }

        /// <summary>
        /// Begin the OKP Image update.
        /// </summary>
        /// <param name="componentType">Component type</param>
        /// <returns>Status</returns>
        public OcaStatus BeginOKPImageUpdate(OcaComponent componentType)
        {
            // Stays ProcessingFailed only when no writer exists for the session; otherwise the
            // status from the send replaces it.
            OcaStatus retVal = OcaStatus.ProcessingFailed;
            var methodId = new OcaMethodID(OKPOCAFirmwareManagerClassID.FieldCount, BEGIN_OKP_ACTIVE_IMAGE_UPDATE);
            int index = 0;
            var writer = OcaCommandHandlerController.Instance.GetWriter(SessionID);
            
            
            if (writer != null)
            {
                // The buffer is sized with GetSize of the same value that is written next, so
                // after the write the index lands exactly on the buffer's end.
                OcaUint8[] outgoingData = new OcaUint8[writer.GetSize((OcaUint16)(ushort)componentType)];
                 writer.Write((OcaUint16)(ushort)componentType, outgoingData, ref index);
                OcaUint8 status;
                OcaUint8[] response;
                // The response and status byte are discarded; only the transport status reaches
                // the caller.
                retVal = SendCommandWithResponse(methodId, 0x01, outgoingData, out status, out response);
            }

            return retVal;
        }

        /// <summary>
        /// Sends one packet of image data
        /// </summary>
        /// <param name="id">Packet number</param>
        /// <param name="imageData">Packet data</param>
        /// <returns>Status</returns>
        public OcaStatus AddOKPImageData(OcaUint32 id, OcaBlob imageData)
        {
            // Returned as ProcessingFailed when no writer exists, without sending the packet.
            OcaStatus retVal = OcaStatus.ProcessingFailed;
            var methodId = new OcaMethodID(OKPOCAFirmwareManagerClassID.FieldCount, ADD_OKP_IMAGE_DATA);
            int index = 0;
            var writer = OcaCommandHandlerController.Instance.GetWriter(SessionID);

            if (writer != null)
            {
                // The packet number, then the blob as its size and its bytes.
                OcaUint8[] outgoingData = new OcaUint8[writer.GetSize(id) + writer.GetSize(imageData.DataSize) + writer.GetSize(imageData.GetData())];
                // The shared index advances with each write, so the three writes must stay in this
                // order to match the size computed above.
                writer.Write(id, outgoingData, ref index);
                writer.Write(imageData.DataSize, outgoingData, ref index);
                writer.Write(imageData.GetData(), outgoingData, ref index);
                OcaUint8 status;
                OcaUint8[] response;
                // Two payload values: the packet number and the blob.
                retVal = SendCommandWithResponse(methodId, 0x02, outgoingData, out status, out response);
            }

            return retVal;
        }

        /// <summary>
        /// Has the device check the whole image against the crc
        /// </summary>
        /// <param name="crc">Crc of the whole image</param>
        /// <returns>Status</returns>
        public OcaStatus VerifyOKPImage(OcaBlob crc)
        {
            // ProcessingFailed when no writer exists; otherwise the result of the send.
            OcaStatus retVal = OcaStatus.ProcessingFailed;
            var methodId = new OcaMethodID(OKPOCAFirmwareManagerClassID.FieldCount, VERIFY_OKP_IMAGE_DATA);
            int index = 0;
            var writer = OcaCommandHandlerController.Instance.GetWriter(SessionID);

            if (writer != null)
            {
                // The CRC is sent as a blob, its size followed by its bytes, as one payload value.
                OcaUint8[] outgoingData = new OcaUint8[writer.GetSize(crc.DataSize) + writer.GetSize(crc.GetData())];
                writer.Write(crc.DataSize, outgoingData, ref index);
                writer.Write(crc.GetData(), outgoingData, ref index);
                OcaUint8 status;
                OcaUint8[] response;
                retVal = SendCommandWithResponse(methodId, 0x01, outgoingData, out status, out response);
            }

            return retVal;
        }

        /// <summary>
        /// Ends the OKP active image update
        /// </summary>
        /// <returns>Status</returns>
        public OcaStatus EndOKPImageData()
        {
            // Needs no writer, so unlike the other sending methods it never returns
            // ProcessingFailed by default and always attempts the send.
            var methodId = new OcaMethodID(OKPOCAFirmwareManagerClassID.FieldCount, END_OKP_IMAGE_UPDATE);

            OcaUint8 status;
            OcaUint8[] response;
            return SendCommandWithResponse(methodId, 0x00, new OcaUint8[] { }, out status, out response);
        }

        /// <summary>
        /// Returns the OKP state
        /// </summary>
        /// <returns>State</returns>
        public OKPOCAFirmwareManagerState GetState()
        {
            // The Error default is returned on send failure, on a status byte other than 1, when
            // no reader exists, or when the read fails.
            OKPOCAFirmwareManagerState okpReturnStatus = OKPOCAFirmwareManagerState.Error;
            var methodId = new OcaMethodID(OKPOCAFirmwareManagerClassID.FieldCount, GET_OKP_STATE);
            OcaUint8 status;
            OcaUint8[] response;
            OcaStatus retVal = SendCommandWithResponse(methodId, 0x00, new OcaUint8[] {}, out status, out response);

            if (retVal == OcaStatus.OK && (byte)status == 0x01)
            {
                OcaUint8 statusCode;
                int index = 0;
                var reader = OcaCommandHandlerController.Instance.GetReader(SessionID);
                if (reader != null && reader.Read(response, ref index, out statusCode))
                {
                    // Like the device-mode reply, the state byte is cast directly, so unknown
                    // values are not rejected.
                    okpReturnStatus = (OKPOCAFirmwareManagerState)(Byte)statusCode;
                }

            }
            return okpReturnStatus;
        }
    }
}
