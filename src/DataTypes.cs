using System;
using System.Buffers.Binary;

using Oca.Occ.DataTypes;

namespace Ixdalin.Dalrenex.FirmwareUploadTool.DataTypes
{
    /// <summary>
    /// The components of an Omneo device, numbered as OcpComponent.
    /// </summary>
    public enum OmneoComponent : ushort
    {
        ArniApiServer = 1,
        ArniDaemonToolsServer = 2,
    }

    /// <summary>
    /// A CRC-32 as the verify data of an OCA image update: its 4 bytes in network byte order.
    /// </summary>
    public class OmneoCrc : OcaBlob
    {
        public OmneoCrc(OcaUint32 crc) : base(new byte[4])
        {
            BinaryPrimitives.WriteUInt32BigEndian(Data, (UInt32)crc);
        }
    }
}
