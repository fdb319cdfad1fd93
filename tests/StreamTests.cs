/*
 * Runs StreamPlayer against canned HTTP answers. StreamTools gets a connector that returns an
 * Answer stream for known links and throws IOException for anything else. It also gets a
 * SilenceDecoder that turns each frame into zeros of that frame's sample count. Tests start a
 * player, drain its events with Until until a chosen event or five seconds pass, and check the
 * sequence of connecting, title, playing, retry, end and failure events. The remaining tests check
 * the parts on their own: IcyStream over a byte-at-a-time stream, TextDecoding, Hls parsing and
 * which segments HlsTracker picks.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Radio;
using Radio.Core;

namespace Radio.Tests;

/// <summary>Station playback (jobs 5 and 6) through StreamPlayer, on in-memory HTTP answers.</summary>
public class StreamTests
{
    /// <summary>MPEG-1 layer 3, 128 kbit/s, 44.1 kHz, stereo: 417 bytes a frame.</summary>
    private static byte[] Mp3(int frames) => Frames(frames, 417, 0xFF, 0xFB, 0x90, 0x00);

    /// <summary>ADTS AAC LC, 44.1 kHz, stereo, no CRC, 200 bytes a frame.</summary>
    private static byte[] Adts(int frames) => Frames(frames, 200, 0xFF, 0xF1, 0x50, 0x80, 200 >> 3, 0x1F, 0xFC);

    /// <summary>
    /// Builds count frames of length bytes each. Only the header is copied to the start of each
    /// frame; the rest stays zero.
    /// </summary>
    private static byte[] Frames(int count, int length, params byte[] header)
    {
        var bytes = new byte[count * length];
        for (int i = 0; i < count; i++) header.CopyTo(bytes, i * length);
        return bytes;
    }

    /// <summary>
    /// Lazy runs ffmpeg once, on first use, and shares the half-second MPEG-TS AAC tone between
    /// both HLS segments.
    /// </summary>
    private static readonly Lazy<byte[]> Ts = new(() =>
    {
        var start = new ProcessStartInfo("ffmpeg", "-v error -f lavfi -i sine=d=0.5 -ac 2 -c:a aac -f mpegts pipe:1") { RedirectStandardOutput = true };
        using var ffmpeg = Process.Start(start)!;
        var output = new MemoryStream();
        ffmpeg.StandardOutput.BaseStream.CopyTo(output);
        ffmpeg.WaitForExit();
        return output.ToArray();
    });

    /// <summary>
    /// When withLength is false no Content-Length is written, so the body lasts until the stream
    /// ends; the ICY and redirect answers are built this way.
    /// </summary>
    private static byte[] Http(string head, byte[] body, bool withLength = true) =>
        Encoding.ASCII.GetBytes(head + (withLength ? "\r\nContent-Length: " + body.Length : "") + "\r\n\r\n").Concat(body).ToArray();

    private static byte[] Text(string type, string text) => Http("HTTP/1.1 200 OK\r\nContent-Type: " + type, Encoding.UTF8.GetBytes(text));

    /// <summary>A connection that takes the request and answers with the bytes given for the link.</summary>
    private sealed class Answer(byte[] bytes) : MemoryStream(bytes)
    {
        /// <summary>
        /// The request is thrown away, and reads return the canned answer from its start.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) { }
    }

    private sealed class SilenceDecoder : IFrameDecoder
    {
        /// <summary>
        /// AAC frames give 1024 samples per channel and MP3 frames 1152, all zero, in the frame's
        /// own format.
        /// </summary>
        public void Decode(FrameFormat format, ReadOnlySpan<byte> frame, IPcmSink output) =>
            output.Pcm(new float[(format.Codec == Codec.Aac ? 1024 : 1152) * format.Channels], format.Channels, format.SampleRate);
        public void Dispose() { }
    }

    private static StreamPlayer Player(string link, Dictionary<string, byte[]> answers) =>
        new(new Uri(link), new StreamTools(
            (uri, _) => answers.TryGetValue(uri.AbsoluteUri, out var answer) ? new Answer(answer) : throw new IOException(uri.Host + " didn't answer"),
            () => new SilenceDecoder(), _ => throw new UnsupportedAudio("?"), "test"));

    /// <summary>Events up to the first that matches, or all within five seconds.</summary>
    private static List<PlayerEvent> Until(StreamPlayer player, Func<PlayerEvent, bool> last)
    {
        var events = new List<PlayerEvent>();
        // Every 10 ms all queued events are drained. The list returns as soon as one event
        // matches, and otherwise holds whatever arrived within five seconds.
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 5000; Thread.Sleep(10))
            while (player.TryTakeEvent(out var next))
            {
                events.Add(next);
                if (last(next)) return events;
            }
        return events;
    }

    private static List<PlayerEvent> Play(string link, Dictionary<string, byte[]> answers, Func<PlayerEvent, bool> last)
    {
        var player = Player(link, answers);
        player.Start();
        // Stop runs whether or not the wanted event came, so no player outlives its test.
        try { return Until(player, last); } finally { player.Stop(); }
    }

    [Fact]
    public void IcyMp3PlaysWithTitlesAndRetriesWhenTheBodyCloses()
    {
        var title = Encoding.UTF8.GetBytes("StreamTitle='测试 - It's on';");
        // With icy-metaint 2000, a metadata block follows every 2000 audio bytes. Its length byte
        // 3 means 3 × 16 = 48 bytes: the title padded with zeros to that size, followed by the
        // rest of the MP3 frames.
        var body = Mp3(10).Take(2000).Append((byte)3).Concat(title).Concat(new byte[48 - title.Length]).Concat(Mp3(10).Skip(2000)).ToArray();
        // The answer has no Content-Length, so the end of the body reads as the station closing
        // the connection and triggers the first retry.
        var player = Player("http://icy.test/live", new() { ["http://icy.test/live"] = Http("ICY 200 OK\r\nContent-Type: audio/mpeg\r\nicy-metaint: 2000", body, false) });
        player.Start();
        var events = Until(player, e => e is PlayerEvent.Retrying);
        player.Stop();
        Assert.IsType<PlayerEvent.Connecting>(events[0]);
        Assert.Contains(new PlayerEvent.Title("测试 - It's on"), events);
        Assert.Contains(events, e => e is PlayerEvent.Playing { Format: "Mp3 44100 Hz, 2 ch" });
        // The first retry waits one second and reports CannotConnect, with the closed connection
        // as its detail.
        Assert.Equal(new PlayerEvent.Retrying(1, Trouble.CannotConnect, "the station closed the connection"), events[^1]);
        // Stop ends the one-second wait quietly: no new connection, no failure.
        Thread.Sleep(1500);
        Assert.False(player.TryTakeEvent(out _));
    }

    [Fact]
    public void AacWithALengthEndsWhenItRunsOut()
    {
        var player = Player("http://aac.test/a.aac", new() { ["http://aac.test/a.aac"] = Http("HTTP/1.1 200 OK\r\nContent-Type: audio/aac", Adts(40)) });
        player.Start();
        var events = Until(player, e => e is PlayerEvent.Ended);
        Assert.Contains(events, e => e is PlayerEvent.Playing { Format: "Aac 44100 Hz, 2 ch" });
        Assert.IsType<PlayerEvent.Ended>(events[^1]);
        Assert.True(player.Ring.WrittenFrames > 40 * 1024);
    }

    [Fact]
    public void NestedListsLeadToTheStream()
    {
        // The player follows a relative 302 redirect, then an M3U with a UTF-8 mark and comment
        // lines, then a PLS whose relative File1 is resolved against the PLS link, and reaches the
        // MP3.
        var events = Play("http://list.test/listen", new()
        {
            ["http://list.test/listen"] = Http("HTTP/1.1 302 Found\r\nLocation: /s.m3u", [], false),
            ["http://list.test/s.m3u"] = Text("audio/x-mpegurl", "\uFEFF#EXTM3U\r\n#EXTINF:-1,List\r\nhttp://list.test/s.pls\r\n"),
            ["http://list.test/s.pls"] = Text("audio/x-scpls", "[playlist]\nNumberOfEntries=1\nFile1=/a.mp3\n"),
            ["http://list.test/a.mp3"] = Http("HTTP/1.1 200 OK\r\nContent-Type: audio/mpeg", Mp3(20)),
        }, e => e is PlayerEvent.Ended or PlayerEvent.Failed);
        Assert.Contains(events, e => e is PlayerEvent.Playing);
        Assert.IsType<PlayerEvent.Ended>(events[^1]);
    }

    [Fact]
    public void HlsMasterWithPlainAndAes128SegmentsPlaysToItsEnd()
    {
        // Segment 1.ts is AES-128 CBC encrypted with a random key and IV. The key is served at /k
        // and the IV is written in hex in the EXT-X-KEY tag.
        byte[] key = RandomNumberGenerator.GetBytes(16), iv = RandomNumberGenerator.GetBytes(16);
        using var aes = Aes.Create();
        aes.Key = key;
        var events = Play("https://hls.test/master.m3u8", new()
        {
            ["https://hls.test/master.m3u8"] = Text("application/vnd.apple.mpegurl",
                "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=64000,CODECS=\"mp4a.40.2\"\nlo/list.m3u8\n#EXT-X-STREAM-INF:BANDWIDTH=128000,CODECS=\"mp4a.40.2\"\nhi/list.m3u8\n"),
            ["https://hls.test/hi/list.m3u8"] = Text("application/vnd.apple.mpegurl",
                $"#EXTM3U\n#EXT-X-TARGETDURATION:1\n#EXT-X-MEDIA-SEQUENCE:7\n#EXTINF:0.5,\n0.ts\n#EXT-X-KEY:METHOD=AES-128,URI=\"/k\",IV=0x{Convert.ToHexString(iv)}\n#EXTINF:0.5,\n1.ts\n#EXT-X-ENDLIST\n"),
            ["https://hls.test/hi/0.ts"] = Http("HTTP/1.1 200 OK", Ts.Value),
            ["https://hls.test/hi/1.ts"] = Http("HTTP/1.1 200 OK", aes.EncryptCbc(Ts.Value, iv)),
            ["https://hls.test/k"] = Http("HTTP/1.1 200 OK", key),
        }, e => e is PlayerEvent.Ended or PlayerEvent.Failed);
        Assert.Contains(events, e => e is PlayerEvent.Playing);
        Assert.IsType<PlayerEvent.Ended>(events[^1]);
    }

    [Theory]
    [InlineData("text/html", "<!DOCTYPE html><html></html>", "NotAStream", "the link is a web page")]
    [InlineData("audio/ogg", "OggS and more", "Unsupported", "Ogg")]
    [InlineData("", "403", "Refused", "403")]
    public void FailuresSayWhy(string type, string body, string why, string detail)
    {
        // An empty type selects a bare 403 Forbidden answer with an empty body in place of a typed
        // one.
        var answer = type == "" ? Http("HTTP/1.1 403 Forbidden", []) : Text(type, body);
        var events = Play("http://bad.test/", new() { ["http://bad.test/"] = answer }, e => e is PlayerEvent.Failed);
        // why is parsed into a Trouble value, so each case names the enum member the failure must
        // carry.
        Assert.Equal(new PlayerEvent.Failed(Enum.Parse<Trouble>(why), detail), events[^1]);
    }

    [Fact]
    public void DeadHostRetriesThenCannotConnect()
    {
        var events = Play("http://dead.test/", new(), e => e is PlayerEvent.Failed);
        // The waits grow from one to two seconds. The player then gives up with CannotConnect and
        // the connector's message.
        Assert.Equal([1, 2], events.OfType<PlayerEvent.Retrying>().Select(r => r.Seconds));
        Assert.Equal(new PlayerEvent.Failed(Trouble.CannotConnect, "dead.test didn't answer"), events[^1]);
    }

    /// <summary>Hands out at most one byte a read, so every ICY block is split.</summary>
    private sealed class Trickle(byte[] bytes) : MemoryStream(bytes)
    {
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));
    }

    [Fact]
    public void IcyBlocksSplitAcrossReadsAreTakenOut()
    {
        var text = Encoding.Latin1.GetBytes("StreamTitle='Café';StreamUrl='';");
        // With metaint 5 the body is: five audio bytes, length byte 2 (32 bytes, exactly the
        // text), five more audio bytes, length byte 0 for an empty block, then CC.
        var body = "AAAAA"u8.ToArray().Append((byte)2).Concat(text).Concat("BBBBB"u8.ToArray()).Append((byte)0).Concat("CC"u8.ToArray()).ToArray();
        var titles = new List<string>();
        var audio = new MemoryStream();
        // A copy buffer of 3, together with Trickle's one byte a read, splits every block and
        // every length byte across reads.
        new IcyStream(new Trickle(body), 5, titles.Add).CopyTo(audio, 3);
        Assert.Equal("AAAAABBBBBCC", Encoding.ASCII.GetString(audio.ToArray()));
        Assert.Equal(["Café"], titles);
    }

    [Fact]
    public void TextIsDecodedByItsMarkOrAsUtf8OrLatin1() =>
        Assert.Equal(["é", "é", "é", "é"], new[] { new byte[] { 0xEF, 0xBB, 0xBF, 0xC3, 0xA9 }, [0xC3, 0xA9], [0xE9], [0xFF, 0xFE, 0xE9, 0] }.Select(TextDecoding.Decode));

    [Fact]
    public void HlsMasterPicksThePlayableStream()
    {
        // The first variant lists video and AC-3, and the third gives no CODECS at all. The pick
        // is the mp4a variant, resolved against the master's folder, whatever the CRLF line end or
        // attribute order.
        var master = "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=900000,CODECS=\"avc1.4d401f,ac-3\"\nvideo.m3u8\n" +
                     "#EXT-X-STREAM-INF:CODECS=\"mp4a.40.2\",BANDWIDTH=96000\r\naudio/96.m3u8\n#EXT-X-STREAM-INF:BANDWIDTH=48000\n48.m3u8\n";
        Assert.True(Hls.IsMaster(master));
        Assert.False(Hls.IsMaster("#EXTM3U\n#EXTINF:2,\na.ts\n"));
        Assert.Equal(new Uri("https://x.test/hls/audio/96.m3u8"), Hls.PickVariant(master, new Uri("https://x.test/hls/m.m3u8")));
    }

    [Fact]
    public void HlsMediaListReadsKeysPartsAndEnd()
    {
        // a takes MEDIA-SEQUENCE 40. The quoted key URI keeps its comma and resolves from /live/
        // up to /k. The short IV 0x0102 is padded on the left to 16 bytes. METHOD=NONE clears the
        // key for c, which also has no EXTINF.
        var list = Hls.ParseMedia("#EXTM3U\n#EXT-X-TARGETDURATION:6\n#EXT-X-MEDIA-SEQUENCE:40\n#EXTINF:5.5,One\na.ts\n" +
            "#EXT-X-KEY:METHOD=AES-128,URI=\"../k?id=1,2\",IV=0x0102\n#EXT-X-DISCONTINUITY\n#EXTINF:6,\nhttp://cdn.test/b.ts\n" +
            "#EXT-X-KEY:METHOD=NONE\nc.ts\n#EXT-X-ENDLIST\n", new Uri("http://x.test/live/l.m3u8"));
        Assert.Equal((6.0, true, null), (list.TargetSeconds, list.HasEnd, list.Problem));
        var (a, b, c) = (list.Segments[0], list.Segments[1], list.Segments[2]);
        Assert.Equal((40L, 5.5, "http://x.test/live/a.ts", false), (a.Sequence, a.Seconds, a.Uri.AbsoluteUri, a.StartsNewPart));
        Assert.Equal((41L, true, "http://x.test/k?id=1,2"), (b.Sequence, b.StartsNewPart, b.Key.Uri.AbsoluteUri));
        Assert.Equal(new byte[14].Concat(new byte[] { 1, 2 }), b.Key.Iv);
        Assert.Equal((42L, null, false), (c.Sequence, c.Key, c.StartsNewPart));
    }

    /// <summary>
    /// A SAMPLE-AES key or an EXT-X-MAP init section each leave the list with a Problem naming what
    /// can't be played.
    /// </summary>
    [Theory]
    [InlineData("#EXT-X-KEY:METHOD=SAMPLE-AES,URI=\"k\"", "HLS with SAMPLE-AES encryption")]
    [InlineData("#EXT-X-MAP:URI=\"init.mp4\"", "fMP4 HLS")]
    public void HlsListWithNothingPlayableHasAProblem(string tag, string problem) =>
        Assert.Equal(problem, Hls.ParseMedia($"#EXTM3U\n{tag}\n#EXTINF:2,\na.m4s\n", new Uri("http://x.test/")).Problem);

    /// <summary>
    /// A list of count two-second segments numbered from first, with no key and no new parts, that
    /// has an end only when hasEnd is set.
    /// </summary>
    private static MediaPlaylist Live(long first, int count, bool hasEnd = false) =>
        new(Enumerable.Range(0, count).Select(i => new Segment(new Uri($"http://x.test/{first + i}.ts"), first + i, 2, null, false)).ToList(), 2, hasEnd, null);

    [Fact]
    public void HlsTrackerJoinsLiveNearTheEndAndNeverRepeats()
    {
        var tracker = new HlsTracker();
        // Joining a live list of 100 to 109 starts three segments from its end, at 107.
        Assert.Equal([107L, 108, 109], tracker.Next(Live(100, 10)).Select(s => s.Sequence));
        // The next refresh, 102 to 111, gives only the new 110 and 111, and the same list again
        // gives nothing.
        Assert.Equal([110L, 111], tracker.Next(Live(102, 10)).Select(s => s.Sequence));
        Assert.Empty(tracker.Next(Live(102, 10)));
        // A list with an end is played from its first segment, so all five come out.
        Assert.Equal(5, new HlsTracker().Next(Live(0, 5, hasEnd: true)).Count);
    }
}
