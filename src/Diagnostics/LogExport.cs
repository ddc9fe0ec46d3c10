/*
 * Reads the service's own event log records, so it works even when the service is not running.
 * Read pulls the newest records from the Application log. ToDesktop writes them after a
 * caller-supplied profile block into a timestamped text file. Reveal can then select that file in
 * Explorer. Failures come back in Result.Error instead of as exceptions.
 */
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Text;

namespace RalveMex.Diagnostics;

/// 把本机能自证的「服务死没死、死在哪」导出来。
///
/// 这里不用 IPC、不求服务还活着：读的是 Application 通道里
/// "RalveMexService" 事件源的记录。
///
/// 写到桌面而不是回 /v1/support：日志里可能有敏感信息，不能悄悄上传。
/// 用户自己看过、自己发出去，才是「他同意了」；而且桌面文件点一下就能选中复制。
public static class LogExport
{
    public const string Provider = "RalveMexService";

    /// <summary>
    /// When Error is set, Path is "" and Count is 0; on success, Error is null.
    /// </summary>
    public readonly record struct Result(string Path, int Count, string? Error);

    public static Result ToDesktop(string profile, int max = 800)
    {
        try
        {
            var lines = Read(max);
            // No file is written when nothing usable was read.
            if (lines.Count == 0)
                return new("", 0, "没读到任何记录 —— 可能是服务从来没启动过。先在「我的」里看看加速服务是不是在跑。");

            var dir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // 桌面拿不到或不存在就回退到主目录。
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                dir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            // The name is precise only to the minute, so a second export within the same minute
            // overwrites the first.
            var path = Path.Combine(dir, $"RalveMex-日志-{DateTime.Now:MMdd-HHmm}.txt");
            var sb = new StringBuilder();
            sb.AppendLine("== 我的情况 ==");
            sb.AppendLine(profile);
            sb.AppendLine();
            sb.AppendLine($"== 服务日志（最近 {lines.Count} 条）==");
            foreach (var l in lines) sb.AppendLine(l);

            // UTF8Encoding(true) writes a byte order mark, so editors detect UTF-8 for the Chinese
            // text.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return new(path, lines.Count, null);
        }
        catch (Exception e) { return new("", 0, e.Message); }
    }

    /// Explorer 选中那个文件。
    public static void Reveal(string path)
    {
        // "/select," followed by the quoted path opens the folder with the file highlighted, and
        // the quotes keep paths with spaces together.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); }
        catch { /* shell 起不来就不折腾了 */ }
    }

    private static List<string> Read(int max)
    {
        // FormatDescription 解不开时读原始 Properties。
        var q = new EventLogQuery("Application", PathType.LogName,
                                  $"*[System[Provider[@Name='{Provider}']]]")
        { ReverseDirection = true };
        var outp = new List<string>();
        using var reader = new EventLogReader(q);
        // Records arrive newest first. Records with no text are skipped and do not count toward
        // max, so with 1000 usable records and max 800 the newest 800 are kept and later reversed
        // to oldest-first.
        for (var e = reader.ReadEvent(); e is not null; e = reader.ReadEvent())
        {
            using (e)
            {
                string msg;
                try { msg = e.FormatDescription() ?? ""; }
                catch { msg = ""; }
                if (string.IsNullOrWhiteSpace(msg))
                    try { msg = string.Join(" ", e.Properties.Select(x => x.Value?.ToString() ?? "").Where(x => x.Length > 0)); }
                    catch { msg = ""; }
                if (string.IsNullOrWhiteSpace(msg)) continue;
                outp.Add($"{e.TimeCreated:yyyy-MM-dd HH:mm:ss}  {msg.Trim()}");
                if (outp.Count >= max) break;
            }
        }
        outp.Reverse(); // 按时间正序看比倒序顺手
        return outp;
    }
}
