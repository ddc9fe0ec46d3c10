/*
 * Sets up the test process and the shared harness. A module initializer points the config location
 * at a per-process temp directory before any test runs. StandIn hosts the service on a PipeServer
 * and connects an AppState through Start, as the program does. It records every verification code
 * the service sends, so tests can read them with CodeFor. Until polls a condition for pushed state
 * changes that land after a call returns.
 */
using System.Runtime.CompilerServices;
using RalveMex.Stub;

namespace RalveMex.Tests;

static class TestSetup
{
    /// UiSettings 写到临时目录，不碰这台机器的设置。
    [ModuleInitializer]
    internal static void Init()
    {
        // The process id keeps separate test runs from sharing settings.
        var dir = Path.Combine(Path.GetTempPath(), "ralvemex-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }
}

/// 管道名是固定的：用到替身服务的测试一个一个跑。
[CollectionDefinition("pipe", DisableParallelization = true)]
public sealed class PipeCollection;

/// 进程内起一个替身服务，再起一个连它的 AppState（和程序里一样经 Start 连上）。
sealed class StandIn : IAsyncDisposable
{
    /// <summary>
    /// Configured with latest "2.5.0" marked required, which the update checks rely on.
    /// </summary>
    public readonly Service Svc = new(latest: "2.5.0", required: true);
    readonly PipeServer _server;
    public readonly AppState App = new();
    /// <summary>
    /// Filled by the CodeSent handler and read by CodeFor, both under lock.
    /// </summary>
    readonly Dictionary<string, string> _codes = new();

    StandIn()
    {
        // Subscribed before the server starts so that no sent code is missed.
        Svc.CodeSent += (email, code) => { lock (_codes) _codes[email] = code; };
        _server = new PipeServer(Svc);
        _server.Start();
    }

    public static async Task<StandIn> StartAsync()
    {
        var s = new StandIn();
        // Real mode with no demo flags. StartAsync returns only once AppState sees the service
        // running and reporting the same version.
        s.App.Start(false, []);
        await Until(() => s.App.ServiceRunning && s.App.Status.SvcVersion == Service.Version);
        return s;
    }

    public string CodeFor(string email)
    {
        // Throws KeyNotFoundException when no code was sent to that email.
        lock (_codes) return _codes[email];
    }

    public async Task SignInSeedAsync()
    {
        await App.LoginAsync(Service.SeedEmail, Service.SeedPassword);
        // If the devices are full, deletes the device the service named, so tests begin from a
        // plain signed-in state.
        if (App.LastDeviceFull is { } full)
            await App.GatewayAsync<object>("DELETE", "/v1/devices/" + full.WillEvict.DeviceId);
    }

    public static async Task Until(Func<bool> cond, int ms = 5000)
    {
        // The condition is checked before each 20 ms wait, so an already-true condition returns at
        // once. Otherwise it gives up with TimeoutException after about ms milliseconds.
        for (var waited = 0; !cond(); waited += 20)
        {
            if (waited > ms) throw new TimeoutException("条件一直没成立");
            await Task.Delay(20);
        }
    }

    public ValueTask DisposeAsync()
    {
        // Only the pipe server is disposed here.
        _server.Dispose();
        return ValueTask.CompletedTask;
    }
}
