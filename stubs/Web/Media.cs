// Stand-in for the internet (Radio Browser and radio stations) for local runs:
// the stations' sound, made by ffmpeg at start, and the pacing of live streams.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Web;

internal sealed class Media
{
    /// <summary>Seconds per HLS segment, as the media lists say.</summary>
    public const int SegmentSeconds = 2;

    private static readonly string[] Titles =
    {
        "The Test Tones - Four Forty",
        "测试乐队 - 电台之歌",
        "Sine Wave Society - Beep Beep",
        "粤语金曲 - 测试信号",
    };

    public Media(string dir)
    {
        Directory.CreateDirectory(dir);
        Mp3 = Make(dir, "live.mp3", 440, 16, "-c:a", "libmp3lame", "-b:a", "128k", "-write_xing", "0", "-id3v2_version", "0");
        Aac = Make(dir, "live.aac", 550, 12, "-c:a", "aac", "-b:a", "96k", "-f", "adts");
        Ogg = Make(dir, "tone.ogg", 880, 10, "-c:a", "libvorbis", "-q:a", "3");
        Flac = Make(dir, "tone.flac", 770, 10, "-c:a", "flac");
        Segments = MakeSegments(dir, "seg", 660, "-c:a", "aac", "-b:a", "96k");
        Key = RandomNumberGenerator.GetBytes(16);
        Iv = RandomNumberGenerator.GetBytes(16);
        using Aes aes = Aes.Create();
        aes.Key = Key;
        Locked = MakeSegments(dir, "lock", 330, "-c:a", "libmp3lame", "-b:a", "128k")
            .Select(segment => aes.EncryptCbc(segment, Iv, PaddingMode.PKCS7)).ToArray();
    }

    /// <summary>MP3, 128 kbit/s constant, so 16000 bytes a second.</summary>
    public byte[] Mp3 { get; }
    public byte[] Aac { get; }
    public byte[] Ogg { get; }
    public byte[] Flac { get; }
    /// <summary>MPEG-TS with AAC, about <see cref="SegmentSeconds"/> each, played in a loop.</summary>
    public byte[][] Segments { get; }
    /// <summary>MPEG-TS with MP3, AES-128-CBC encrypted with <see cref="Key"/> and <see cref="Iv"/>.</summary>
    public byte[][] Locked { get; }
    public byte[] Key { get; }
    public byte[] Iv { get; }

    /// <summary>
    /// Sends <paramref name="audio"/> in a loop, forever, at <paramref name="bytesPerSecond"/>
    /// after a four-second head start, with ICY titles every <paramref name="metaint"/> bytes
    /// when that is above 0.
    /// </summary>
    public static async Task Pace(Stream output, byte[] audio, int bytesPerSecond, int metaint)
    {
        var clock = Stopwatch.StartNew();
        long sent = 0;
        int at = 0;
        int sinceTitle = 0;
        string lastTitle = "";
        while (true)
        {
            long due = 4L * bytesPerSecond + clock.ElapsedMilliseconds * bytesPerSecond / 1000;
            if (sent >= due)
            {
                await Task.Delay(100);
                continue;
            }
            int left = (int)Math.Min(due - sent, 64 * 1024);
            while (left > 0)
            {
                int take = Math.Min(left, audio.Length - at);
                if (metaint > 0)
                {
                    take = Math.Min(take, metaint - sinceTitle);
                }
                await output.WriteAsync(audio.AsMemory(at, take));
                at = (at + take) % audio.Length;
                sent += take;
                left -= take;
                sinceTitle += take;
                if (metaint > 0 && sinceTitle == metaint)
                {
                    // A new title every 8 seconds of sound; an empty block while it stays the same.
                    string title = Titles[sent / (8L * bytesPerSecond) % Titles.Length];
                    await output.WriteAsync(TitleBlock(title == lastTitle ? "" : title));
                    lastTitle = title;
                    sinceTitle = 0;
                }
            }
            await output.FlushAsync();
        }
    }

    private static byte[] TitleBlock(string title)
    {
        if (title.Length == 0)
        {
            return new byte[1];
        }
        byte[] text = Encoding.UTF8.GetBytes($"StreamTitle='{title}';");
        int blocks = (text.Length + 15) / 16;
        byte[] block = new byte[1 + blocks * 16];
        block[0] = (byte)blocks;
        text.CopyTo(block, 1);
        return block;
    }

    private static byte[] Make(string dir, string name, int hertz, int seconds, params string[] codec)
    {
        string path = Path.Combine(dir, name);
        Ffmpeg(hertz, seconds, codec.Append(path));
        return File.ReadAllBytes(path);
    }

    private static byte[][] MakeSegments(string dir, string name, int hertz, params string[] codec)
    {
        foreach (string old in Directory.GetFiles(dir, name + "*.ts"))
        {
            File.Delete(old);
        }
        Ffmpeg(hertz, 6 * SegmentSeconds, codec.Concat(new[] { "-f", "segment", "-segment_time", SegmentSeconds.ToString(),
            "-segment_format", "mpegts", Path.Combine(dir, name + "%d.ts") }));
        // The encoder's start-up delay leaves a sliver past the last whole segment; it is dropped.
        return Enumerable.Range(0, 6)
            .Select(i => File.ReadAllBytes(Path.Combine(dir, $"{name}{i}.ts"))).ToArray();
    }

    /// <summary>A beeping sine tone of <paramref name="hertz"/>, stereo 44.1 kHz, encoded as told.</summary>
    private static void Ffmpeg(int hertz, int seconds, IEnumerable<string> output)
    {
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (string arg in new[] { "-y", "-v", "error", "-f", "lavfi", "-i",
                     $"sine=frequency={hertz}:beep_factor=2:duration={seconds}", "-ac", "2", "-ar", "44100" }.Concat(output))
        {
            start.ArgumentList.Add(arg);
        }
        using Process ffmpeg = Process.Start(start)!;
        string errors = ffmpeg.StandardError.ReadToEnd();
        ffmpeg.WaitForExit();
        if (ffmpeg.ExitCode != 0)
        {
            throw new InvalidOperationException("ffmpeg failed: " + errors);
        }
    }
}
