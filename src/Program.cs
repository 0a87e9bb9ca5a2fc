/*
 * Picks the uploader for the named component and registers the host with a manager that carries
 * the optional PSK identity. It then gives the uploader the image file and its CRC-32, and drives
 * it step by step while printing its status and whole-percent progress. The exit code is 0 on
 * success, 1 otherwise and 2 for bad usage.
 */
using System;
using System.IO;
using System.IO.Hashing;

using Ixdalin.Dalrenex.FirmwareUploadTool.Interfaces;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload;
using Ixdalin.Dalrenex.FirmwareUploadTool.Upload.ArniComponent;
using OCP.FirmwareUpload.Interfaces;
using OCP.FirmwareUpload.Upload.UploadManager;

namespace Ixdalin.Dalrenex.FirmwareUploadTool
{
    /// <summary>
    /// Uploads an image of an ARNI component to one device.
    /// </summary>
    public static class Program
    {
        private const string USAGE =
            "usage: FirmwareUploadTool <api|daemon> <host> <port> <registration type> <image file> [psk identity]";
        private const string DOMAIN_NAME = "local.";

        public static int Main(string[] args)
        {
            // Fewer than five arguments, or a first argument other than exactly "api" or "daemon"
            // (case counts), leaves this null.
            IFirmwareImageUploader uploader = 5 > args.Length ? null
                : "api" == args[0] ? new ArniAPIUploader()
                : "daemon" == args[0] ? (IFirmwareImageUploader)new ArniDaemonToolsUploader() : null;
            if (null == uploader)
            {
                Console.WriteLine(USAGE);
                return 2;
            }

            // Without a sixth argument the identity stays null and the upload is not secure.
            string pskIdentity = 5 < args.Length ? args[5] : null;
            FirmwareUploadManager manager = new FirmwareUploadManager(pskIdentity);
            manager.RegisterDevice(args[1], args[3], DOMAIN_NAME);
            byte[] image = File.ReadAllBytes(args[4]);

            using (uploader)
            {
                ((IFirmwareUploadManagerUser)uploader).SetFirmwareUploadManager(manager);
                uploader.HostOrIpAddress = args[1];
                uploader.Port = int.Parse(args[2]);
                uploader.Secure = null != pskIdentity;
                // The CRC goes in as a signed int, so a CRC above 0x7FFFFFFF turns negative with
                // the same bits.
                uploader.SetData(image, (int)Crc32.HashToUInt32(image));

                // An upload that never reports a status keeps Failed and exits with 1.
                FirmwareUploadStatus status = FirmwareUploadStatus.Failed;
                uploader.UploadStatus += (sender, e) =>
                {
                    status = e.Status;
                    Console.WriteLine("Upload {0}", e.Status);
                };
                int percent = -1;
                uploader.UploadProgress += (sender, e) =>
                {
                    // Prints only when the truncated percentage changes, so 12.3 then 12.9 print
                    // 12 once.
                    if ((int)e.Progress != percent)
                    {
                        percent = (int)e.Progress;
                        Console.WriteLine("Progress {0}%", percent);
                    }
                };

                while (uploader.ExecuteUploadStep())
                {
                }
                return FirmwareUploadStatus.Succeeded == status ? 0 : 1;
            }
        }
    }
}
