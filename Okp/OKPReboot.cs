/*
 * Uploader variant that reports the OMNEO device reboot as its component while not disposed, and
 * throws ObjectDisposedException after disposal. Assignments to ComponentType are ignored, so the
 * component is fixed by this subclass.
 */
using System;
using Ixdalin.Omneo.Helpers;
using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.Okp
{
    public class OKPReboot : OKPUploader
    {
        private const string OBJECT_NAME = "OKPClientUploader";

        public override OcpComponent ComponentType
        {
            get
            {
                if (!Disposed)
                    return OcpComponent.OCP_COMPONENT_OMNEO_DEVICE_REBOOT;

                else
                    throw new ObjectDisposedException(OBJECT_NAME);
            }
            set
            {
                //do nothing
            }
        }



        #region Constructors and Destructors

        public OKPReboot()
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
