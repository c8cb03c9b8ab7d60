/*
 * Reports which device component an upload targets, picking the bootloader or application
 * component from the inherited StartedUpInBootloader flag. The upload work and disposal come from
 * DSSUploader.
 */
using Ixdalin.CAP.OCP.Data;
using Ixdalin.CAP.OCP.Proxies;
using Ixdalin.Omneo.FirmwareUploadTool.Upload.DSS;
using Ixdalin.Omneo.Helpers;

using Oca.Occ.DataTypes;
using Oca.Occ.DataTypes.Framework;
using Oca.Occ.DataTypes.Management;
using Oca.Occ.Proxies;
using Oca.Occ.Proxies.Managers;
using Oca.Ocf;

using System;
using System.Runtime.Remoting;

namespace Ixdalin.Omneo.FirmwareUploadTool.Upload.DSS
{
    public class DSSClient : DSSUploader, IFirmwareImageUploader, IDisposable, IFirmwareUploadManagerUser
    {
        #region Properties
        

        /// <summary>
        /// Object name given to the ObjectDisposedException thrown when ComponentType is read after
        /// disposal.
        /// </summary>
        private const string OBJECT_NAME = "DSSClientUploader";
        public override OcpComponent ComponentType
        {
            get
            {
                // Once Disposed is set, every read throws instead of returning a component.
                if (!this.Disposed)
                {
                    if (this.StartedUpInBootloader)
                    {
                        return OcpComponent.OCP_COMPONENT_ISIS_BOOTLOADER;
                    }
                    else
                    {
                        return OcpComponent.OCP_COMPONENT_ISIS_APPLICATION;
                    }
                }
                else
                {
                    throw new ObjectDisposedException(OBJECT_NAME);
                }
            }
            // Assigned values are discarded, so the getter's result always follows
            // StartedUpInBootloader.
            set
            {
                
            }
        }

        #endregion
        #region Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        public DSSClient()
        {
        }
        /// <summary>
        /// Adds no cleanup of its own and hands disposal straight to DSSUploader.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        #endregion
    }
}
