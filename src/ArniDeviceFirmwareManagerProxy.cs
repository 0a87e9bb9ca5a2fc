using Ixdalin.CAP.OCP.Data;
using Ixdalin.CAP.OCP.Proxies;
using Ixdalin.Dalrenex.Helpers;
using System;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.Upload.ArniComponent
{
	/// <summary>
	/// The calls must run in order: BeginARNIImageUpdate, AddARNIImageData for each chunk,
	/// VerifyARNIImage, then EndARNIImageUpdate.
	/// </summary>
	internal sealed class ArniDeviceFirmwareManagerProxy : OcpFirmwareManagerProxy
	{
		#region Class Variables
        //Command names as per the Arni Component API.
        //Each command has a uniqueID. Use this ID to access the command.
        private const byte ARNIDEVICEFIRMWAREMANAGER_BEGINARNIIMAGEUPDATE_METHODID = 1;
        private const byte ARNIDEVICEFIRMWAREMANAGER_ADDARNIIMAGEDATA_METHODID    = 2;
        private const byte ARNIDEVICEFIRMWAREMANAGER_VERIFYARNIIMAGE_METHODID     = 3;
        private const byte ARNIDEVICEFIRMWAREMANAGER_ENDARNIIMAGEUPDATE_METHODID  = 4;

        /// <summary>
        /// All four method ids are combined with this subclass id, so every command goes to the
        /// same device class.
        /// </summary>
        private static readonly OcpClassID ARNIDEVICEFIRMWAREMANAGER_CLASSID = ClassID.GetSubClassID(1); 
		#endregion
		public ArniDeviceFirmwareManagerProxy(SessionID sessionID) : base(sessionID, false, false)
		{
		}
        /// <summary>
        ///  Sends a command to BeginARNIImageUpdate on the RAC,
        /// which starts an update of the Arni image software component via the Image Upload Service (IUS). This command
        /// takes no data, and responds with a return status of either OCP_SUCCESS if the image is valid, or
        /// OCA_STATUS_INVALID_IMAGE if the target device already has a sequence of add image calls pending.
        /// If BeginARNIImageUpdate returns success, call AddARNIImageData at least once to pass the OCAC image data. Since the maximum packet size of a single OCP packet is 1 kilobyte 
        /// (and OCAC software images can be several megabytes in size), multiple calls to AddOCACImageData may be
        /// needed to transfer the complete image. The longest data transfer that can be made via the OCAC protocol is 1020
        /// bytes. This size is selected to permit the data command transfer to be as large as 1024 bytes including the command
        /// header. Call AddARNIImageData, passing the subsequent image chunks until all bytes of the OCAC software
        /// component are transferred to the target device.
        /// </summary>
        /// <returns>Sent OcpStatus </returns>
        public OcpStatus BeginARNIImageUpdate()
        {
            // The command is sent with a single zero byte as its payload.
            byte[] sourceBytes = new byte[1];

            OcpMethodID methodID = new OcpMethodID(ARNIDEVICEFIRMWAREMANAGER_CLASSID, ARNIDEVICEFIRMWAREMANAGER_BEGINARNIIMAGEUPDATE_METHODID);
            return SendCommandWithResponse(methodID, sourceBytes, out _);
        }
        /// <summary>
        /// A null data array throws when the length is read, before anything is sent.
        /// </summary>
        public bool BeginAddARNIImageData(UInt32 id, byte[] data, out UInt32 handle)
        {
            // Layout is 1 leading byte, 4-byte id, 2-byte length, then the data, so a 1020-byte
            // chunk gives a 1027-byte payload.
            byte[] sourceBytes = new byte[7 + data.Length]; // 4 bytes for id, 2 bytes for data length, "data.length" bytes for data, 1 byte for filler.

            using (NetworkBinaryWriter writer = new NetworkBinaryWriter(sourceBytes))
            {
                // This byte is written ahead of the id, so the id starts at offset 1 and the
                // length at offset 5.
                writer.Write((byte)3);
                writer.Write(id);
                // The length is cast to UInt16, so any chunk over 65535 bytes would wrap; the
                // 1020-byte chunk limit keeps it well inside that range.
                writer.Write((UInt16)(data.Length));
                writer.Write(data, 0, data.Length);
            }

            OcpMethodID methodID = new OcpMethodID(ARNIDEVICEFIRMWAREMANAGER_CLASSID, ARNIDEVICEFIRMWAREMANAGER_ADDARNIIMAGEDATA_METHODID);
            // This only starts the send; the handle returned here must be passed to
            // EndAddARNIImageData to get the device status for this chunk.
            return BeginSendCommandWithResponse(methodID, sourceBytes, System.IntPtr.Zero, out handle);            
        }
        public OcpStatus EndAddARNIImageData(UInt32 handle)
        {
            return EndSendCommandWithResponse(handle, out _);
        }
		/// <summary>
		/// Sends a command to VerifyARNIImage with the CRC of the complete delivered image as determined by the tool
		/// (mCrcCalculator.ComputedCrc). This command causes the target device to verify its internally computed CRC matches 
		/// that provided by this command. VerifyOCACImage responds with the status of the checksum operation. If OCP_SUCCESS 
		/// is returned, EndOCACImageUpdate must be called to permit the new OCAC to become active using BeginEndARNIImageUpdate.
		/// </summary>
		/// <param name="crc">CRC of the complete delivered image as determined by the tool (mCrcCalculator.ComputedCrc)</param>
		/// <returns>The OcpStatus returned from SendCommandWithResponse.</returns>
		public OcpStatus VerifyARNIImage(UInt32 crc)
		{
            byte[] sourceBytes = new byte[5];
            using (NetworkBinaryWriter writer = new NetworkBinaryWriter(sourceBytes))
            {
                // The payload is this one leading byte followed by the 4-byte CRC in network byte
                // order, 5 bytes in all.
                writer.Write((byte)1);
                writer.Write(crc);
            }

            OcpMethodID methodID = new OcpMethodID(ARNIDEVICEFIRMWAREMANAGER_CLASSID, ARNIDEVICEFIRMWAREMANAGER_VERIFYARNIIMAGE_METHODID);
            return SendCommandWithResponse(methodID, sourceBytes, out _);
		}
        public bool BeginEndARNIImageUpdate(out UInt32 handle)
        {
            byte[] sourceBytes = new byte[1];

            OcpMethodID methodID = new OcpMethodID(ARNIDEVICEFIRMWAREMANAGER_CLASSID, ARNIDEVICEFIRMWAREMANAGER_ENDARNIIMAGEUPDATE_METHODID);
            // Completion is split like AddARNIImageData; EndEndARNIImageUpdate with this handle
            // returns the status.
            return BeginSendCommandWithResponse(methodID, sourceBytes, System.IntPtr.Zero, out handle);            
        }
        public OcpStatus EndEndARNIImageUpdate(UInt32 handle)
        {
            return EndSendCommandWithResponse(handle, out _);
        }
	}
}
