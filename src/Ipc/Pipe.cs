/*
 * Holds the JSON shape of a status record and the constants that go with it. Status maps each
 * property to a fixed snake_case key. Pipe supplies a name string, a frame size limit and shared
 * serializer options that leave out null values when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalveMex.Ipc;

public sealed class Status
{
    /// <summary>
    /// The JsonPropertyName attributes fix the wire key, so renaming a C# property does not change
    /// the JSON, but changing an attribute string does.
    /// </summary>
    [JsonPropertyName("state")]
    public string State { get; set; } = "idle";

    [JsonPropertyName("logged_in")]
    public bool LoggedIn { get; set; }

    [JsonPropertyName("email")]
    public string? Email { get; set; }

    [JsonPropertyName("notice")]
    public string? Notice { get; set; }

    [JsonPropertyName("notice_level")]
    public string? NoticeLevel { get; set; }

    [JsonPropertyName("update_required")]
    public bool UpdateRequired { get; set; }

    [JsonPropertyName("svc_version")]
    public string? SvcVersion { get; set; }

    [JsonPropertyName("device")]
    public string? Device { get; set; }

    [JsonPropertyName("auto_connect")]
    public bool AutoConnect { get; set; }

    [JsonPropertyName("node_id")]
    public string? NodeId { get; set; }

    [JsonPropertyName("node_label")]
    public string? NodeLabel { get; set; }

    [JsonPropertyName("last_fail")]
    public string? LastFail { get; set; }

    [JsonPropertyName("protocol")]
    public string? Protocol { get; set; }

    [JsonPropertyName("exit_ip")]
    public string? ExitIp { get; set; }

    [JsonPropertyName("exit_region")]
    public string? ExitRegion { get; set; }

    [JsonPropertyName("exit_label")]
    public string? ExitLabel { get; set; }

    [JsonPropertyName("rtt_ms")]
    public int RttMs { get; set; }

    [JsonPropertyName("mode")]
    public string? Mode { get; set; }

    [JsonPropertyName("apps")]
    public string[]? Apps { get; set; }

    [JsonPropertyName("since")]
    public long Since { get; set; }

    [JsonPropertyName("err")]
    public string? Err { get; set; }

    [JsonPropertyName("msg")]
    public string? Msg { get; set; }

    [JsonPropertyName("blocked")]
    public string? Blocked { get; set; }

    [JsonPropertyName("paused")]
    public string? Paused { get; set; }

    [JsonPropertyName("protect_on")]
    public bool ProtectOn { get; set; }

    [JsonPropertyName("protect_mode")]
    public string? ProtectMode { get; set; }

    [JsonPropertyName("protect_active")]
    public bool ProtectActive { get; set; }

    [JsonPropertyName("protect_today")]
    public int ProtectToday { get; set; }

    [JsonPropertyName("guarding")]
    public bool Guarding { get; set; }

    [JsonPropertyName("evicted")]
    public Evicted? Evicted { get; set; }

    /// <summary>
    /// Either field alone is enough. ExitIp null with ExitRegion "eu" gives true, and both null or
    /// empty gives false.
    /// </summary>
    public bool HasExitReading() => !string.IsNullOrEmpty(ExitIp) || !string.IsNullOrEmpty(ExitRegion);
}

public static class Pipe
{
    public const string Name = "ralvemex-ctl";
    /// <summary>
    /// One shifted left by 20 gives 1,048,576.
    /// </summary>
    public const int MaxFrame = 1 << 20;

    /// <summary>
    /// Only null values are skipped. Bool and int properties such as LoggedIn or RttMs are still
    /// written when false or zero.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
