using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeltaVan.Shared.Protocol;

public static class ProtocolConstants
{
    /// <summary>Cari ve minimum desteklenen wire protokol sürümləri.</summary>
    public const int CurrentVersion = 1;
    public const int MinSupportedVersion = 1;

    public const int DefaultDiscoveryPort = 47820;

    public const int DefaultControlPort = 47821;

    public const string ServiceType = "_weltavan._tcp";
    public const string DiscoveryMagic = "WELTAVAN";

    /// <summary>Tek çerçeve için üst sınır.</summary>
    public const int MaxFrameBytes = 32 * 1024 * 1024;

    /// <summary>JSON başlık için üst sınır.</summary>
    public const int MaxJsonHeaderBytes = 64 * 1024;

    /// <summary>Heartbeat aralığı ve zaman aşımı.</summary>
    public const int HeartbeatIntervalMs = 2000;
    public const int HeartbeatTimeoutMs = 8000;

    /// <summary>Dosya transferi parça boyutu.</summary>
    public const int FileChunkSize = 256 * 1024;

    /// <summary>Gelen sürüm desteklenen aralıkta mı?</summary>
    public static bool IsVersionCompatible(int version)
        => version >= MinSupportedVersion && version <= CurrentVersion;
}

public static class ProtocolJson
{
    public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };
}
