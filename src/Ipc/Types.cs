/*
 * Defines the JSON shapes the service sends and receives, with field names mapped through
 * JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace RalveMex.Ipc;

/// 这台设备被退出登录的原因。Reason: "manual" / "stale" / "expired"，其他都算新设备登录。
public sealed class Evicted
{
    [JsonPropertyName("reason")] public string Reason { get; set; } = "";
    [JsonPropertyName("by")] public string By { get; set; } = "";
    [JsonPropertyName("at_ms")] public long AtMs { get; set; }
}

/// 登录成功但设备已满：服务会让 WillEvict 那台退出。
public sealed class DeviceFull
{
    [JsonPropertyName("limit")] public int Limit { get; set; }
    [JsonPropertyName("plan")] public string Plan { get; set; } = "";
    /// <summary>
    /// This defaults to an empty device, so it is never null even if the field is missing.
    /// </summary>
    [JsonPropertyName("will_evict")] public FullDevice WillEvict { get; set; } = new();
    [JsonPropertyName("devices")] public FullDevice[]? Devices { get; set; }
}

public sealed class FullDevice
{
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("platform")] public string Platform { get; set; } = "";
    [JsonPropertyName("app_version")] public string? AppVersion { get; set; }
    [JsonPropertyName("last_seen_ms")] public long LastSeenMs { get; set; }
}

/// 一条线路。RttMs 为 0 表示还没测过。
public sealed class NodeView
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("iso")] public string Iso { get; set; } = "";
    [JsonPropertyName("group")] public string Group { get; set; } = "";
    /// <summary>
    /// FillHop1Async tests only nodes still at 0 and writes the result here.
    /// </summary>
    [JsonPropertyName("rtt_ms")] public int RttMs { get; set; }
}

/// Cmd.Protect 的参数；Op 取 ProtectOp 的值。
public sealed class ProtectArg
{
    /// <summary>
    /// A new argument defaults to the Get operation.
    /// </summary>
    [JsonPropertyName("op")] public string Op { get; set; } = ProtectOp.Get;
    [JsonPropertyName("on")] public bool? On { get; set; }
    [JsonPropertyName("mode")] public string? Mode { get; set; }
    [JsonPropertyName("site")] public string? Site { get; set; }
}

public sealed class ProtectView
{
    [JsonPropertyName("ready")] public bool Ready { get; set; }
    /// <summary>
    /// Sites and Allowed default to empty lists, so the demo operations never meet null. Week may
    /// be null, which is why readers check it for exactly seven entries.
    /// </summary>
    [JsonPropertyName("sites")] public List<ProtectSite> Sites { get; set; } = new();
    [JsonPropertyName("allowed")] public List<string> Allowed { get; set; } = new();
    /// 七天的拦截数，最早的在前，最后一个是今天。
    [JsonPropertyName("week")] public List<int>? Week { get; set; }
    /// 只有 Op = leak 的回复才带。
    [JsonPropertyName("leak")] public List<LeakItem>? Leak { get; set; }
}

public sealed class ProtectSite
{
    [JsonPropertyName("site")] public string Site { get; set; } = "";
    [JsonPropertyName("cat")] public int Cat { get; set; }
    /// Unix 毫秒。
    [JsonPropertyName("at")] public long At { get; set; }
    [JsonPropertyName("allowed")] public bool Allowed { get; set; }
}

public sealed class LeakItem
{
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("value")] public string Value { get; set; } = "";
    [JsonPropertyName("why")] public string Why { get; set; } = "";
    [JsonPropertyName("ok")] public bool Ok { get; set; }
}

/// Evt.Blocked 推过来的一次拦截。
public sealed class BlockedEvent
{
    [JsonPropertyName("site")] public string Site { get; set; } = "";
    [JsonPropertyName("cat")] public int Cat { get; set; }
    /// <summary>
    /// Unix milliseconds, like ProtectSite.At.
    /// </summary>
    [JsonPropertyName("at")] public long At { get; set; }
}

public sealed class UpdateInfo
{
    [JsonPropertyName("current")] public string Current { get; set; } = "";
    [JsonPropertyName("latest")] public string Latest { get; set; } = "";
    [JsonPropertyName("has")] public bool Has { get; set; }
    /// <summary>
    /// RefreshUpdateAsync copies this into Status.UpdateRequired.
    /// </summary>
    [JsonPropertyName("required")] public bool Required { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }
    [JsonPropertyName("url")] public string? Url { get; set; }
    /// 新版本已经下载好，可以 update_apply 就地装。
    [JsonPropertyName("staged")] public bool Staged { get; set; }
    [JsonPropertyName("staged_version")] public string? StagedVersion { get; set; }
}
