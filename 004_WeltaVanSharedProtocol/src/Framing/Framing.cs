using System.Buffers.Binary;
using WeltaVan.Shared.Protocol;

namespace WeltaVan.Shared.Protocol.Framing;

/// <summary>
/// Wire layout: [totalLen(4)][headerLen(4)][header JSON UTF8][optional binary].
/// All multi-byte integers are big-endian.
/// </summary>
public sealed record Frame(Envelope Envelope, byte[] Binary);

public sealed class FrameReader
{
    private readonly Stream _stream;

    public FrameReader(Stream stream) => _stream = stream;

    public async Task<Frame?> ReadAsync(CancellationToken ct)
    {
        var prefix = new byte[8];
        if (!await _stream.ReadFullyAsync(prefix, ct)) return null;

        var totalLen = BinaryPrimitives.ReadInt32BigEndian(prefix.AsSpan(0, 4));
        var headerLen = BinaryPrimitives.ReadInt32BigEndian(prefix.AsSpan(4, 4));

        if (headerLen < 0 || headerLen > ProtocolConstants.MaxJsonHeaderBytes)
            throw new ProtocolException($"Geçersiz header uzunluğu: {headerLen}.");
        if (totalLen < headerLen || totalLen > ProtocolConstants.MaxFrameBytes)
            throw new ProtocolException($"Geçersiz çerçeve boyutu: {totalLen}.");

        var rest = totalLen - headerLen;
        var body = new byte[totalLen];
        if (!await _stream.ReadFullyAsync(body, ct)) return null;

        var envelope = MessageCodec.DecodeHeader(body.AsSpan(0, headerLen));
        var binary = rest > 0
            ? body[headerLen..(headerLen + rest)]
            : Array.Empty<byte>();

        if (envelope.Bin > 0 && binary.Length != envelope.Bin)
            throw new ProtocolException("İkili gövde boyutu başlıktaki bin alanıyla uyuşmuyor.");

        return new Frame(envelope, binary);
    }
}

public sealed class FrameWriter
{
    private readonly Stream _stream;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FrameWriter(Stream stream) => _stream = stream;

    public async Task WriteAsync(Envelope envelope, ReadOnlyMemory<byte> binary, CancellationToken ct)
    {
        envelope.Bin = binary.Length;
        var headerBytes = MessageCodec.EncodeHeader(envelope);
        var total = 4 + headerBytes.Length + binary.Length;
        var prefix = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(prefix.AsSpan(0, 4), total - 4);
        BinaryPrimitives.WriteInt32BigEndian(prefix.AsSpan(4, 4), headerBytes.Length);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(prefix, ct).ConfigureAwait(false);
            await _stream.WriteAsync(headerBytes, ct).ConfigureAwait(false);
            if (binary.Length > 0)
                await _stream.WriteAsync(binary, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}

internal static class StreamExtensions
{
    public static async Task<bool> ReadFullyAsync(this Stream stream, byte[] buffer, CancellationToken ct)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset), ct).ConfigureAwait(false);
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }
}
