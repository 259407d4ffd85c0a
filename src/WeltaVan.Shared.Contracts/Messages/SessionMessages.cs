namespace WeltaVan.Shared.Contracts.Messages;

/// <summary>
/// Cihaz pairing isteğine Desktop cevap verir.
/// </summary>
public sealed record PairingResponsePayload
{
    /// <summary>
    /// İstek kabul edildi mi? False ise RejectReason doldurulmalı.
    /// </summary>
    public bool Accepted { get; init; }

    /// <summary>
    /// Reddedilme sebebi (kabul edilmediyse).
    /// </summary>
    public string? RejectReason { get; init; }

    /// <summary>
    /// Kabul edilmişse oluşturulan session ID.
    /// </summary>
    public string? SessionId { get; init; }

    /// <summary>
    /// Desktop'ın cihazı tanımlayan persistent key. Mobil her yeni session'da
    /// bunu Hello'da gönderecek.
    /// </summary>
    public string? DeviceKey { get; init; }

    /// <summary>
    /// Desktop'ın bu cihaz hakkında bildiği bilgi (kaydedilmiş adı olabilir).
    /// </summary>
    public DeviceInfo? Device { get; init; }

    /// <summary>
    /// Başlangıç izinleri. Kullanıcı sonradan değiştirebilir.
    /// </summary>
    public SessionPermissions GrantedPermissions { get; init; }
}

/// <summary>
/// Desktop session başlatmaya hazır olduğunda gönderir. Bu mesajdan sonra
/// mobil video akışını alabilir.
/// </summary>
public sealed record SessionStartPayload
{
    public string SessionId { get; init; } = "";

    public SessionMode Mode { get; init; } = SessionMode.MediaCast;

    public VideoConfig Video { get; init; } = new();

    public ScreenConfiguration Screen { get; init; } = new();

    public SessionPermissions Permissions { get; init; } = SessionPermissions.None;
}

/// <summary>
/// Session biterken gönderilen mesaj. Her iki taraftan da gelebilir.
/// </summary>
public sealed record SessionStopPayload
{
    public string Reason { get; init; } = "";

    /// <summary>
    /// True ise taraf kendi başına bıraktı, false ise karşı taraf kapatıyor.
    /// </summary>
    public bool InitiatedByDevice { get; init; }
}

/// <summary>
/// Mobil akış kalitesini değiştirmek istediğinde gönderir.
/// </summary>
public sealed record QualityChangePayload
{
    public QualityMode Mode { get; init; }

    /// <summary>
    /// Mode=Explicit ise hedef video ayarları. Aksi halde null.
    /// </summary>
    public VideoConfig? Explicit { get; init; }
}

/// <summary>
/// Telefon orientation değiştirdiğinde hem mobil hem desktop'a bildirilir.
/// Video frame'ler dönüm bittikten sonra yeni boyutta gelir.
/// </summary>
public sealed record OrientationChangedPayload
{
    public ScreenOrientation Orientation { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }
}

/// <summary>
/// Video frame metadata. Gerçek JPEG byte'ları bu mesajdan SONRA
/// payload length kadar ayrı yazılır (text protocol'den sapma - video performansı için).
/// </summary>
public sealed record VideoFramePayload
{
    public long FrameId { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public bool IsKeyFrame { get; init; }

    public string Codec { get; init; } = "mjpeg";

    /// <summary>
    /// JPEG byte uzunluğu. Bundan sonra bu kadar byte direkt akar.
    /// </summary>
    public int PayloadLength { get; init; }
}

/// <summary>
/// Pano içeriği değiştiğinde gönderirlen mesaj. Text-only.
/// </summary>
public sealed record ClipboardUpdatePayload
{
    public string Text { get; init; } = "";
}

/// <summary>
/// Session sırasında izinlerin canlı değiştirilmesi.
/// </summary>
public sealed record PermissionUpdatePayload
{
    public SessionPermissions Permissions { get; init; }
}

/// <summary>
/// Bağlantı sağlık kontrolü.
/// </summary>
public sealed record HeartbeatPayload
{
    public long SentTicks { get; init; }

    /// <summary>
    /// Pil durumu (-1: bilinmiyor).
    /// </summary>
    public int BatteryPercent { get; init; } = -1;
}
