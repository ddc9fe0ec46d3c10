// 替身服务（stand-in，见 README）：代替服务背后的账号服务器和计费。订单一直是 pending ——
// 计费这一端没有人付钱；只有测试自己调用 MarkPaid 才会把一张订单标成已付。
using System.Security.Cryptography;
using System.Text.Json;
using RalveMex.Gateway;
using RalveMex.Ipc;

namespace RalveMex.Stub;

public sealed partial class Service
{
    const long Day = 86_400_000L;

    static readonly (string Tier, string Name, int Devices, long Monthly, long TrafficGb, string[] Perks)[] Tiers =
    [
        ("basic", "基础版", 2, 599, 200, ["2 台设备同时在线", "每月 200 GB 流量"]),
        ("pro", "专业版", 5, 999, 0, ["5 台设备同时在线", "不限流量"]),
        ("dedicated", "专属 IP 版", 5, 2999, 0, ["5 台设备同时在线", "不限流量", "只属于你的出口 IP"]),
    ];

    static readonly (int Months, string Suffix, int OffPercent)[] Periods = [(1, "month", 0), (3, "quarter", 10), (12, "year", 25)];

    static readonly TrafficPackView[] Packs =
    [
        new() { Code = "pack-50", Gb = 50, AmountCents = 299 },
        new() { Code = "pack-200", Gb = 200, AmountCents = 899 },
    ];

    static readonly PayMethodView[] PayMethods =
    [
        new() { Code = "alipay", Label = "支付宝", Currency = "CNY" },
        new() { Code = "card", Label = "银行卡", Currency = "USD" },
        new() { Code = "usdt", Label = "USDT", Currency = "USDT" },
    ];

    static readonly Dictionary<string, long[]> LevelBp = new()
    {
        ["1"] = [1000], ["2"] = [500], ["3"] = [300], ["4"] = [200], ["5"] = [100], ["6"] = [100], ["7"] = [50], ["8"] = [50],
    };

    const long FirstOrderDiscountBp = 1000;

    static IEnumerable<PlanView> AllPlans() =>
        from t in Tiers
        from p in Periods
        select new PlanView
        {
            Code = $"{t.Tier}-{p.Suffix}", Tier = t.Tier, Name = t.Name, Months = p.Months,
            PriceCents = t.Monthly * p.Months * (100 - p.OffPercent) / 100, Perks = t.Perks, Buyable = true,
        };

    static int Rank(string tier) => Array.FindIndex(Tiers, t => t.Tier == tier);

    bool Active(Account a) => a.PlanCode is not null && a.ExpiresMs > Now;

    int DeviceLimit(Account a) => Active(a) ? Tiers[Rank(a.Tier)].Devices : 1;

    string PlanName(Account a) => a.PlanCode is null ? "" : Tiers[Rank(a.Tier)].Name;

    void SetPlan(Account a, string code, long expiresMs)
    {
        var p = AllPlans().First(x => x.Code == code);
        var t = Tiers[Rank(p.Tier)];
        a.Tier = p.Tier;
        a.PlanCode = code;
        a.ExpiresMs = expiresMs;
        a.TrafficLimit = t.TrafficGb << 30;
        a.TrafficResetAt = Now + 30 * Day;
        if (p.Tier == "dedicated")
            a.Dedicated ??= new DedicatedExitView { Ip = "198.51.100.7", Country = "jp", CountryLabel = "日本" };
    }

    object Gateway(string method, string path, JsonElement body)
    {
        if (!path.StartsWith("/v1/")) throw new IpcException(ErrCode.PathDenied, "只能转发 /v1/ 下的接口。");
        var query = path.Contains('?') ? path[(path.IndexOf('?') + 1)..] : "";
        string[] seg = path.Split('?')[0].Split('/', StringSplitOptions.RemoveEmptyEntries)[1..];
        method = method.ToUpperInvariant();
        if (seg is ["public", ..])
            return (method, seg) switch
            {
                ("GET", [_, "summary"]) => new PublicSummaryResponse
                {
                    Lines = AllNodes.Length, Plans = Tiers.Select(t => new PublicPlanView { Code = t.Tier, Name = t.Name }).ToArray(),
                },
                ("GET", [_, "config"]) => new PublicConfigResponse { Config = new() { ["plans_banner"] = "通过好友邀请来的，首单再打九折" } },
                _ => NotFound(),
            };

