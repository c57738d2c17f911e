/*
 * Checks the byte layout produced by ChatPacketHelpers and LinkPacketHelpers, and the matching
 * reads on AresPacketReader, with no server involved. Payload checks a whole frame's header (a
 * two-byte length read with BitConverter, then the id in byte 2) and returns a reader over the
 * bytes after it. The second test packs two frames into one compressed bundle and expects
 * Helpers.GetPacketsFromZip to split them apart again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ICallisto;
using Xunit;

namespace callisto.tests
{
    // UpdateUserStatus reads Settings.allow_dc, which the window tests change.
    [Collection("server")]
    public class PacketTests
    {
        static AresPacketReader Payload(byte[] frame, ProtoMessage expected)
        {
            // Byte 2 holds the id, and the first two bytes give the payload length, e.g. 13 for a
            // 16-byte frame.
            Assert.Equal(expected, (ProtoMessage)frame[2]);
            Assert.Equal(frame.Length - 3, BitConverter.ToUInt16(frame, 0));
            return new AresPacketReader(new List<byte>(frame).GetRange(3, frame.Length - 3).ToArray());
        }

        [Fact]
        public void PacketsBuiltByTheHelpersReadBackFieldByField()
        {
            AresPacketReader r = Payload(ChatPacketHelpers.Public("bob", "hello wörld"), ProtoMessage.Public);
            Assert.Equal("bob", r.ReadString());
            Assert.Equal("hello wörld", r.ReadString());
            // EOF is true once both strings are read, so nothing trails them.
            Assert.True(r.EOF);

            UserObject u = new UserObject { name = "ann", file_count = 7, browsable = true, node_ip = IPAddress.Parse("1.2.3.4"), node_port = 99, external_ip = IPAddress.Parse("5.6.7.8"), level = AdminLevel.Admin, age = 20, sex = 2, country = 3, region = "north" };
            r = Payload(ChatPacketHelpers.UpdateUserStatus(u), ProtoMessage.UpdateUserStatus);
            Assert.Equal("ann", r.ReadString());
            Assert.Equal(7, r.ReadUInt16());
            Assert.Equal(1, r.ReadByte());
            Assert.Equal(IPAddress.Parse("1.2.3.4"), r.ReadIP());
            Assert.Equal(99, r.ReadUInt16());
            Assert.Equal(IPAddress.Parse("5.6.7.8"), r.ReadIP());
            Assert.Equal((byte)AdminLevel.Admin, r.ReadByte());
            // The fields age, sex and country go out as three single bytes in that order.
            Assert.Equal(new byte[] { 20, 2, 3 }, r.ReadBytes(3));
            Assert.Equal("north", r.ReadString());

            r = Payload(LinkPacketHelpers.ServerCommand("ann", "vroom", "2", "x"), ProtoMessage.ServerCommand);
            Assert.Equal(new[] { "ann", "vroom", "2", "x" }, new[] { r.ReadString(), r.ReadString(), r.ReadString(), r.ReadString() });
            // Reading past the end throws IndexOutOfRangeException for both byte and string reads.
            Assert.Throws<IndexOutOfRangeException>(() => r.ReadByte());
            Assert.Throws<IndexOutOfRangeException>(() => r.ReadString());
        }

        [Fact]
        public void CmdZipBundleUnpacksIntoItsPackets()
        {
            List<byte> frames = new List<byte>(ChatPacketHelpers.Public("bob", "one"));
            frames.AddRange(LinkPacketHelpers.Pong());
            // The frames are joined end to end before compressing, the way a bundle holds them.
            AresPacket[] packets = Helpers.GetPacketsFromZip(Zip.Compress(frames.ToArray()));

            Assert.Equal(2, packets.Length);
            Assert.Equal(ProtoMessage.Public, packets[0].Msg);
            AresPacketReader r = new AresPacketReader(packets[0].Packet);
            Assert.Equal("bob", r.ReadString());
            Assert.Equal("one", r.ReadString());
            Assert.Equal(ProtoMessage.Pong, packets[1].Msg);
            // Pong has no payload, so its packet bytes are empty.
            Assert.Empty(packets[1].Packet);
            // Bytes that are not a compressed bundle make the unpacker throw.
            Assert.ThrowsAny<Exception>(() => Helpers.GetPacketsFromZip(new byte[] { 1, 2, 3, 4, 5, 6 }));
        }
    }
}
