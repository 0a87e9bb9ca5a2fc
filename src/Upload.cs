using System;

using Ixdalin.CAP.OCP.Data;
using Ixdalin.CAP.OCP.IBonjourServices;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload
{
    /// <summary>
    /// What an uploader needs to know about the devices it uploads to.
    /// </summary>
    public interface IFirmwareUploadManager
    {
        /// <summary>
        /// The identity sent with a secure connection.
        /// </summary>
        string PskIdentity { get; }

        /// <summary>
        /// The DNS-SD registration type the device is registered under, or null for an unknown device.
        /// </summary>
        string GetDeviceRegistrationType(string hostOrIpAddress);

        string GetDeviceDomainName(string hostOrIpAddress);

        IServiceBrowser GetServiceBrowser(string registrationType, string domainName);
    }

    public static class FirmwareUploadManagerHelpers
    {
        public const string REG_TYPE_OCA = "_oca._tcp.";
        public const string REG_TYPE_OCA_SEC = "_ocasec._tcp.";
        /// <summary>
        /// The object number of the tool's own OCA network object.
        /// </summary>
        public const UInt32 FWUT_OCA_NETWORK_ONO = 4096;
    }

    public enum FirmwareUploadStatus
    {
        Running,
        Succeeded,
        Failed,
    }

    public class UploadEventArgs : EventArgs
    {
        public UploadEventArgs(OcpComponent component, string hostOrIpAddress, int port, FirmwareUploadStatus status)
        {
            Component = component;
            HostOrIpAddress = hostOrIpAddress;
            Port = port;
            Status = status;
        }

        public OcpComponent Component { get; }
        public string HostOrIpAddress { get; }
        public int Port { get; }
        public FirmwareUploadStatus Status { get; }
    }

    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(OcpComponent component, string hostOrIpAddress, int port, double progress)
        {
            Component = component;
            HostOrIpAddress = hostOrIpAddress;
            Port = port;
            Progress = progress;
        }

        public OcpComponent Component { get; }
        public string HostOrIpAddress { get; }
        public int Port { get; }
        /// <summary>
        /// 0 to 100.
        /// </summary>
        public double Progress { get; }
    }
}
