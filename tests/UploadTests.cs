using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using DeviceStandIn;
using Ixdalin.Dalrenex.FirmwareUploadTool;
using Ixdalin.Dalrenex.FirmwareUploadTool.Interfaces;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload.ArniComponent;
using OCP.FirmwareUpload.Interfaces;
using OCP.FirmwareUpload.Upload.UploadManager;
using Xunit;

namespace FirmwareUploadTool.Tests
{
    /// <summary>
    /// Runs the uploaders against the device stand-in on a free loopback port.
    /// </summary>
    public sealed class UploadTests : IDisposable
    {
        /// <summary>
        /// Used both as the address to connect to and as the text the device logs after "connection
        /// from".
        /// </summary>
        private const string HOST = "127.0.0.1";

        private readonly string m_folder = Directory.CreateTempSubdirectory().FullName;
        private readonly StringWriter m_log = new StringWriter();
        private readonly Device m_device;
        /// <summary>
        /// The wrong-CRC test expects this size, 3000 bytes, in the device's log.
        /// </summary>
        private readonly byte[] m_image = new byte[3000];
        /// <summary>
        /// Set by the progress handler; the end-step test reads 80 here as the point where every
        /// packet has been sent.
        /// </summary>
        private double m_lastProgress;

        public UploadTests()
        {
            m_device = new Device(0, m_folder, m_log);
            // A fixed seed gives the same image on every run.
            new Random(7).NextBytes(m_image);
        }

