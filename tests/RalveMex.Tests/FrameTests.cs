using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;
using RalveMex.Ipc;

namespace RalveMex.Tests;

/// <summary>
/// xUnit runs tests in one collection one at a time, so this class never runs in parallel with
/// other tests in "pipe".
/// </summary>
[Collection("pipe")]
public sealed class FrameTests
{
    [Fact]
    public async Task A_frame_longer_than_MaxFrame_closes_the_connection()
    {
        await using var s = await StandIn.StartAsync();
        using var pipe = new NamedPipeClientStream(".", Pipe.Name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(2000);
        // A normal round trip first proves the connection works, so the later null can only come
        // from the oversize header.
        await Frame.WriteAsync(pipe, new Request { Id = 1, Cmd = Cmd.Status });
        Assert.Equal(1, (await Frame.ReadAsync(pipe))!.Value.GetProperty("id").GetInt32());

        var head = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(head, Pipe.MaxFrame + 1);
        // Only a header claiming MaxFrame + 1 bytes is sent, with no body. Null means the other
        // end closed the pipe instead of waiting, and the 5-second WaitAsync turns a hang into a
        // failure.
        await pipe.WriteAsync(head);
        Assert.Null(await Frame.ReadAsync(pipe).WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task Frames_round_trip_and_reject_oversize_or_cut_input()
    {
        var ms = new MemoryStream();
        await Frame.WriteAsync(ms, new Reply { Id = 7, Ok = false, Error = new ErrorDetail { Code = ErrCode.BadInvite, Message = "x" } });
        var bytes = ms.ToArray();
        Assert.Equal(bytes.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(bytes));
        var back = await Frame.ReadAsync(new MemoryStream(bytes));
        Assert.Equal("bad_invite", back!.Value.GetProperty("error").GetProperty("code").GetString());
        // data 为 null 时不写这个键（Pipe.Json 只省略 null）。
        Assert.False(back.Value.TryGetProperty("data", out _));

        // If the last byte is dropped, the body is shorter than the header says, and the read
        // gives null rather than throwing.
        Assert.Null(await Frame.ReadAsync(new MemoryStream(bytes[..^1])));
        var big = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(big, Pipe.MaxFrame + 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => Frame.ReadAsync(new MemoryStream(big)));
        // A header of exactly MaxFrame with no body gives null instead of InvalidDataException. So
        // MaxFrame itself is within the limit, and only MaxFrame + 1 is rejected.
        BinaryPrimitives.WriteInt32LittleEndian(big, Pipe.MaxFrame);
        Assert.Null(await Frame.ReadAsync(new MemoryStream(big)));
    }

    [Fact]
    public void Status_defaults_to_idle_and_reads_snake_case()
    {
        // The JSON has no "state" key, so State must keep the type's default "idle".
        // HasExitReading is true with only exit_region present.
        var s = JsonSerializer.Deserialize<Status>("""{"logged_in":true,"exit_region":"HK","evicted":{"reason":"stale","by":"Mac","at_ms":5}}""", Pipe.Json)!;
        Assert.Equal(("idle", true, "stale"), (s.State, s.LoggedIn, s.Evicted!.Reason));
        Assert.True(s.HasExitReading());
    }
}
