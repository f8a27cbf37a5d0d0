/*
 * Checks protocol rules without any device: frame checksums, byte-by-byte frame parsing, channel
 * mapping and output flags per model, message ID wrap, selection clamping, error descriptions and
 * reserved names. Frame builds a complete frame from the given bytes plus a checksum. Feed pushes
 * bytes one at a time into a PacketPool and counts the ones that ParsePacket rejects.
 */
using System.Linq;
using Communications;
using Connectivity;
using Utilities;
using Xunit;

namespace CydeVik.Tests
{
    public class ProtocolRuleTests
    {
        private static byte[] Frame(params byte[] bytes)
        {
            // The packet is one byte longer than the given bytes. CalcCheckSum runs after the
            // copy, so it covers the data bytes.
            Packet packet = new Packet(bytes.Length + 1);
            bytes.CopyTo(packet.Buffer, 0);
            packet[bytes.Length] = FENDABEXClient.CalcCheckSum(packet);
            return packet.Buffer;
        }

        private static int Feed(PacketPool pool, byte[] bytes)
        {
            int rejected = 0;
            foreach (byte data in bytes)
            {
                if (!FENDABEXClient.ParsePacket(pool, data))
                    rejected++;
            }
            return rejected;
        }

        [Fact]
        public void ChecksumMakesTheFrameSumZero()
        {
            byte[] frame = Frame(6, 64, 1, 255, 16);
            // 6 + 64 + 1 + 255 + 16 = 342, which is 86 modulo 256, so the checksum is 256 - 86 =
            // 170 and the whole frame sums to 512.
            Assert.Equal(170, frame[5]);
            Assert.Equal(0, frame.Sum(x => x) % 256);
        }

        [Fact]
        public void ParsePacketTakesAFrameSplitAcrossReads()
        {
            byte[] frame = Frame(7, 64, 9, 3, 0x15, 11);
            PacketPool pool = new PacketPool(2048);
            // The first three bytes are accepted without making a complete packet, and the rest
            // completes it, which shows the pool keeps its partial state between calls.
            Assert.Equal(0, Feed(pool, frame.Take(3).ToArray()));
            Assert.False(pool.IsValid);
            Assert.Equal(0, Feed(pool, frame.Skip(3).ToArray()));
            Assert.True(pool.IsValid);
            Assert.Equal(11, pool[5]);
        }

        [Fact]
        public void ParsePacketDropsBadLengthAndBadChecksum()
        {
            PacketPool pool = new PacketPool(2048);
            // Both 5 and 65 are rejected as a first byte, and neither leaves anything in the pool.
            Assert.False(FENDABEXClient.ParsePacket(pool, 5));
            Assert.False(FENDABEXClient.ParsePacket(pool, 65));
            Assert.Equal(0, pool.DataLength);

            byte[] corrupt = Frame(6, 64, 1, 3, 0x0c);
            // Raising the checksum byte by one makes only that last byte fail, and the pool is
            // emptied.
            corrupt[5]++;
            Assert.Equal(1, Feed(pool, corrupt));
            Assert.False(pool.IsValid);
            Assert.Equal(0, pool.DataLength);

            // After a dropped frame the next byte starts a new one.
            Feed(pool, Frame(6, 64, 2, 3, 0x0c));
            Assert.True(pool.IsValid);
        }

        [Fact]
        public void FourOhFourModelsMapUserChannelsToEvenDeviceChannels()
        {
            FENDABEXProfile profile = FENDABEXProfileManager.Instance.GetProfile(14);
            // Profile 14 maps user channel n to device channel 2n, so 3 gives 6 and device 4 maps
            // back to 2. Odd device channels and user channels such as 5 give -1, while user
            // channel 15 gives 15.
            Assert.Equal(6, profile.ConvertChIdUserToDevice(3));
            Assert.Equal(15, profile.ConvertChIdUserToDevice(15));
            Assert.Equal(-1, profile.ConvertChIdUserToDevice(5));
            Assert.Equal(2, profile.ConvertChIdDeviceToUser(4));
            Assert.Equal(-1, profile.ConvertChIdDeviceToUser(3));
            Assert.Equal(31, FENDABEXProfileManager.Instance.GetProfile(15).ConvertChIdDeviceToUser(31));
        }

        [Fact]
        public void AvailableOutputFlagCountsChannelsAndTheMonitor()
        {
            // Each flag has one bit per output. 0x7FFF covers outputs 0 to 14, and 0x40FF covers
            // outputs 0 to 7 plus bit 14. 0xFF and 0xF cover eight and four outputs, with no bit
            // 14.
            Assert.Equal(0x7FFFUL, new FENDABEXProfile(1).AvailableOutChFlag);
            Assert.Equal(0x40FFUL, new FENDABEXProfile(4).AvailableOutChFlag);
            Assert.Equal(0xFFUL, new FENDABEXProfile(5).AvailableOutChFlag);
            Assert.Equal(0xFUL, new FENDABEXProfile(14).AvailableOutChFlag);
        }

        [Fact]
        public void MessageIdWrapsAfter255()
        {
            FENDABEXCommHelper helper = new FENDABEXCommHelper();
            for (int i = 0; i < 255; i++)
                Assert.Equal((ulong)i, helper.NextMessageId);
            Assert.Equal(255UL, helper.NextMessageId);
            Assert.Equal(0UL, helper.NextMessageId);
        }

        [Fact]
        public void SelectionsAreClampedToTheProfile()
        {
            // Before identification the client has the dummy profile: 16 inputs, no monitor. It
            // is there again after the cached profiles are cleared.
            FENDABEXProfileManager.Instance.ClearConfigs();
            FENDABEXClient client = new FENDABEXClient((Connection)null, null);
            // 0x3FFFF has eighteen bits, and the sixteen-input profile keeps only the low sixteen.
            // Input 16 is outside 0 to 15, so it becomes -1.
            client.SelectedOutChFlag = 0x3FFFF;
            Assert.Equal(0xFFFFUL, client.SelectedOutChFlag);
            client.SelectedInputCh = 15;
            Assert.Equal(15, client.SelectedInputCh);
            client.SelectedInputCh = 16;
            Assert.Equal(-1, client.SelectedInputCh);
        }

        [Fact]
        public void ErrorDescriptionsFallBackToTheValueText()
        {
            Assert.Equal("Communication failure", EnumHelper.GetDescription(DeviceErrorCode.CommunicationFailure));
            // A value with no defined member falls back to its number as text.
            Assert.Equal("7", EnumHelper.GetDescription((DeviceErrorCode)7));
        }

        [Theory]
        [InlineData("fendabex07", true)]
        [InlineData("FENDABEX", true)]
        [InlineData("FENDABEX1a", false)]
        [InlineData("BR", false)]
        [InlineData("FENDA", false)]
        public void ReservedClientNames(string name, bool reserved)
        {
            Assert.Equal(reserved, FENDABEXClient.IsReservedClientName(name));
        }
    }
}
