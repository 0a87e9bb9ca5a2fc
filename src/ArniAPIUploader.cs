using Ixdalin.CAP.OCP.Data;
using OCP.FirmwareUpload.Interfaces;
using OCP.FirmwareUpload.Upload.UploadManager;
using Ixdalin.Dalrenex.FirmwareUploadTool.Interfaces;


namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.ArniComponent
{
    /// <summary>
    /// Class represents the standalone binary file uploader. It uploads APIs and their associated tools
    /// to the Omneo Audio devices.
    /// </summary>
    public class ArniAPIUploader : ArniComponentUploader, IFirmwareImageUploader, IFirmwareUploadManagerUser
    {
        /// <summary>
        /// Taken from nameof so the disposed exception names this class and stays correct under a
        /// rename.
        /// </summary>
        private const string OBJECT_NAME = nameof(ArniAPIUploader);
        /// <inheritdoc cref="ArniComponentUploader.ComponentType"/>
        public override OcpComponent ComponentType
        {
            get
            {
                // A released uploader throws here instead of still reporting a component it can no
                // longer upload.
                if (Disposed)
                {
                    throw new System.ObjectDisposedException(OBJECT_NAME);
                }

                // This value alone separates this uploader from the daemon tools uploader, which
                // is otherwise identical.
                return OcpComponent.ArniApiServer;
            }
        }
    }
}
