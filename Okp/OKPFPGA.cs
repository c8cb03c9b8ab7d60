/*
 * Uploader variant that reports the OKP FPGA firmware as its component while not disposed, and
 * throws ObjectDisposedException after disposal. Setting ComponentType is ignored, so the value is
 * fixed by this subclass alone.
 */
using System;
using Ixdalin.Omneo.Helpers;
using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.Okp
{
    public class OKPFPGA : OKPUploader
    {
        private const string OBJECT_NAME = "OKPFPGAUploader";

        public override OcpComponent ComponentType
        {
            get
            {
                if (!Disposed)
                    return OcpComponent.OCP_COMPONENT_OKPFIRMWARE_FPGA;
                else
                    throw new ObjectDisposedException(OBJECT_NAME);
            }
            set
            {
                //do nothing
            }
        }



        #region Constructors and Destructors

        public OKPFPGA()
        {

        }

        #endregion

        #region Overrides 
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        #endregion
    }
}
