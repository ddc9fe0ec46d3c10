using System.Text.Json.Serialization;

namespace RalveMex.Gateway;

/// GET /v1/me/messages —— 站内消息中心。
public sealed class MessagesResponse
{
    /// <summary>
    /// Null when the reply omits the array; callers should treat null like an empty list.
    /// </summary>
    [JsonPropertyName("messages")] public MessageItem[]? Messages { get; set; }
}

/// 反馈回合的线程视图。
public sealed class SupportThreadResponse
{
    [JsonPropertyName("messages")] public SupportMessage[]? Messages { get; set; }
}

/// Add 之后回这一条，省一次额外轮询。
public sealed class SupportPostResponse
{
    [JsonPropertyName("message")] public SupportMessage? Message { get; set; }
}

/// /v1/public/countries 的一行。注册页的国家下拉吃它。
public sealed class CountryView
{
    /// <summary>
    /// Defaults to an empty string so a row missing "iso" still deserializes without a null.
    /// </summary>
    [JsonPropertyName("iso")] public string Iso { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Nullable, unlike Iso; a missing value stays null rather than becoming an empty string.
    /// </summary>
    [JsonPropertyName("iso2")] public string? Iso2 { get; set; }
    /// 没有中文名时可能为空，客户端那边用 Name 兜底。
    [JsonPropertyName("name_zh")] public string? NameZh { get; set; }
}

public sealed class CountriesResponse
{
    [JsonPropertyName("countries")] public CountryView[]? Countries { get; set; }
}

/// 商品页顶部的 banner 文案。服务端把认识的键摊平放这里。
/// 键不在这张表里说明没配，客户端直接不显示那一行。
public sealed class PublicConfigResponse
{
    /// <summary>
    /// Null when the reply has no "config" object, which is distinct from an empty map with no keys
    /// configured.
    /// </summary>
    [JsonPropertyName("config")] public Dictionary<string, string>? Config { get; set; }
}

/// GET /v1/public/summary 只露这两个字段。
public sealed class PublicSummaryResponse
{
    /// 在线线路数。
    [JsonPropertyName("lines")] public int Lines { get; set; }

    /// 有活客户端的计划。
    [JsonPropertyName("plans")] public PublicPlanView[]? Plans { get; set; }
}

/// 我 —— 推荐好友那一大块。
public sealed class ReferralView
{
    [JsonPropertyName("eligible")] public bool Eligible { get; set; }
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("invited_by")] public string? InvitedBy { get; set; }
    [JsonPropertyName("share_url")] public string? ShareUrl { get; set; }
    /// <summary>
    /// Points are whole longs with no fractional part; pending ones are not yet spendable.
    /// </summary>
    [JsonPropertyName("points_pending")] public long PointsPending { get; set; }
    /// <summary>
    /// Only this balance can be spent; PointsPending moves here once it unfreezes.
    /// </summary>
    [JsonPropertyName("points_available")] public long PointsAvailable { get; set; }
    /// 累计已兑。
    [JsonPropertyName("points_redeemed")] public long PointsRedeemed { get; set; }
    /// 最近一笔赚到的什么时候能动。0 = 没有待解冻的。
    [JsonPropertyName("next_available_ms")] public long NextAvailableMs { get; set; }

    /// 积分流水。
    [JsonPropertyName("statement")] public StatementRow[]? Statement { get; set; }

    /// 直接好友 user_id[]。
    [JsonPropertyName("friends")] public int[]? Friends { get; set; }

    /// 一级好友首单折扣。
    [JsonPropertyName("first_order_discount_bp")] public long FirstOrderDiscountBp { get; set; }

    /// L1 … L8（key "1"..."8"）。
    [JsonPropertyName("level_bp")] public Dictionary<string, long[]>? LevelBp { get; set; }
}

/// POST /v1/orders/quote 和 POST /v1/orders 共用。
/// 为什么抽出来而不是一个吃请求一个吃响应：字段几乎一样，分两个类以后早晚漂移，报价和真订单对不上。
public sealed class QuoteView
{
    [JsonPropertyName("plan_code")] public string PlanCode { get; set; } = "";
    /// <summary>
    /// All money fields are integer cents, so 1999 means 19.99 and no floating point rounding
    /// occurs.
    /// </summary>
    [JsonPropertyName("list_cents")] public long ListCents { get; set; }
    [JsonPropertyName("price_cents")] public long PriceCents { get; set; }
    /// <summary>
    /// Kept as its own field rather than derived, so the quote shows exactly what the server
    /// computed.
    /// </summary>
    [JsonPropertyName("discount_cents")] public long DiscountCents { get; set; }
    [JsonPropertyName("bonus_days")] public int BonusDays { get; set; }
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("invite_locked")] public bool InviteLocked { get; set; }
    [JsonPropertyName("invite_note")] public string? InviteNote { get; set; }

    /// 可用积分有多少、这次用了多少。
    [JsonPropertyName("points_available")] public long PointsAvailable { get; set; }
    /// <summary>
    /// Never more than PointsAvailable on a valid quote; both come from the same reply.
    /// </summary>
    [JsonPropertyName("points_used")] public long PointsUsed { get; set; }

    /// 实付 —— 下单接口的响应带。报价接口没有，永远是 0。
    [JsonPropertyName("cash_cents")] public long CashCents { get; set; }

    /// 如果这是一张升级单，这里面是算清楚的账。
    /// null 就是不是升级。
    [JsonPropertyName("upgrade")] public UpgradeQuote? Upgrade { get; set; }
}

/// 升级的实付账。
public sealed class UpgradeQuote
{
    /// <summary>
    /// Non-null defaults let the view bind these strings without null checks.
    /// </summary>
    [JsonPropertyName("from_code")] public string FromCode { get; set; } = "";
    [JsonPropertyName("from_name")] public string FromName { get; set; } = "";
    [JsonPropertyName("to_name")] public string ToName { get; set; } = "";
    /// 剩余时长的文字说明，客户端直接拿来显示。
    [JsonPropertyName("days_text")] public string DaysText { get; set; } = "";
    /// 到期时间。
    [JsonPropertyName("until_ms")] public long UntilMs { get; set; }
    /// 两档每月差多少钱。
    [JsonPropertyName("monthly_diff_cents")] public long MonthlyDiffCents { get; set; }
    /// 是否按底价收取。
    [JsonPropertyName("min_applied")] public bool MinApplied { get; set; }
}

// POST /v1/orders/{id}/cancel —— 撤销订单，退回积分。
public sealed class CancelOrderResponse
{
    /// <summary>
    /// Zero when the order used no points.
    /// </summary>
    [JsonPropertyName("points_returned")] public long PointsReturned { get; set; }
}
