/*
 * Records, per host or IP address, the registration type and domain name it was registered with,
 * and gives them back through the IFirmwareUploadManager lookups, together with the PSK identity
 * fixed at construction. A host must be registered before it is looked up, as an unknown one gives
 * null.
 */
using System;
using System.Collections.Generic;

using Ixdalin.CAP.OCP.IBonjourServices;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload;

namespace OCP.FirmwareUpload.Upload.UploadManager
{
    /// <summary>
    /// Knows each device host by the registration type and domain it is registered under. It
    /// browses nothing, so it has no service browser to give.
    /// </summary>
    public class FirmwareUploadManager : IFirmwareUploadManager
    {
        /// <summary>
        /// Keys compare ignoring case, so "Device.local" and "device.local" share one entry.
        /// </summary>
        private readonly Dictionary<string, (string RegistrationType, string DomainName)> m_devices =
            new Dictionary<string, (string RegistrationType, string DomainName)>(StringComparer.OrdinalIgnoreCase);

        public FirmwareUploadManager(string pskIdentity)
        {
            PskIdentity = pskIdentity;
        }

        public string PskIdentity { get; }

        public void RegisterDevice(string hostOrIpAddress, string registrationType, string domainName)
        {
            // The indexer replaces an earlier registration of the same host, where Add would
            // throw.
            m_devices[hostOrIpAddress] = (registrationType, domainName);
        }

        public string GetDeviceRegistrationType(string hostOrIpAddress)
        {
            return m_devices.TryGetValue(hostOrIpAddress, out var device) ? device.RegistrationType : null;
        }

        public string GetDeviceDomainName(string hostOrIpAddress)
        {
            return m_devices.TryGetValue(hostOrIpAddress, out var device) ? device.DomainName : null;
        }

        public IServiceBrowser GetServiceBrowser(string registrationType, string domainName)
        {
            return null;
        }
    }
}
