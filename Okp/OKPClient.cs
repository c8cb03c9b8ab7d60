/*
 * Uploader whose reported component depends on how the device started. When StartedUpInBootloader
 * is true it reports the bootloader component, otherwise the client firmware component. After
 * disposal the getter throws ObjectDisposedException, and assignments to ComponentType are
 * ignored.
 */
using System;
using Ixdalin.Omneo.Helpers;
using Ixdalin.CAP.OCP.Data;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.Okp
{
    public class OKPClient : OKPUploader
    {
        private const string OBJECT_NAME = "OKPClientUploader";
        
        public override OcpComponent ComponentType
        {
            get
            {
                if (!Disposed)
                {
                    // The flag is read on every get, so the reported component follows the current
                    // value of StartedUpInBootloader rather than a value fixed at construction.
                    if (StartedUpInBootloader)
                        return OcpComponent.OCP_COMPONENT_OKPFIRMWARE_BOOTLOADER;
                    else
                        return OcpComponent.OCP_COMPONENT_OKPFIRMWARE_CLIENT;
                }
                else
                    throw new ObjectDisposedException(OBJECT_NAME);
            }
            set
            {
                //do nothing
            }
        }



        #region Constructors and Destructors

        public OKPClient()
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
