/*
 * These are the JSON shapes of the gateway's HTTP API, bound by System.Text.Json through explicit
 * snake_case names. Array and object fields are nullable because the server may omit them. Most
 * string fields default to "", so a missing field reads as empty instead of null. Money fields are
 * long cents, and the _ms fields are millisecond timestamps. The only behaviour here is
 * TrafficPackView.AsPlan, which lets a traffic pack go through the plan payment path.
 */
using System.Text.Json.Serialization;

namespace RalveMex.Gateway;

/// GET /v1/me/messages —— 站内消息中心。
public sealed class MessagesResponse
{
    /// <summary>
    /// Null when the key is absent or null, which is not the same as an empty array.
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
    [JsonPropertyName("iso")] public string Iso { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Optional second code next to Iso; null when the server sends none.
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
    /// Points are long counters split by state: pending here and available next, with the redeemed
    /// total below.
    /// </summary>
    [JsonPropertyName("points_pending")] public long PointsPending { get; set; }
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
    /// All money fields here are integer cents held as long, e.g. 1999 means 19.99 of the currency
    /// unit.
    /// </summary>
    [JsonPropertyName("list_cents")] public long ListCents { get; set; }
    [JsonPropertyName("price_cents")] public long PriceCents { get; set; }
    [JsonPropertyName("discount_cents")] public long DiscountCents { get; set; }
    [JsonPropertyName("bonus_days")] public int BonusDays { get; set; }
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("code")] public string? Code { get; set; }
    [JsonPropertyName("invite_locked")] public bool InviteLocked { get; set; }
    [JsonPropertyName("invite_note")] public string? InviteNote { get; set; }

    /// 可用积分有多少、这次用了多少。
    [JsonPropertyName("points_available")] public long PointsAvailable { get; set; }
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
    /// FromCode is the plan code being upgraded from, and the name fields are ready-made display
    /// text.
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
    [JsonPropertyName("points_returned")] public long PointsReturned { get; set; }
}

/// 站内消息的一条。
public sealed class MessageItem
{
    /// <summary>
    /// Id is a string; pass it back unchanged when referring to this message.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("body")] public string? Body { get; set; }
    /// <summary>
    /// This flag is per message; a separate unread count is in AccountView.UnreadMessages.
    /// </summary>
    [JsonPropertyName("read")] public bool Read { get; set; }
    [JsonPropertyName("created_ms")] public long CreatedMs { get; set; }
}

/// 客服线程里的一条；Staff = 客服说的。
public sealed class SupportMessage
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("body")] public string Body { get; set; } = "";
    [JsonPropertyName("staff")] public bool Staff { get; set; }
    [JsonPropertyName("created_ms")] public long CreatedMs { get; set; }
}

/// <summary>
/// Minimal plan entry for the public summary: just a code and a display name, with no price or
/// period.
/// </summary>
public sealed class PublicPlanView
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}

/// 积分流水的一行；Points 有正有负。
public sealed class StatementRow
{
    /// <summary>
    /// AtMs is a millisecond timestamp, and Points is the signed change, e.g. 50 or -30.
    /// </summary>
    [JsonPropertyName("at_ms")] public long AtMs { get; set; }
    [JsonPropertyName("points")] public long Points { get; set; }
    [JsonPropertyName("note")] public string Note { get; set; } = "";
}

/// GET /v1/me。流量以字节计，时间都是 Unix 毫秒；TrafficLimit 为 0 = 不限流量。
public sealed class AccountView
{
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    /// <summary>
    /// EmailVerified is bool?, so a missing field stays null, which is distinct from false.
    /// </summary>
    [JsonPropertyName("email_verified")] public bool? EmailVerified { get; set; }
    /// <summary>
    /// PlanCode and PlanName are null when the server sends no plan.
    /// </summary>
    [JsonPropertyName("plan_code")] public string? PlanCode { get; set; }
    [JsonPropertyName("plan_name")] public string? PlanName { get; set; }
    [JsonPropertyName("expires_ms")] public long ExpiresMs { get; set; }
    [JsonPropertyName("device_limit")] public int DeviceLimit { get; set; }
    /// <summary>
    /// Example: TrafficLimit 107374182400 with TrafficUsed 53687091200 means half of 100 GiB is
    /// used.
    /// </summary>
    [JsonPropertyName("traffic_limit")] public long TrafficLimit { get; set; }
    [JsonPropertyName("traffic_used")] public long TrafficUsed { get; set; }
    [JsonPropertyName("traffic_reset_at")] public long TrafficResetAt { get; set; }
    [JsonPropertyName("unread_messages")] public int UnreadMessages { get; set; }
    [JsonPropertyName("unread_support")] public int UnreadSupport { get; set; }
    [JsonPropertyName("trial_armed")] public bool TrialArmed { get; set; }
    [JsonPropertyName("trial_ends_ms")] public long TrialEndsMs { get; set; }
    /// <summary>
    /// Null when the response carries no dedicated_exit object.
    /// </summary>
    [JsonPropertyName("dedicated_exit")] public DedicatedExitView? DedicatedExit { get; set; }
}