        var a = SignedIn();
        return (method, seg) switch
        {
            ("GET", ["me"]) => Me(a),
            ("POST", ["me", "dedicated"]) => SetStrict(a, body),
            ("POST", ["me", "email", "code"]) => Done(() => SendCode("verify", a.Email)),
            ("POST", ["me", "email", "verify"]) => Done(() => { CheckCode("verify", a.Email, Str(body, "code")); a.EmailVerified = true; }),
            ("GET", ["messages"]) => new MessagesResponse { Messages = a.Messages.OrderByDescending(m => m.CreatedMs).ToArray() },
            ("POST", ["messages", var id, "read"]) => Done(() => (a.Messages.FirstOrDefault(m => m.Id == id) ?? NotFound<MessageItem>()).Read = true),
            ("GET", ["devices"]) => Devices(a),
            ("DELETE", ["devices", var id]) => RemoveDevice(a, id),
            ("GET", ["plans"]) => new PlansResponse
            {
                Plans = AllPlans().ToArray(), TrafficPacks = query.Contains("traffic=1") ? Packs : null, PayMethods = PayMethods,
            },
            ("POST", ["orders", "quote"]) => Quote(a, Str(body, "plan_code")),
            ("POST", ["orders"]) => NewOrder(a, Str(body, "plan_code"), Str(body, "method")),
            ("GET", ["orders", var id]) => Order(a, id),
            ("POST", ["orders", var id, "cancel"]) => Cancel(a, id),
            ("GET", ["referral"]) => Referral(a),
            _ => NotFound(),
        };
    }

    static object Done(Action act)
    {
        act();
        return new { };
    }

    static object NotFound() => NotFound<object>();

    static T NotFound<T>() => throw new IpcException(ErrCode.Gateway, "没有这个接口或对象（404）。");

    AccountView Me(Account a) => new()
    {
        Email = a.Email, EmailVerified = a.EmailVerified, PlanCode = a.PlanCode, PlanName = PlanName(a),
        ExpiresMs = a.ExpiresMs, DeviceLimit = DeviceLimit(a), TrafficLimit = a.TrafficLimit, TrafficUsed = a.TrafficUsed,
        TrafficResetAt = a.TrafficResetAt, UnreadMessages = a.Messages.Count(m => !m.Read), UnreadSupport = a.UnreadSupport,
        DedicatedExit = a.Dedicated,
    };

    AccountView SetStrict(Account a, JsonElement body)
    {
        var d = a.Dedicated ?? throw new IpcException(ErrCode.BadArg, "你没有专属出口。");
        d.Strict = body.GetProperty("strict").GetBoolean();
        return Me(a);
    }

    DevicesResponse Devices(Account a)
    {
        TrimDevices(a);
        return new DevicesResponse
        {
            Devices = a.Devices.Select(d => new DeviceView
            {
                DeviceId = d.DeviceId, Label = d.Label, Model = d.Model, Platform = d.Platform, AppVersion = d.AppVersion,
                LastSeenMs = d.LastSeenMs, Current = d.DeviceId == ThisDevice,
            }).ToArray(),
        };
    }

    object RemoveDevice(Account a, string id)
    {
        if (id == ThisDevice) throw new IpcException(ErrCode.BadArg, "不能在这里移除这台电脑自己，退出登录就行。");
        if (a.Devices.RemoveAll(d => d.DeviceId == id) == 0) NotFound();
        TrimDevices(a);
        return new { };
    }

    // ---- 报价和订单 ----

