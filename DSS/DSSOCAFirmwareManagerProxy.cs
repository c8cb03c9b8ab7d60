/*
 * Drives the same DSS firmware steps over OCA, calling methods 70, 80 and 72 to 75 of a class
 * whose ID extends the standard OCA firmware manager class ID by one field. Each call builds its
 * method ID at the level given by that class ID's field count. It serializes arguments with the
 * session's OcaWriter into a buffer sized from the writer's own GetSize results. The arguments are
 * then sent with an explicit parameter count. StartDSSImageUpdate and GetState decode their reply
 * with the session's OcaReader; the other calls return the OCA status alone.
 */
using Ixdalin.Omneo.FirmwareUploadTool;
using Oca.Occ.ControlClasses.Managers;
using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Occ.Proxies.Managers;
using Oca.Ocf;
using System;
using System.Diagnostics;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.DSS
{
    /// <summary>
    /// OCA firmware manager
    /// </summary>
    internal sealed class DSSOCAFirmwareManagerProxy : OcaFirmwareManagerProxy
    {
        /// <summary>
        /// Class ID
        /// </summary>
        public static OcaClassID DSSOCAFirmwareManagerClassID = new OcaClassID(new OcaUint16[] 
                                                                                { 
                                                                                  new OcaUint16(1), 
                                                                                  new OcaUint16(3), 
                                                                                  new OcaUint16(3),
                                                                                  new OcaUint16(0xA0C2)
                                                                                }
                                                                              );

        /// <summary>
        /// Method ID - StartDSSImageUpdate
        /// </summary>
        private static OcaUint16 START_DSS_IMAGE_UPDATE = new OcaUint16(70);
        /// <summary>
        /// Method ID - BeginDSSActiveImageUpdate 
        /// </summary>
        private static OcaUint16 BEGIN_DSS_ACTIVE_IMAGE_UPDATE = new OcaUint16(80);
        /// <summary>
        /// Method ID - AddDSSImageData 
        /// </summary>
        private static OcaUint16 ADD_DSS_IMAGE_DATA = new OcaUint16(72);
        /// <summary>
        /// Method ID - VerifyDSSImage 
        /// </summary>
        private static OcaUint16 VERIFY_DSS_IMAGE_DATA = new OcaUint16(73);
        /// <summary>
        /// Method ID - EndDSSImageData 
        /// </summary>
        private static OcaUint16 END_DSS_IMAGE_UPDATE = new OcaUint16(74);

        /// <summary>
        /// Method ID - GetState 
        /// </summary>
        private static OcaUint16 GET_DSS_STATE = new OcaUint16(75);


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sessionID">oca session Id</param>
        public DSSOCAFirmwareManagerProxy(OcaSessionID sessionID)
            : base(sessionID)
        {
            // Debug.Assert runs only in debug builds, so in release a class ID that does not
            // extend OcaFirmwareManager.ClassID by exactly one field goes unchecked.
            Debug.Assert(DSSOCAFirmwareManagerClassID.StartsWith(OcaFirmwareManager.ClassID));
            Debug.Assert(DSSOCAFirmwareManagerClassID.FieldCount == OcaFirmwareManager.ClassID.FieldCount + 1);
        }

        public DSSDeviceMode StartDSSImageUpdate()
        {
            DSSDeviceMode devicemode = DSSDeviceMode.DSS_ERROR_MODE;
            // The method level is the class ID's field count, so the method resolves at the DSS
            // class itself rather than at the base firmware manager.
            OcaMethodID methodID = new OcaMethodID(DSSOCAFirmwareManagerClassID.FieldCount, START_DSS_IMAGE_UPDATE);


            OcaUint8 status;
            OcaUint8[] rxParams;
            // No arguments are sent, so the parameter count is 0 and the buffer is empty.
            OcaStatus ocaStatus = SendCommandWithResponse(methodID, 0, new OcaUint8[0], out status, out rxParams);
            // The mode is decoded only when the call returns OK and the returned status byte is 1;
            // otherwise DSS_ERROR_MODE stays.
            if ((ocaStatus == OcaStatus.OK) && ((byte)status == 1))
            {
                OcaUint8 tmp;
                int index = 0;
                // The reader is looked up per session; if none exists or the first reply value
                // cannot be read as a byte, the default mode is kept.
                OcaReader reader = OcaCommandHandlerController.Instance.GetReader(base.SessionID);
                if (reader != null && reader.Read(rxParams, ref index, out tmp))
                {
                    // The byte is cast directly, so any byte value becomes a DSSDeviceMode, named
                    // or not.
                    devicemode = (DSSDeviceMode)(byte)tmp;
                }
            }
            return devicemode;
        }

        public OcaStatus BeginDSSImageUpdate(OcaComponent componentType, OcaUint32 imageSize)
        {
            // Returned unchanged when the session has no writer, since nothing is then sent.
            OcaStatus status = OcaStatus.OCA_STATUS_UNKNOWN_METHOD;
            OcaMethodID methodID = new OcaMethodID(DSSOCAFirmwareManagerClassID.FieldCount, BEGIN_DSS_ACTIVE_IMAGE_UPDATE);

            int index = 0;
            OcaWriter writer = OcaCommandHandlerController.Instance.GetWriter(base.SessionID);
            if (writer != null)
            {
                // Buffer size is the encoded size of the component as OcaUint16 plus that of
                // imageSize, so the two writes fill it exactly from index 0.
                OcaUint8[] param = new OcaUint8[writer.GetSize((OcaUint16)(ushort)componentType) + writer.GetSize(imageSize)];
                writer.Write((OcaUint16)(ushort)componentType, param, ref index);
                writer.Write(imageSize, param, ref index);
                OcaUint8 rxstatus;
                OcaUint8[] rxParams;
                // Two parameters are declared, matching the two fields written; the reply status
                // byte and parameters are ignored.
                status = SendCommandWithResponse(methodID, 2, param, out rxstatus, out rxParams);
            }
            return status;
        }

        public OcaStatus AddDSSImageData(OcaUint32 id, OcaBlob imageData)
        {
            OcaStatus status = OcaStatus.OCA_STATUS_UNKNOWN_METHOD;
            OcaMethodID methodID = new OcaMethodID(DSSOCAFirmwareManagerClassID.FieldCount, ADD_DSS_IMAGE_DATA);

            int index = 0;
            OcaWriter writer = OcaCommandHandlerController.Instance.GetWriter(base.SessionID);
            if (writer != null)
            {
                // Buffer size sums the encoded sizes of id, the blob's DataSize and its bytes, the
                // same three values written next.
                OcaUint8[] param = new OcaUint8[writer.GetSize(id) + writer.GetSize(imageData.DataSize) + writer.GetSize(imageData.GetData())];
                writer.Write(id, param, ref index);
                writer.Write(imageData.DataSize, param, ref index);
                writer.Write(imageData.GetData(), param, ref index);
                OcaUint8 rxstatus;
                OcaUint8[] rxParams;
                // The parameter count is 2: id plus the blob, whose length prefix and bytes are
                // written as separate values.
                status = SendCommandWithResponse(methodID, 2, param, out rxstatus, out rxParams);
            }
            return status;
        }

        public OcaStatus VerifyDSSImage(OcaBlob crc)
        {
            OcaStatus status = OcaStatus.OCA_STATUS_UNKNOWN_METHOD;
            OcaMethodID methodID = new OcaMethodID(DSSOCAFirmwareManagerClassID.FieldCount, VERIFY_DSS_IMAGE_DATA);


            int index = 0;
            OcaWriter writer = OcaCommandHandlerController.Instance.GetWriter(base.SessionID);
            if (writer != null)
            {
                // The crc arrives as a blob, so its size and bytes are written as one
                // length-prefixed parameter, declared as count 1.
                OcaUint8[] param = new OcaUint8[writer.GetSize(crc.DataSize) + writer.GetSize(crc.GetData())];
                writer.Write(crc.DataSize, param, ref index);
                writer.Write(crc.GetData(), param, ref index);
                OcaUint8 rxstatus;
                OcaUint8[] rxParams;
                status = SendCommandWithResponse(methodID, 1, param, out rxstatus, out rxParams);
            }
            return status;
        }

        public OcaStatus EndDSSImageData()
        {
            OcaMethodID methodID = new OcaMethodID(DSSOCAFirmwareManagerClassID.FieldCount, END_DSS_IMAGE_UPDATE);

            OcaUint8 status;
            OcaUint8[] rxParams;
            // Takes no arguments; the OCA status is returned and the reply status byte is not
            // examined.
            return SendCommandWithResponse(methodID, 0, new OcaUint8[0], out status, out rxParams);
        }

        public DSSOCAFirmwareManagerState GetState()
        {
            // Error is kept when the call fails, the reply status byte is not 1, no reader exists
            // or the first value cannot be read.
            DSSOCAFirmwareManagerState state = DSSOCAFirmwareManagerState.Error;
            OcaMethodID methodID = new OcaMethodID(DSSOCAFirmwareManagerClassID.FieldCount, GET_DSS_STATE);


            OcaUint8 status;
            OcaUint8[] rxParams;
            OcaStatus ocaStatus = SendCommandWithResponse(methodID, 0, new OcaUint8[0], out status, out rxParams);
            if ((ocaStatus == OcaStatus.OK) && ((byte)status == 1))
            {
                OcaUint8 tmp;
                int index = 0;
                OcaReader reader = OcaCommandHandlerController.Instance.GetReader(base.SessionID);
                if (reader != null && reader.Read(rxParams, ref index, out tmp))
                {
                    // Decoded exactly as in StartDSSImageUpdate: the first reply byte is cast to
                    // the state enum.
                    state = (DSSOCAFirmwareManagerState)(byte)tmp;
                }
            }
            return state;
        }


    }
}
