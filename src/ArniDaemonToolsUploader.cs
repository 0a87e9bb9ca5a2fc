using Ixdalin.CAP.OCP.Data;
using OCP.FirmwareUpload.Interfaces;
using OCP.FirmwareUpload.Upload.UploadManager;
using Ixdalin.Dalrenex.FirmwareUploadTool.Interfaces;


namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.ArniComponent
{
    /// <summary>
    /// Class represents the standalone binary file uploader. It uploads daemons and their associated tools
    /// to the Omneo Audio devices.
    /// </summary>
    public class ArniDaemonToolsUploader : ArniComponentUploader, IFirmwareImageUploader, IFirmwareUploadManagerUser
    {
        /// <summary>
        /// Taken from nameof so the name reported by ObjectDisposedException follows the class if
        /// it is renamed.
        /// </summary>
        private const string OBJECT_NAME = nameof(ArniDaemonToolsUploader);
        /// <inheritdoc cref="ArniComponentUploader.ComponentType"/>
        public override OcpComponent ComponentType
        {
            get
            {
                // Checked before answering so a released uploader refuses even a query of its
                // component type, not only an upload.
                if (Disposed)
                {
                    throw new System.ObjectDisposedException(OBJECT_NAME);
                }

                // The only value this class contributes; the base uploader relies on it to tell
                // which component is handled.
                return OcpComponent.ArniDaemonToolsServer;
            }
        }
    }
}