        public void Dispose()
        {
            m_device.Dispose();
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void StartUploadsApiImageOverOcp()
        {
            // An exit code of 0 means the upload succeeded; the API image is stored as
            // arni-image.bin.
            Assert.Equal(0, Program.Main(Start("api", "_ocp._tcp.")));
            Assert.Equal(m_image, File.ReadAllBytes(Path.Combine(m_folder, "arni-image.bin")));
        }

        [Fact]
        public void DaemonToolsUploadOverOcaRunsAndSucceeds()
        {
            List<FirmwareUploadStatus> statuses = Upload(new ArniDaemonToolsUploader(), "_oca._tcp.", m_device.Port, m_image, Crc(m_image));

            Assert.Equal(new[] { FirmwareUploadStatus.Running, FirmwareUploadStatus.Succeeded }, statuses);
            // Progress must end at exactly 100.
            Assert.Equal(100.0, m_lastProgress);
            Assert.Equal(m_image, File.ReadAllBytes(Path.Combine(m_folder, "component-2.bin")));
        }

        [Fact]
        public void StartUploadsOverSecureOcaWithPskIdentity()
        {
            // A third argument is taken as the PSK identity; the "_ocasec" type makes the
            // connection secure, and the device logs both from the hello frame.
            Assert.Equal(0, Program.Main(Start("api", "_ocasec._tcp.", "studio-psk")));
            Assert.Contains("OCA connection from " + HOST, m_log.ToString());
            Assert.Contains(": secure, PSK identity 'studio-psk'", m_log.ToString());
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void MissingDataOrManagerFailsBeforeConnecting(bool withData, bool withManager)
        {
            // An empty image stands for missing data, and withManager false skips
            // SetFirmwareUploadManager; either way the only status is Failed and no connection is
            // made.
            byte[] image = withData ? m_image : new byte[0];
            List<FirmwareUploadStatus> statuses = Upload(new ArniAPIUploader(), "_ocp._tcp.", m_device.Port, image, Crc(image), withManager);

            Assert.Equal(new[] { FirmwareUploadStatus.Failed }, statuses);
            Assert.DoesNotContain("connection from", m_log.ToString());
        }

        [Theory]
        [InlineData("_foo._tcp.", true)]
        [InlineData("_oca._tcp.", false)]
        public void UnknownRegistrationTypeOrClosedPortFails(string registrationType, bool deviceListens)
        {
            // ClosedPort returns a port that nothing listens on.
            int port = deviceListens ? m_device.Port : ClosedPort();
            List<FirmwareUploadStatus> statuses = Upload(new ArniAPIUploader(), registrationType, port, m_image, Crc(m_image));

            Assert.Equal(new[] { FirmwareUploadStatus.Running, FirmwareUploadStatus.Failed }, statuses);
            Assert.DoesNotContain("connection from", m_log.ToString());
        }

        [Fact]
        public void WrongCrcEndsUpdateAndDeviceKeepsNoImage()
        {
            // CRC + 1 never matches, so the device logs a mismatch and discards the image.
            List<FirmwareUploadStatus> statuses = Upload(new ArniAPIUploader(), "_oca._tcp.", m_device.Port, m_image, Crc(m_image) + 1);

            Assert.Equal(new[] { FirmwareUploadStatus.Running, FirmwareUploadStatus.Failed }, statuses);
            // The device logs the close on its own thread, so the test polls before reading the
            // log.
            WaitForLog("closed");
            Assert.Contains(": mismatch", m_log.ToString());
            Assert.Contains("end update: discarded the unverified image (3000 bytes)", m_log.ToString());
            Assert.Empty(Directory.GetFiles(m_folder));
        }

        [Fact]
        public void DeviceDroppingConnectionFailsUpload()
        {
            // The device is disposed on each progress report, so the connection drops partway
            // through the upload.
            List<FirmwareUploadStatus> statuses = Upload(new ArniAPIUploader(), "_ocp._tcp.", m_device.Port, m_image, Crc(m_image),
                onProgress: m_device.Dispose);

            Assert.Equal(new[] { FirmwareUploadStatus.Running, FirmwareUploadStatus.Failed }, statuses);
            WaitForLog("closed");
            Assert.Contains("update abandoned", m_log.ToString());
            Assert.Empty(Directory.GetFiles(m_folder));
        }

        [Fact]
        public void RegistrationTypeTurningOcaBeforeEndStepFailsUpload()
        {
            // The step after the last packet verifies the image over OCP; then the device is looked
            // up as OCA, so the end step takes the OCA branch, where no OCA proxy exists.
            bool allSent = false;
            List<FirmwareUploadStatus> statuses = Upload(new ArniAPIUploader(), "_ocp._tcp.", m_device.Port, m_image, Crc(m_image),
                afterStep: manager =>
                {
                    // allSent is read before it is updated, so the device is re-registered one
                    // step after progress first reads 80.
                    if (allSent)
                        manager.RegisterDevice(HOST, "_oca._tcp.", "local.");
                    allSent = 80.0 == m_lastProgress;
                });

            Assert.Equal(new[] { FirmwareUploadStatus.Running, FirmwareUploadStatus.Failed }, statuses);
        }

        private string[] Start(string component, string registrationType, params string[] pskIdentity)
        {
            string file = Path.Combine(m_folder, "image");
            File.WriteAllBytes(file, m_image);
            // Argument order: component, host, port, registration type, image file, then the
            // optional PSK identity.
            List<string> args = new List<string> { component, HOST, m_device.Port.ToString(), registrationType, file };
            args.AddRange(pskIdentity);
            return args.ToArray();
        }

        /// <summary>
        /// Runs an uploader as the start does, and returns the statuses it reported.
        /// </summary>
        private List<FirmwareUploadStatus> Upload(IFirmwareImageUploader uploader, string registrationType, int port, byte[] image, int crc,
            bool withManager = true, Action onProgress = null, Action<FirmwareUploadManager> afterStep = null)
        {
            List<FirmwareUploadStatus> statuses = new List<FirmwareUploadStatus>();
            FirmwareUploadManager manager = new FirmwareUploadManager(null);
            manager.RegisterDevice(HOST, registrationType, "local.");
            // The uploader is disposed even when a step throws.
            using (uploader)
            {
                if (withManager)
                {
                    ((IFirmwareUploadManagerUser)uploader).SetFirmwareUploadManager(manager);
                }
                uploader.HostOrIpAddress = HOST;
                uploader.Port = port;
                uploader.SetData(image, crc);
                uploader.UploadStatus += (sender, e) => statuses.Add(e.Status);
                uploader.UploadProgress += (sender, e) =>
                {
                    m_lastProgress = e.Progress;
                    onProgress?.Invoke();
                };

                // afterStep runs only after steps that return true, never after the last one.
                while (uploader.ExecuteUploadStep())
                {
                    afterStep?.Invoke(manager);
                }
            }
            return statuses;
        }

        private static int Crc(byte[] data)
        {
            // SetData takes the CRC as an int, so the unsigned CRC-32 is cast.
            return (int)Crc32.HashToUInt32(data);
        }

        private static int ClosedPort()
        {
            // Port 0 makes the OS pick a free port; once the listener stops, connecting to that
            // port is refused.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private void WaitForLog(string text)
        {
            // Polls up to 100 × 50 ms = 5 s, then returns without failing, leaving the assertions
            // that follow to fail.
            for (int i = 0; i < 100 && !m_log.ToString().Contains(text); ++i)
                Thread.Sleep(50);
        }
    }
}
