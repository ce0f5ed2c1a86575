/*
 * Checks how the instrument's text replies are parsed and how Snap packet headers are packed. A
 * reply of the form <command(OK)> or <command(ERR,code)> is valid and yields its command and
 * return code. An out-of-range ERR code such as 8 makes it invalid. A reply cut off before its
 * closing bracket keeps the command but has empty data.
 */
using dBadge2_Download_Utility.SnapProtocolModel;
using Xunit;
using Message = dBadge2_Download_Utility.InstrumentModel.Instrument.InstrumentMessage;

namespace dBadge2_Download_Utility.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void OkReplyIsValid()
        {
            Message message = new Message("<008(OK)>");
            Assert.True(message.Valid);
            Assert.Equal("008", message.Command);
            Assert.Equal(Message.EReturnCode.E_RETURN_CODE_OK, message.ReturnCode);
        }

        [Fact]
        public void ErrReplyCarriesItsCode()
        {
            Message message = new Message("<099(ERR,2)>");
            Assert.True(message.Valid);
            Assert.Equal(Message.EReturnCode.E_RETURN_CODE_UNRECOGNIZED_COMMAND, message.ReturnCode);
        }

        [Fact]
        public void ErrReplyWithCodeOutOfRangeIsInvalid()
        {
            Assert.False(new Message("<099(ERR,8)>").Valid);
        }

        [Fact]
        public void MalformedReplyCarriesNoData()
        {
            Message message = new Message("<003(1234");
            Assert.Equal("003", message.Command);
            Assert.Equal(string.Empty, message.Data);
        }

        [Fact]
        public void SnapHeaderFieldsArePackedIntoBytesOneAndTwo()
        {
            Snap.SnapDataPacket packet = new Snap.SnapDataPacket();
            packet.Dab = Snap.E_DAB.E_DAB_2;
            packet.Sab = Snap.E_SAB.E_SAB_1;
            packet.Pfb = Snap.E_PFB.E_PFB_3;
            packet.Ack = Snap.E_ACK.E_ACK_ACK_RESPONSE;
            packet.Cmd = Snap.E_CMD.E_CMD_ENABLED;
            packet.Edm = Snap.E_EDM.E_EDM_32_BIT_CRC;
            packet.Ndb = Snap.E_NDB.E_NDB_512_BYTES;

            // Byte 0 is the sync byte, and the seven fields share bytes 1 and 2; reading Edm and
            // Dab back checks that the packing round-trips.
            Assert.Equal(new byte[] { Snap.SYNC, 0x9E, 0xDE }, new[] { packet.PacketBytes[0], packet.PacketBytes[1], packet.PacketBytes[2] });
            // The 512 data bytes set by E_NDB_512_BYTES plus the three header bytes above give
            // 515.
            Assert.Equal(515, packet.PacketBytes.Length);
            Assert.Equal(Snap.E_EDM.E_EDM_32_BIT_CRC, packet.Edm);
            Assert.Equal(Snap.E_DAB.E_DAB_2, packet.Dab);
        }
    }
}
