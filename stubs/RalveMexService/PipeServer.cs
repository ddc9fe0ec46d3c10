// 替身服务（stand-in，见 README）：管道这一层。任意多个界面连进来，每条连接一个读循环，
// 事件推给所有连接。协议与 src/Ipc 相同（帧格式在 Frame 里）。
using System.IO.Pipes;
using System.Text.Json;
using RalveMex.Ipc;

namespace RalveMex.Stub;

public sealed class PipeServer : IDisposable
{
    readonly Service _svc;
    readonly CancellationTokenSource _stop = new();
    readonly List<Conn> _conns = new();

    sealed class Conn(NamedPipeServerStream pipe)
    {
        public readonly NamedPipeServerStream Pipe = pipe;
        public readonly SemaphoreSlim Write = new(1, 1);
    }

    public PipeServer(Service svc)
    {
        _svc = svc;
        _svc.Event += (evt, data) => _ = BroadcastAsync(new EventMsg { Evt = evt, Data = data });
    }

    /// 开始接连接；返回时第一个管道实例已经在等了。
    public void Start()
    {
        var first = NewPipe();
        _ = AcceptLoopAsync(first);
    }

    static NamedPipeServerStream NewPipe() => new(RalveMex.Ipc.Pipe.Name, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    async Task AcceptLoopAsync(NamedPipeServerStream pipe)
    {
        while (!_stop.IsCancellationRequested)
        {
            try { await pipe.WaitForConnectionAsync(_stop.Token); }
            catch { pipe.Dispose(); return; }
            var conn = new Conn(pipe);
            lock (_conns) _conns.Add(conn);
            _ = ServeAsync(conn);
            pipe = NewPipe();
        }
        pipe.Dispose();
    }

    async Task ServeAsync(Conn c)
    {
        try
        {
            while (await Frame.ReadAsync(c.Pipe, _stop.Token) is { } msg)
            {
                var id = msg.TryGetProperty("id", out var i) ? i.GetInt32() : 0;
                var cmd = msg.TryGetProperty("cmd", out var cm) ? cm.GetString() ?? "" : "";
                var args = msg.TryGetProperty("args", out var a) ? a : default;
                Reply reply;
                try { reply = new Reply { Id = id, Ok = true, Data = _svc.Handle(cmd, args) }; }
                catch (IpcException e) { reply = new Reply { Id = id, Error = new ErrorDetail { Code = e.Code, Message = e.Message } }; }
                catch (Exception e) { reply = new Reply { Id = id, Error = new ErrorDetail { Code = ErrCode.Internal, Message = e.Message } }; }
                await SendAsync(c, reply);
            }
        }
        catch { /* 坏帧（比如超长）或对端断了：关掉这条连接 */ }
        finally
        {
            lock (_conns) _conns.Remove(c);
            c.Pipe.Dispose();
        }
    }

    async Task SendAsync(Conn c, object msg)
    {
        await c.Write.WaitAsync();
        try { await Frame.WriteAsync(c.Pipe, msg); }
        catch { /* 这条连接已经断了，读循环会收拾 */ }
        finally { c.Write.Release(); }
    }

    async Task BroadcastAsync(EventMsg e)
    {
        Conn[] all;
        lock (_conns) all = _conns.ToArray();
        foreach (var c in all) await SendAsync(c, e);
    }

    public void Dispose()
    {
        _stop.Cancel();
        lock (_conns)
            foreach (var c in _conns) c.Pipe.Dispose();
    }
}
