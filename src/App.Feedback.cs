using System;
using System.IO;
using System.Media;

namespace RalveMex;

/// <summary>
/// Status feedback. Plays short tones on VPN transitions.
///
/// System.Media.SoundPlayer is used because it reports failures: Load()
/// throws on a missing or bad source, and PlaySync() throws with a real
/// message on any device or format problem.
///
/// The tones are synthesized in code as in-memory WAVs, so there is no
/// file to lose or move.
///
/// Failures while playing a transition tone are swallowed; they never
/// interrupt the UI.
/// </summary>
public static class Feedback
{
    private static readonly Lazy<byte[]> Connected = new(() =>
        Tones((660, 90), (880, 130)));

    private static readonly Lazy<byte[]> Disconnected = new(() =>
        Tones((740, 90), (520, 140)));

    private const int SampleRate = 44100;

    // Held so the player isn't GC'd mid-play (fire-and-forget Play()).
    private static SoundPlayer? _playing;

    public static void OnTransition(string prev, string next)
    {
        // An empty prev is the first status seen, so startup plays nothing; repeats of the same
        // status are ignored.
        if (string.IsNullOrEmpty(prev) || prev == next)
        {
            return;
        }
        if (!UiSettings.Current.Sound)
        {
            return;
        }

        var wasConnected = prev == "connected";
        var isConnected = next == "connected";
        if (!wasConnected && isConnected)
        {
            Play(Connected.Value);
        }
        else if (wasConnected && (next == "idle" || next == "failed"))
        {
            Play(Disconnected.Value);
        }
    }

    /// <summary>
    /// Plays the "connect" or "disconnect" tone synchronously; any failure
    /// is thrown to the caller. An optional dump path receives the
    /// synthesized WAV bytes so the audio can be auditioned.
    /// </summary>
    public static void SelfTest(string which, string? dumpTo)
    {
        // Any value other than "disconnect" plays the connect tone.
        var wav = which == "disconnect" ? Disconnected.Value : Connected.Value;
        if (!string.IsNullOrEmpty(dumpTo))
        {
            File.WriteAllBytes(dumpTo, wav);
        }

        using var sp = new SoundPlayer(new MemoryStream(wav));
        sp.Load();
        sp.PlaySync();
    }

    private static void Play(byte[] wav)
    {
        try
        {
            var sp = new SoundPlayer(new MemoryStream(wav));
            sp.Load();
            // Replacing the held player drops the previous reference, so only the latest tone is
            // kept alive.
            _playing = sp;
            sp.Play();
        }
        catch
        {
            // fire-and-forget
        }
    }

    /// <summary>Synthesizes a sine tone sequence into in-memory WAV bytes.</summary>
    private static byte[] Tones(params (double Hz, int Ms)[] parts)
    {
        var total = 0;
        foreach (var (_, ms) in parts)
        {
            // Same integer truncation as the per-part loop below, so the header length matches the
            // samples written exactly.
            total += SampleRate * ms / 1000;
        }

        using var wav = new MemoryStream();
        using (var w = new BinaryWriter(wav))
        {
            // Byte count of the sample data: e.g. 90 ms + 130 ms at 44100 Hz is 3969 + 5733 = 9702
            // samples, 19404 bytes.
            var dataLen = total * 2; // 16-bit mono
            // ToCharArray writes the raw ASCII tag; writing the string itself would add a length
            // prefix.
            w.Write("RIFF".ToCharArray());
            // RIFF size counts everything after this field: 4 ("WAVE") + 24 (fmt chunk) + 8 (data
            // header) + data = 36 + dataLen.
            w.Write(36 + dataLen);
            w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray());
            w.Write(16);
            w.Write((short)1); // PCM
            w.Write((short)1); // mono
            w.Write(SampleRate);
            // Byte rate is sample rate times 2 bytes per mono 16-bit frame; the next field is that
            // frame size.
            w.Write(SampleRate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write("data".ToCharArray());
            w.Write(dataLen);
            foreach (var (hz, ms) in parts)
            {
                var n = SampleRate * ms / 1000;
                for (var i = 0; i < n; i++)
                {
                    // 8 ms linear attack/release so the two tones hand over
                    // without clipping.
                    var edge = Math.Min(1.0, Math.Min(i, n - i) / (SampleRate * 0.008));
                    // The 0.22 gain leaves headroom so the cast to short never wraps.
                    var v = Math.Sin(2 * Math.PI * hz * i / SampleRate) * edge * 0.22;
                    w.Write((short)(v * short.MaxValue));
                }
            }

            w.Flush();
            return wav.ToArray();
        }
    }
}
