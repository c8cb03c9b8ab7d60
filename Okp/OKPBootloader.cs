/*
 * Uploader variant that reports the OKP firmware bootloader as its component while the object is
 * not disposed, and throws ObjectDisposedException once Disposed is set. Assigning ComponentType
 * has no effect, so the component can only be changed by using a different subclass.
 */
using System;
using Ixdalin.Omneo.Helpers;
using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.Okp
{
    public class OKPBootloader : OKPUploader
    {
        private const string OBJECT_NAME = "OKPBootloaderUploader";

        public override OcpComponent ComponentType
        {
            get
            {
                if (!Disposed)
                    return OcpComponent.OCP_COMPONENT_OKPFIRMWARE_BOOTLOADER;
                else
                    throw new ObjectDisposedException(OBJECT_NAME);
            }
            set
            {
                //do nothing
            }
        }



        #region Constructors and Destructors

        public OKPBootloader()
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
