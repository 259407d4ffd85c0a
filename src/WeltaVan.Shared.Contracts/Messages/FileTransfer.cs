/*
 * Immutable message records for one file-transfer exchange: a start record announcing a file with
 * its size, type and hash, chunk records giving an offset and length, an ack reporting bytes
 * received so far, and complete or cancel records that close the transfer. The shared TransferId
 * string is what ties these separate messages to one transfer.
 */
namespace WeltaVan.Shared.Contracts.Messages;

public sealed record FileTransferStartPayload
{
    public string TransferId { get; init; } = "";

    public string FileName { get; init; } = "";

    public long FileSize { get; init; }

    public string MimeType { get; init; } = "application/octet-stream";

    public string Sha256 { get; init; } = "";

    /// <summary>
    /// Defaults to true, so a start record built without setting it reports true.
    /// </summary>
    public bool ToDevice { get; init; } = true;
}

public sealed record FileTransferChunkPayload
{
    public string TransferId { get; init; } = "";

    /// <summary>
    /// Offset is a long like FileSize, while each chunk's Length is an int.
    /// </summary>
    public long Offset { get; init; }

    public int Length { get; init; }
}

public sealed record FileTransferCompletePayload
{
    public string TransferId { get; init; } = "";

    public bool Success { get; init; }

    public string? Sha256 { get; init; }

    public string? Error { get; init; }
}

public sealed record FileTransferCancelPayload
{
    public string TransferId { get; init; } = "";

    public string? Reason { get; init; }
}

public sealed record FileTransferAckPayload
{
    public string TransferId { get; init; } = "";

    public long ReceivedBytes { get; init; }
}
