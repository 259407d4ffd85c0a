/*
 * Defines the message envelope and the channel that carries it over a stream. MessageCodec builds
 * envelopes: the typed payload becomes a JsonElement, and Bin records how many binary bytes
 * follow. EncodeHeader and DecodeHeader turn an envelope into UTF-8 JSON and back, using the
 * shared ProtocolJson options. MessageChannel numbers each outgoing message with a shared counter,
 * stamps it with SessionId, and hands it to the frame writer. Its receive loop pushes each
 * incoming frame to subscribers until the stream ends.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using WeltaVan.Shared.Contracts;

namespace WeltaVan.Shared.Protocol;

public sealed class Envelope
{
    public long Mid { get; set; }

    public long Ts { get; set; }

    public MessageType Type { get; set; }

    /// <summary>
    /// Null payloads are omitted from the JSON, because the shared options ignore null values when
    /// writing.
    /// </summary>
    public JsonElement? Payload { get; set; }

    public int Bin { get; set; }

    [JsonIgnore]
    public bool HasBinary => Bin > 0;

    /// <summary>
    /// Returns null when no payload was sent; otherwise it deserializes the stored element with the
    /// same options used to create it.
    /// </summary>
    public T? GetPayload<T>() where T : class
    {
        if (!Payload.HasValue) return null;
        return JsonSerializer.Deserialize<T>(Payload.Value, ProtocolJson.Options);
    }

    public int V { get; set; } = ProtocolConstants.CurrentVersion;

    public string Sid { get; set; } = "";
}

public sealed class MessageChannel : IDisposable
{
    private readonly Stream _stream;
    private readonly Framing.FrameReader _reader;
    private readonly Framing.FrameWriter _writer;
    private long _messageId;
    private int _disposed;

    public string SessionId { get; set; } = "";

    public event Action<Framing.Frame>? FrameReceived;
    public event Action<Exception>? Faulted;
    public event Action? Closed;

    public MessageChannel(Stream stream)
    {
        _stream = stream;
        _reader = new Framing.FrameReader(stream);
        _writer = new Framing.FrameWriter(stream);
    }

    /// <summary>
    /// Thread-safe increment, so the first id is 1 and concurrent senders never reuse an id.
    /// </summary>
    public long NextMessageId() => Interlocked.Increment(ref _messageId);

    public Task SendAsync<T>(MessageType type, T payload, CancellationToken ct = default)
    {
        // SessionId is read at send time, so it must be set before sending for the envelope to
        // carry it.
        var env = MessageCodec.Create(type, payload, SessionId, NextMessageId());
        return _writer.WriteAsync(env, ReadOnlyMemory<byte>.Empty, ct);
    }

    public Task SendRawAsync(Envelope envelope, ReadOnlyMemory<byte> binary = default, CancellationToken ct = default)
        => _writer.WriteAsync(envelope, binary, ct);

    public Task SendBinaryAsync(MessageType type, object? meta, ReadOnlyMemory<byte> binary, CancellationToken ct = default)
    {
        var env = MessageCodec.CreateBinary(type, meta, binary.Length, SessionId, NextMessageId());
        return _writer.WriteAsync(env, binary, ct);
    }

    public async Task ReceiveLoopAsync(CancellationToken ct)
    {
        try
        {
            // Handlers run inline on this loop, so a slow FrameReceived subscriber delays the next
            // read. An exception it throws ends the loop through the Faulted path.
            while (!ct.IsCancellationRequested)
            {
                var frame = await _reader.ReadAsync(ct).ConfigureAwait(false);
                // A null frame from the reader ends the loop as a normal close.
                if (frame is null) break;
                FrameReceived?.Invoke(frame);
            }
            Closed?.Invoke();
        }
        catch (OperationCanceledException)
        {
            Closed?.Invoke();
        }
        catch (Exception ex)
        {
            Faulted?.Invoke(ex);
        }
    }

    public void Dispose()
    {
        // Only the first call disposes the stream; any exception from disposal is swallowed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _stream.Dispose(); } catch { }
    }
}

public static class MessageCodec
{
    public static Envelope Create<T>(MessageType type, T? payload, string sessionId,
        long messageId, long? timestamp = null)
    {
        return new Envelope
        {
            V = ProtocolConstants.CurrentVersion,
            Sid = sessionId,
            Mid = messageId,
            Ts = timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Type = type,
            Payload = payload is null ? null : JsonSerializer.SerializeToElement(payload, ProtocolJson.Options)
        };
    }

    public static Envelope CreateBinary(MessageType type, object? payload, int binaryLength,
        string sessionId, long messageId)
    {
        return new Envelope
        {
            V = ProtocolConstants.CurrentVersion,
            Sid = sessionId,
            Mid = messageId,
            Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Type = type,
            Payload = payload is null ? null : JsonSerializer.SerializeToElement(payload, ProtocolJson.Options),
            Bin = binaryLength
        };
    }

    public static byte[] EncodeHeader(Envelope envelope)
        => JsonSerializer.SerializeToUtf8Bytes(envelope, ProtocolJson.Options);

    public static Envelope DecodeHeader(ReadOnlySpan<byte> headerBytes)
    {
        var env = JsonSerializer.Deserialize<Envelope>(headerBytes, ProtocolJson.Options);
        // The serializer returns null for a literal JSON null, so that case is turned into a
        // protocol error. Malformed JSON still surfaces as the serializer's own exception.
        if (env is null) throw new ProtocolException("Zərf oxunmadı (null).");
        return env;
    }
}

public sealed class ProtocolException : Exception
{
    public ProtocolException(string message) : base(message) { }
    public ProtocolException(string message, Exception inner) : base(message, inner) { }
}
