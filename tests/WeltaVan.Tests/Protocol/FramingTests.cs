/*
 * Checks the wire framing and the message channel built on it. A frame is an 8-byte prefix of two
 * big-endian lengths, header then binary, followed by the UTF-8 JSON header and the binary body.
 * The reader returns null when the stream ends before a whole frame. It throws ProtocolException
 * for out-of-range lengths. The channel numbers and stamps outgoing messages, and it signals
 * Closed or Faulted when its receive loop ends.
 */
using WeltaVan.Shared.Contracts;
using WeltaVan.Shared.Contracts.Messages;
using WeltaVan.Shared.Protocol;
using WeltaVan.Shared.Protocol.Framing;
using static WeltaVan.Tests.TestHelpers;

namespace WeltaVan.Tests.Protocol;

public class FramingTests
{
    [Fact]
    public async Task WriterPrefixesBigEndianLengthsAndReaderReadsTheFrameBack()
    {
        var ms = new MemoryStream();
        var env = MessageCodec.Create(MessageType.TextInput, new TextInputPayload { Text = "salam" }, "s1", 7);
        await new FrameWriter(ms).WriteAsync(env, new byte[] { 1, 2, 3 });

        var bytes = ms.ToArray();
        // Decodes the first length by hand to confirm big-endian order independently of the
        // reader.
        var headerLen = (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
        Assert.Equal(new byte[] { 0, 0, 0, 3 }, bytes[4..8]);
        Assert.Equal(8 + headerLen + 3, bytes.Length);
        // The message type is written as its name, not a number, in the JSON header.
        Assert.Contains("\"type\":\"TextInput\"", System.Text.Encoding.UTF8.GetString(bytes, 8, headerLen));

        ms.Position = 0;
        var reader = new FrameReader(ms);
        var frame = await reader.ReadAsync();
        Assert.NotNull(frame);
        Assert.Equal(MessageType.TextInput, frame.Envelope.Type);
        Assert.Equal("s1", frame.Envelope.Sid);
        Assert.Equal(7, frame.Envelope.Mid);
        // Bin carries the binary body length, here 3, which the reader uses to read the body that
        // follows.
        Assert.Equal(3, frame.Envelope.Bin);
        Assert.Equal("salam", frame.Envelope.GetPayload<TextInputPayload>()!.Text);
        Assert.Equal(new byte[] { 1, 2, 3 }, frame.Binary);
        // A second read at a clean end of stream gives null, not an exception.
        Assert.Null(await reader.ReadAsync());
    }

    /// <summary>
    /// Only the 8-byte prefix exists, so a ProtocolException, rather than the null a short stream
    /// gives, shows the check runs on the lengths alone. The cases are an oversized header, a zero
    /// header, an oversized binary length and a negative one.
    /// </summary>
    [Theory]
    [InlineData(65537, 0)]
    [InlineData(0, 0)]
    [InlineData(10, 33554433)]
    [InlineData(10, -1)]
    public async Task LengthsOutOfRangeRaiseBeforeAnyBodyIsRead(int headerLen, int binaryLen)
    {
        var prefix = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(prefix, headerLen);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(prefix.AsSpan(4), binaryLen);
        await Assert.ThrowsAsync<ProtocolException>(() => new FrameReader(new MemoryStream(prefix)).ReadAsync());
    }

    [Fact]
    public async Task StreamEndingInsideAFrameGivesNull()
    {
        var ms = new MemoryStream();
        await new FrameWriter(ms).WriteAsync(MessageCodec.Create<object>(MessageType.Heartbeat, null, "", 1), new byte[10]);
        // Dropping the last 4 bytes cuts the 10-byte body short; cut[..5] stops inside the prefix
        // itself; both give null, not an error.
        var cut = ms.ToArray()[..^4];
        Assert.Null(await new FrameReader(new MemoryStream(cut)).ReadAsync());
        Assert.Null(await new FrameReader(new MemoryStream(cut[..5])).ReadAsync());
    }

    [Fact]
    public void DecodingANullHeaderRaises() =>
        Assert.Throws<ProtocolException>(() => MessageCodec.DecodeHeader("null"u8));

    [Fact]
    public async Task ChannelDeliversMessagesAndBinaryThenReportsClosed()
    {
        var (a, b) = await LoopbackPairAsync();
        // SessionId set on the sender is stamped into every envelope it sends, as checked at the
        // end.
        using var sender = new MessageChannel(a) { SessionId = "sid" };
        using var receiver = new MessageChannel(b);
        var frames = new List<Frame>();
        var closed = new TaskCompletionSource();
        receiver.FrameReceived += frames.Add;
        receiver.Closed += () => closed.TrySetResult();
        // The receive loop is started before any send, so both frames are seen by FrameReceived.
        var loop = receiver.ReceiveLoopAsync(CancellationToken.None);

        await sender.SendAsync(MessageType.ClipboardUpdate, new ClipboardUpdatePayload { Text = "x" });
        await sender.SendBinaryAsync(MessageType.VideoFrame, new VideoFramePayload { FrameId = 9, PayloadLength = 2 }, new byte[] { 5, 6 });
        // Disposing the sender closes its stream, which the receiver must report through Closed,
        // not Faulted.
        sender.Dispose();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(2, frames.Count);
        Assert.Equal("x", frames[0].Envelope.GetPayload<ClipboardUpdatePayload>()!.Text);
        // Message ids are numbered per channel starting at 1, covering plain and binary sends
        // alike.
        Assert.Equal(new long[] { 1, 2 }, frames.Select(f => f.Envelope.Mid));
        Assert.All(frames, f => Assert.Equal("sid", f.Envelope.Sid));
        Assert.Equal(9, frames[1].Envelope.GetPayload<VideoFramePayload>()!.FrameId);
        Assert.Equal(new byte[] { 5, 6 }, frames[1].Binary);
    }

    [Fact]
    public async Task ChannelReportsFaultedOnABadPrefix()
    {
        var (a, b) = await LoopbackPairAsync();
        using var receiver = new MessageChannel(b);
        var faulted = new TaskCompletionSource<Exception>();
        receiver.Faulted += e => faulted.TrySetResult(e);
        _ = receiver.ReceiveLoopAsync(CancellationToken.None);
        // A prefix starting 0x7f declares a header length of 0x7f000000 bytes, far too large, so
        // the loop raises Faulted with a ProtocolException.
        await a.WriteAsync(new byte[] { 0x7f, 0, 0, 0, 0, 0, 0, 0 });
        Assert.IsType<ProtocolException>(await faulted.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        a.Dispose();
    }
}
