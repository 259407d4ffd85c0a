/*
 * Reads one framed message from the stream in three steps. First an 8-byte prefix is read and its
 * two sizes are range-checked. Then the header bytes are read and passed to
 * MessageCodec.DecodeHeader, and finally the payload is read. Every read goes through
 * ReadExactAsync, so an end of stream at any step becomes null from ReadAsync.
 */
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaVan.Shared.Protocol.Framing;

/// <summary>
/// Stream-dən bir tam <see cref="Frame"/> oxuyan reader.
/// 
/// THREAD-SAFETY: Birdən çox thread eyni vaxtda <see cref="ReadAsync"/>
/// çağıra bilməz — caller öz şəxsi oxuyan thread'ini saxlamalıdır.
/// </summary>
public sealed class FrameReader
{
    private readonly Stream _stream;

    public FrameReader(Stream stream)
    {
        _stream = stream;
    }

    /// <summary>
    /// Tam bir frame oxuyur. Stream bağlanıbsa <c>null</c> qaytarır.
    /// 
    /// HEÇ BİR PARTIAL READ DA QAYTARILMIR: ya tam frame, ya null.
    /// </summary>
    public async Task<Frame?> ReadAsync(CancellationToken ct = default)
    {
        // 1) 8 baytlıq prefix
        var prefix = new byte[8];
        if (!await ReadExactAsync(prefix, ct).ConfigureAwait(false))
        {
            return null;
        }
        // Prefix bytes 0–3 hold the header length and bytes 4–7 the payload length, both
        // big-endian; bytes 00 00 01 00 give 256.
        int headerLen = BinaryPrimitives.ReadInt32BigEndian(prefix.AsSpan(0, 4));
        int binaryLen = BinaryPrimitives.ReadInt32BigEndian(prefix.AsSpan(4, 4));

        // Both limits are checked before any buffer is allocated, so the prefix alone cannot
        // request a buffer above 65536 or 33554432 bytes.
        if (headerLen <= 0 || headerLen > ProtocolConstants.MaxJsonHeaderBytes)
        {
            throw new ProtocolException($"Yanlış başlıq uzunluğu: {headerLen}");
        }
        if (binaryLen < 0 || binaryLen > ProtocolConstants.MaxFrameBytes)
        {
            throw new ProtocolException($"Yanlış binary uzunluğu: {binaryLen}");
        }

        // 2) Header JSON
        var headerBytes = new byte[headerLen];
        if (!await ReadExactAsync(headerBytes, ct).ConfigureAwait(false))
        {
            return null;
        }
        var envelope = MessageCodec.DecodeHeader(headerBytes);

        // 3) Binary
        byte[] binary = binaryLen == 0 ? System.Array.Empty<byte>() : new byte[binaryLen];
        if (binaryLen > 0 && !await ReadExactAsync(binary, ct).ConfigureAwait(false))
        {
            return null;
        }

        return new Frame(envelope, binary);
    }

    /// <summary>
    /// Buffer-i tam doldurur. Stream bağlanıbsa false qaytarır.
    /// </summary>
    private async Task<bool> ReadExactAsync(byte[] buffer, CancellationToken ct)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            // A read may return fewer bytes than asked, so offset advances and the loop continues
            // until the buffer is full.
            int read = await _stream.ReadAsync(buffer.AsMemory(offset), ct).ConfigureAwait(false);
            if (read == 0)
            {
                return false;     // Bağlantı bağlandı.
            }
            offset += read;
        }
        return true;
    }
}
