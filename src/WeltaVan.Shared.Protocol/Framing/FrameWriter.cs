using System.Buffers.Binary;

namespace WeltaVan.Shared.Protocol.Framing;

/// <summary>Bir zərf + əlavə binary hissəni bir atomar töhfə-yaz əməliyyat.</summary>
public sealed class FrameWriter
{
    private readonly Stream _stream;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FrameWriter(Stream stream) => _stream = stream;

    /// <summary>
    /// Zərfi yazır. Yazılan zərfın <paramref name="binary"/> uzunluğu envelope.Bin sahəsində əks olunur.
    /// </summary>
    public async Task WriteAsync(Envelope envelope, ReadOnlyMemory<byte> binary = default, CancellationToken ct = default)
    {
        envelope.Bin = binary.Length;
        var header = MessageCodec.EncodeHeader(envelope);

        // Düzgün ölçü yoxlaması: başlıq 64 KB-dan böyük ola bilməz.
        if (header.Length > ProtocolConstants.MaxJsonHeaderBytes)
            throw new ProtocolException($"Başlıq həddi aşdı: {header.Length}");

        // [4B hdrLen][4B binLen][hdr][bin]
        var prefix = new byte[8];
        BinaryPrimitives.WriteInt32BigEndian(prefix.AsSpan(0, 4), header.Length);
        BinaryPrimitives.WriteInt32BigEndian(prefix.AsSpan(4, 4), binary.Length);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(prefix, ct).ConfigureAwait(false);
            await _stream.WriteAsync(header, ct).ConfigureAwait(false);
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