    QuoteView Quote(Account a, string code)
    {
        var pack = Packs.FirstOrDefault(p => p.Code == code);
        var plan = pack?.AsPlan() ?? AllPlans().FirstOrDefault(p => p.Code == code) ?? NotFound<PlanView>();
        var q = new QuoteView { PlanCode = code, ListCents = plan.PriceCents, Kind = pack is null ? "plan" : "pack" };
        var price = plan.PriceCents;
        if (pack is null && Active(a) && Rank(a.Tier) < Rank(plan.Tier))
        {
            // 升级：按剩下的天数补两档的月差价，最少收 1 美元。
            var days = (int)Math.Ceiling((a.ExpiresMs - Now) / (double)Day);
            var diff = Tiers[Rank(plan.Tier)].Monthly - Tiers[Rank(a.Tier)].Monthly;
            price = Math.Max(100, diff * days / 30);
            q.Kind = "upgrade";
            q.Upgrade = new UpgradeQuote
            {
                FromCode = a.PlanCode!, FromName = PlanName(a), ToName = plan.Name, DaysText = $"剩余 {days} 天",
                UntilMs = a.ExpiresMs, MonthlyDiffCents = diff, MinApplied = price == 100,
            };
        }
        if (a.InvitedBy is not null && !a.Orders.Any(o => o.Status == "paid"))
        {
            q.DiscountCents = price * FirstOrderDiscountBp / 10000;
            q.InviteLocked = true;
            q.Code = a.InvitedBy.InviteCode;
            q.InviteNote = $"好友邀请（{q.Code}），首单再打九折";
            price -= q.DiscountCents;
        }
        q.PointsAvailable = a.PointsAvailable;
        q.PointsUsed = Math.Min(a.PointsAvailable, price); // 1 积分抵 1 美分
        q.PriceCents = price; // 优惠后、积分前；实付只在订单的 cash_cents 里
        return q;
    }

    OrderView NewOrder(Account a, string code, string method)
    {
        if (PayMethods.All(m => m.Code != method)) throw new IpcException(ErrCode.BadArg, "不支持这种支付方式。");
        var q = Quote(a, code);
        q.CashCents = q.PriceCents - q.PointsUsed;
        a.PointsAvailable -= q.PointsUsed; // 下单时先扣住，撤销时退回
        if (q.PointsUsed > 0) a.Statement.Add(new StatementRow { AtMs = Now, Points = -q.PointsUsed, Note = "下单抵扣" });
        var id = "o" + RandomNumberGenerator.GetHexString(8, lowercase: true);
        var o = new OrderView { Id = id, Status = "pending", Quote = q };
        if (method == "usdt")
        {
            o.Address = "T" + RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz123456789", 33);
            o.AmountText = $"{q.CashCents / 100m:0.00} USDT";
        }
        else o.PayUrl = $"https://pay.example/checkout/{id}";
        a.Orders.Add(o);
        return o;
    }

    static OrderView Order(Account a, string id) => a.Orders.FirstOrDefault(o => o.Id == id) ?? NotFound<OrderView>();

    CancelOrderResponse Cancel(Account a, string id)
    {
        var o = Order(a, id);
        if (o.Status != "pending") throw new IpcException(ErrCode.BadArg, "这张订单已经不能撤销了。");
        o.Status = "cancelled";
        a.PointsAvailable += o.Quote.PointsUsed;
        if (o.Quote.PointsUsed > 0) a.Statement.Add(new StatementRow { AtMs = Now, Points = o.Quote.PointsUsed, Note = "订单撤销，积分退回" });
        return new CancelOrderResponse { PointsReturned = o.Quote.PointsUsed };
    }

    /// 只给测试用：把一张待付的订单标成已付，开通它买的东西并发一条站内消息。
    public bool MarkPaid(string orderId)
    {
        lock (_lock)
        {
            var a = _accounts.FirstOrDefault(x => x.Orders.Any(o => o.Id == orderId && o.Status == "pending"));
            if (a is null) return false;
            var o = a.Orders.First(x => x.Id == orderId);
            var code = o.Quote.PlanCode;
            if (Packs.FirstOrDefault(p => p.Code == code) is { } pack) a.TrafficLimit += (long)pack.Gb << 30;
            else if (o.Quote.Upgrade is not null) SetPlan(a, code, a.ExpiresMs);
            else SetPlan(a, code, Math.Max(Now, a.ExpiresMs) + AllPlans().First(p => p.Code == code).Months * 30 * Day);
            o.Status = "paid";
            a.PointsRedeemed += o.Quote.PointsUsed;
            a.Messages.Add(new MessageItem { Id = "m" + (a.Messages.Count + 1), Title = "开通成功", Body = PlanName(a) + "已开通。", CreatedMs = Now });
            return true;
        }
    }

    ReferralView Referral(Account a) => new()
    {
        Eligible = true, Code = a.InviteCode, InvitedBy = a.InvitedBy?.InviteCode, ShareUrl = "https://vpn.example/i/" + a.InviteCode,
        PointsAvailable = a.PointsAvailable, PointsPending = a.PointsPending, PointsRedeemed = a.PointsRedeemed,
        Statement = a.Statement.ToArray(), Friends = a.Friends.ToArray(), FirstOrderDiscountBp = FirstOrderDiscountBp, LevelBp = LevelBp,
    };
}