/// 专属出口。Strict = 专属出口断了就停下，不换公共线路。
public sealed class DedicatedExitView
{
    /// <summary>
    /// Ip falls back to "" while both country fields are nullable; CountryLabel is display text.
    /// </summary>
    [JsonPropertyName("ip")] public string Ip { get; set; } = "";
    [JsonPropertyName("country")] public string? Country { get; set; }
    [JsonPropertyName("country_label")] public string? CountryLabel { get; set; }
    [JsonPropertyName("strict")] public bool Strict { get; set; }
}

/// GET /v1/plans。
public sealed class PlansResponse
{
    /// <summary>
    /// All three arrays are nullable and independent, so any one of them may be missing.
    /// </summary>
    [JsonPropertyName("plans")] public PlanView[]? Plans { get; set; }
    [JsonPropertyName("traffic_packs")] public TrafficPackView[]? TrafficPacks { get; set; }
    [JsonPropertyName("pay_methods")] public PayMethodView[]? PayMethods { get; set; }
}

/// 一档套餐的一个周期。Code 如 "basic-month"；Tier: basic / pro / dedicated。
public sealed class PlanView
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("tier")] public string Tier { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Months is the period length, and AsPlan uses 0 to mark a traffic pack.
    /// </summary>
    [JsonPropertyName("months")] public int Months { get; set; }
    [JsonPropertyName("price_cents")] public long PriceCents { get; set; }
    [JsonPropertyName("perks")] public string[]? Perks { get; set; }
    /// <summary>
    /// Blocked carries the reason text, and Buyable is a separate flag set by the server.
    /// </summary>
    [JsonPropertyName("buyable")] public bool Buyable { get; set; }
    /// 买不了的原因（如这档线路没有空位），null = 能买。
    [JsonPropertyName("blocked")] public string? Blocked { get; set; }
}

/// <summary>
/// A traffic top-up: its size in whole GB as int and its price in cents.
/// </summary>
public sealed class TrafficPackView
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("gb")] public int Gb { get; set; }
    /// <summary>
    /// Example for AsPlan below: Gb 50 and AmountCents 1500 give the same Code, Tier "pack", Name
    /// "50 GB 流量包", Months 0, PriceCents 1500 and Buyable true, with Perks and Blocked left null.
    /// </summary>
    [JsonPropertyName("amount_cents")] public long AmountCents { get; set; }

    /// 付款页只认 PlanView：流量包当成一个 0 个月的「套餐」去付。
    public PlanView AsPlan() => new()
    {
        Code = Code, Tier = "pack", Name = $"{Gb} GB 流量包", Months = 0, PriceCents = AmountCents, Buyable = true,
    };
}

/// 支付方式：alipay / card / usdt。
public sealed class PayMethodView
{
    /// <summary>
    /// Code is the method key such as "alipay"; Currency is a separate string the server supplies
    /// for each method.
    /// </summary>
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("currency")] public string Currency { get; set; } = "";
}

public sealed class DevicesResponse
{
    [JsonPropertyName("devices")] public DeviceView[]? Devices { get; set; }
}

/// 账号下的一台设备；Current = 就是这台。
public sealed class DeviceView
{
    /// <summary>
    /// DeviceId falls back to "", while Label, Model, Platform and AppVersion may each be null.
    /// </summary>
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
    [JsonPropertyName("label")] public string? Label { get; set; }
    [JsonPropertyName("model")] public string? Model { get; set; }
    [JsonPropertyName("platform")] public string? Platform { get; set; }
    [JsonPropertyName("app_version")] public string? AppVersion { get; set; }
    [JsonPropertyName("last_seen_ms")] public long LastSeenMs { get; set; }
    [JsonPropertyName("current")] public bool Current { get; set; }
}

/// 一张订单。Status: pending / paid / cancelled。PayUrl 和 Address 二选一（USDT 给地址）。
public sealed class OrderView
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    /// <summary>
    /// Status defaults to "pending" when the field is absent.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = "pending";
    [JsonPropertyName("pay_url")] public string? PayUrl { get; set; }
    [JsonPropertyName("address")] public string? Address { get; set; }
    /// <summary>
    /// AmountText is display text, separate from the cent amounts inside Quote.
    /// </summary>
    [JsonPropertyName("amount_text")] public string? AmountText { get; set; }
    /// <summary>
    /// Defaults to a new QuoteView, so an absent field yields zero amounts and an empty PlanCode
    /// instead of null.
    /// </summary>
    [JsonPropertyName("quote")] public QuoteView Quote { get; set; } = new();
}
