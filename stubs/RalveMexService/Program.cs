// 替身服务（stand-in，见 README）的入口：起管道服务，控制台上的行代替外面的世界。
//   block SITE CAT     一次被实时保护拦下的访问
//   evict REASON BY    这台设备在别处被退出登录（REASON: manual / stale / expired / 其他 = 新设备登录）
//   pause REASON       隧道被暂停（如 dedicated_down）；resume 恢复
// 参数：--latest 版本号（可更新到的最新版）、--required（那个版本是必须更新的）。
using RalveMex.Stub;

string? latest = null;
for (var i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--latest") latest = args[i + 1];
var svc = new Service(latest, args.Contains("--required"));
using var server = new PipeServer(svc);
server.Start();
Console.WriteLine($"RalveMexService 替身在管道 {RalveMex.Ipc.Pipe.Name} 上等连接。种子账号 {Service.SeedEmail} / {Service.SeedPassword}");

while (Console.ReadLine() is { } line)
{
    var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (w)
    {
        case ["block", var site, var cat] when int.TryParse(cat, out var c):
            Console.WriteLine(svc.Block(site, c) ? "已拦下" : "没有拦：实时保护没在工作，或者这个网站放行过");
            break;
        case ["evict", var reason, .. var by]:
            svc.Evict(reason, string.Join(' ', by));
            break;
        case ["pause", var reason]:
            svc.Pause(reason);
            break;
        case ["resume"]:
            svc.Pause(null);
            break;
        case []:
            break;
        default:
            Console.WriteLine("用法：block SITE CAT | evict REASON BY | pause REASON | resume");
            break;
    }
}

// 标准输入关了（比如在后台跑）也照常服务。
await Task.Delay(Timeout.Infinite);
