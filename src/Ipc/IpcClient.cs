/*
 * Defines the message frames and the client for the named pipe to the local service. Each message
 * is a length-prefixed JSON frame. IpcClient numbers each request, writes it under a lock and
 * parks a TaskCompletionSource under its id. One background read loop completes those from replies
 * and hands pushed events to a callback. When the loop ends, every pending call fails with
 * IOException and Closed completes.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalveMex.Ipc;

/// ok:false 回复里的错误。
public sealed class ErrorDetail
{
    [JsonPropertyName("code")] public string Code { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
}

/// 服务回了 ok:false。Code 是 ErrCode 的值，Message 是服务给的原话（可以直接给人看）。
public sealed class IpcException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// 管道上的三种消息：请求、回复、服务主动推的事件。
public sealed class Request
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("cmd")] public string Cmd { get; set; } = "";
    [JsonPropertyName("args")] public object? Args { get; set; }
}

public sealed class Reply
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("data")] public object? Data { get; set; }
    [JsonPropertyName("error")] public ErrorDetail? Error { get; set; }
}

public sealed class EventMsg
{
    [JsonPropertyName("evt")] public string Evt { get; set; } = "";
    [JsonPropertyName("data")] public object? Data { get; set; }
}

/// 一帧 = 4 字节小端长度 + UTF-8 JSON（Pipe.Json）。
public static class Frame
{
    public static async Task WriteAsync(Stream s, object msg, CancellationToken ct = default)
    {
        // The whole frame is built first and written in one call, so the write lock covers a
        // complete frame.
        var body = JsonSerializer.SerializeToUtf8Bytes(msg, Pipe.Json);
        var buf = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(buf, body.Length);
        body.CopyTo(buf, 4);
        await s.WriteAsync(buf, ct);
        await s.FlushAsync(ct);
    }

    /// 读一帧；对端关了返回 null。长度超过 Pipe.MaxFrame 抛 InvalidDataException，调用方就该断开。
    public static async Task<JsonElement?> ReadAsync(Stream s, CancellationToken ct = default)
    {
        var head = new byte[4];
        if (!await FillAsync(s, head, ct)) return null;
        // A negative or oversized length is rejected before the body buffer is allocated.
        var len = BinaryPrimitives.ReadInt32LittleEndian(head);
        if (len < 0 || len > Pipe.MaxFrame) throw new InvalidDataException($"帧长 {len} 超出上限");
        var body = new byte[len];
        // A stream that ends in the middle of a frame is treated the same as a clean close.
        if (!await FillAsync(s, body, ct)) return null;
        return JsonSerializer.Deserialize<JsonElement>(body);
    }

    static async Task<bool> FillAsync(Stream s, byte[] buf, CancellationToken ct)
    {
        // Only an early end of stream becomes false; any other error propagates to the read loop.
        try { await s.ReadExactlyAsync(buf, ct); return true; }
        catch (EndOfStreamException) { return false; }
    }
}

/// 连本机服务的那一根管道。一个读循环按 id 把回复交给等着的调用，事件交给 onEvent。
public sealed class IpcClient : IDisposable
{
    readonly NamedPipeClientStream _pipe = new(".", Pipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
    /// <summary>
    /// Maps each request id to the call waiting for its reply.
    /// </summary>
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _waiting = new();
    /// <summary>
    /// Writes are serialized so that concurrent calls cannot interleave their bytes.
    /// </summary>
    readonly SemaphoreSlim _write = new(1, 1);
    readonly Action<string, JsonElement> _onEvent;
    /// <summary>
    /// volatile so that callers on other threads see the read loop's flag.
    /// </summary>
    volatile bool _broken;
    /// <summary>
    /// Interlocked.Increment means the first id is 1.
    /// </summary>
    int _id;

    IpcClient(Action<string, JsonElement> onEvent) => _onEvent = onEvent;

    /// 读循环结束（管道断了）时完成。
    public Task Closed { get; private set; } = Task.CompletedTask;

    public static async Task<IpcClient> ConnectAsync(Action<string, JsonElement> onEvent, int timeoutMs, CancellationToken ct = default)
    {
        var c = new IpcClient(onEvent);
        try { await c._pipe.ConnectAsync(timeoutMs, ct); }
        catch { c.Dispose(); throw; }
        // Closed is set only after a successful connect; until then it is a completed task.
        c.Closed = Task.Run(c.ReadLoopAsync);
        return c;
    }

    /// 发一条命令，返回回复里的 data。ok:false 抛 IpcException；管道断了抛 IOException。
    public async Task<JsonElement> CallAsync(string cmd, object? args = null, CancellationToken ct = default)
    {
        var id = Interlocked.Increment(ref _id);
        // Continuations run asynchronously so that completing a call never runs the caller's code
        // on the read-loop thread and stalls reading.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waiting[id] = tcs;
        try
        {
            // 读循环先置 _broken 再清 _waiting：两边总有一边看得见这次调用。
            if (_broken) throw new IOException("和加速服务的连接断了");
            await _write.WaitAsync(ct);
            try { await Frame.WriteAsync(_pipe, new Request { Id = id, Cmd = cmd, Args = args }, ct); }
            finally { _write.Release(); }
            // Cancelling only stops the wait, because the request has already been sent. When the
            // reply arrives later it finds no waiter and is dropped.
            using (ct.Register(() => tcs.TrySetCanceled(ct)))
                return await tcs.Task;
        }
        finally { _waiting.TryRemove(id, out _); }
    }

    async Task ReadLoopAsync()
    {
        try
        {
            while (await Frame.ReadAsync(_pipe) is { } msg)
            {
                if (msg.TryGetProperty("evt", out var evt))
                {
                    // Events are handled synchronously on the read-loop thread. If there is no
                    // data field, a default (Undefined) element is passed.
                    _onEvent(evt.GetString() ?? "", msg.TryGetProperty("data", out var d) ? d : default);
                    continue;
                }
                // Replies with no id or an unknown id, such as those for cancelled calls, are
                // skipped.
                if (!msg.TryGetProperty("id", out var id) || !_waiting.TryGetValue(id.GetInt32(), out var tcs)) continue;
                // A missing ok field counts as failure. A missing error field becomes
                // ErrCode.Internal with an empty message.
                if (msg.TryGetProperty("ok", out var ok) && ok.GetBoolean())
                    tcs.TrySetResult(msg.TryGetProperty("data", out var data) ? data : default);
                else
                {
                    var err = msg.TryGetProperty("error", out var e) ? e.Deserialize<ErrorDetail>(Pipe.Json) : null;
                    tcs.TrySetException(new IpcException(err?.Code ?? ErrCode.Internal, err?.Message ?? ""));
                }
            }
        }
        catch { /* 坏帧或管道出错：和断开一样处理 */ }
        finally
        {
            // The flag is set before the waiters are failed; see the matching comment in
            // CallAsync.
            _broken = true;
            foreach (var t in _waiting.Values) t.TrySetException(new IOException("和加速服务的连接断了"));
            _pipe.Dispose();
        }
    }

    /// <summary>
    /// Disposing the pipe also makes a running read loop end, which fails any pending calls.
    /// </summary>
    public void Dispose() => _pipe.Dispose();
}
