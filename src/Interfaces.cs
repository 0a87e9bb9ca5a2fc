using System;

using Ixdalin.Dalrenex.FirmwareUploadTool.Upload;

namespace OCP.FirmwareUpload.Interfaces
{
    /// <summary>
    /// An uploader of one firmware image to one device, run by calling ExecuteUploadStep until it
    /// returns false.
    /// </summary>
    public interface IFirmwareImageUploader : IDisposable
    {
        string HostOrIpAddress { get; set; }
        int Port { get; set; }
        bool Secure { get; set; }

        event EventHandler<UploadEventArgs> UploadStatus;
        event EventHandler<ProgressEventArgs> UploadProgress;

        void SetData(byte[] data, int crc);
        bool ExecuteUploadStep();
    }
}

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Interfaces
{
    public interface IFirmwareUploadManagerUser
    {
        void SetFirmwareUploadManager(IFirmwareUploadManager firmwareUploadManager);
    }
}
