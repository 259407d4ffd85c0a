/*
 * Holds the frame record, pairing a decoded envelope with its binary bytes, and a helper that
 * fills a buffer completely from a stream.
 */
using WeltaVan.Shared.Protocol;

namespace WeltaVan.Shared.Protocol.Framing;

/// <summary>
/// Wire layout: [headerLen(4)][binaryLen(4)][header JSON UTF8][optional binary].
/// All multi-byte integers are big-endian.
/// </summary>
public sealed record Frame(Envelope Envelope, byte[] Binary);

internal static class StreamExtensions
{
    public static async Task<bool> ReadFullyAsync(this Stream stream, byte[] buffer, CancellationToken ct)
    {
        var offset = 0;
        // Stream reads may return fewer bytes than requested, so the loop keeps reading. It
        // returns false if the stream ends midway, and true at once for an empty buffer.
        while (offset < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(offset), ct).ConfigureAwait(false);
            if (read == 0) return false;
            offset += read;
        }
        return true;
    }
}
