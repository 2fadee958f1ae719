/*
 * Tests Packet, which cuts a byte stream into frames by start flag, end flag, allowed lengths and
 * a size cap, keeping unfinished bytes buffered between Parse calls. Flush returns whatever is
 * still buffered and empties the buffer. Each test feeds bytes in one or more chunks and compares
 * the frames returned.
 */
using Common.Net.Utility;
using Xunit;

namespace Common.Tests.Net;

public class PacketTests
{
    private static readonly byte[] Start = [0xAA];
    private static readonly byte[] End = [0x55];

    [Fact]
    public void Start_and_end_flags_frame_split_and_joined_packets_after_garbage()
    {
        var packet = new Packet(Start, End);
        // Bytes before the first 0xAA are dropped; the start flag and 0x10 wait in the buffer,
        // hence a buffered length of 2.
        Assert.Empty(packet.Parse([0x01, 0x02, 0xAA, 0x10]));
        Assert.Equal(2, packet.BufferedLength);
        var packets = packet.Parse([0x11, 0x55, 0xAA, 0x20, 0x55, 0xAA, 0x30]);
        // The first frame is completed with bytes from the second call, and the trailing 0xAA 0x30
        // stays buffered.
        Assert.Equal([new byte[] { 0xAA, 0x10, 0x11, 0x55 }, [0xAA, 0x20, 0x55]], packets);
        Assert.Equal([0xAA, 0x30], packet.Flush());
        Assert.Equal(0, packet.BufferedLength);
    }

    [Fact]
    public void Start_flag_only_ends_a_packet_at_the_next_start()
    {
        // With no end flag, a frame ends where the next start flag begins.
        var packet = new Packet(startFlag: Start);
        Assert.Equal([new byte[] { 0xAA, 0x01 }], packet.Parse([0xAA, 0x01, 0xAA, 0x02]));
        Assert.Equal([0xAA, 0x02], packet.Flush());
    }

    [Fact]
    public void Valid_lengths_pick_the_length_whose_end_flag_matches()
    {
        // With lengths 3 and 5, the first frame takes 5 because its byte at index 4 is 0x55 while
        // index 2 is not, and the second takes 3 for the same reason.
        var packet = new Packet(Start, End, [3, 5]);
        Assert.Equal([new byte[] { 0xAA, 0x01, 0x02, 0x03, 0x55 }, [0xAA, 0x09, 0x55]], packet.Parse([0xAA, 0x01, 0x02, 0x03, 0x55, 0xAA, 0x09, 0x55]));
        // With no flags, fixed length 2 splits 1,2,3,4 into two frames and leaves 5 for Flush.
        var fixedLength = new Packet(validLengths: [2]);
        Assert.Equal([new byte[] { 1, 2 }, [3, 4]], fixedLength.Parse([1, 2, 3, 4, 5]));
        Assert.Equal([5], fixedLength.Flush());
    }

    [Fact]
    public void MaxPacketSize_drops_an_overlong_packet_start()
    {
        var packet = new Packet(Start, End, maxPacketSize: 4);
        // maxPacketSize 4 drops the six-byte frame whole, and parsing carries on normally
        // afterwards.
        Assert.Empty(packet.Parse([0xAA, 1, 2, 3, 4, 0x55]));
        Assert.Equal([new byte[] { 0xAA, 7, 0x55 }], packet.Parse([0xAA, 7, 0x55]));
    }

    [Fact]
    public void Constructor_rejects_bad_arguments()
    {
        // The rejected cases are no framing rule at all, a zero size or buffer, a zero length, a
        // length over the size cap, and a start flag longer than the cap.
        Assert.Throws<ArgumentException>(() => new Packet());
        Assert.Throws<ArgumentException>(() => new Packet(Start, maxPacketSize: 0));
        Assert.Throws<ArgumentException>(() => new Packet(Start, initBufferSize: 0));
        Assert.Throws<ArgumentException>(() => new Packet(validLengths: [0]));
        Assert.Throws<ArgumentException>(() => new Packet(validLengths: [9], maxPacketSize: 8));
        Assert.Throws<ArgumentException>(() => new Packet(new byte[3], maxPacketSize: 2));
    }
}
