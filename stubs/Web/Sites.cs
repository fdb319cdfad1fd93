// Stand-in for the internet (Radio Browser and radio stations) for local runs:
// the virtual hosts, the directory servers and one station of each kind.
using System.Globalization;

namespace Web;

/// <summary>
/// Answers in place of the Radio Browser servers and the radio stations. A directory host's request
/// goes to the Api, and each station host gives fixed replies by path, with 404 for the rest. Real
/// stations send live sound; here the live streams loop a few seconds of recorded tones. The HLS
/// lists only number those recorded segments from the clock, two seconds each, and mark a
/// discontinuity each time they wrap round.
/// </summary>
internal sealed class Sites
{
    /// <summary>A station whose server never answers: the proxy times out on it.</summary>
    public const string DeadHost = "dead.radio.test";

    private static readonly HashSet<string> Stations = new(StringComparer.OrdinalIgnoreCase)
    {
        "icy.radio.test", "aac.radio.test", "lists.radio.test", "hls.radio.test",
        "ogg.radio.test", "page.radio.test", "gone.radio.test",
    };

    private readonly Api _api;
    private readonly Media _media;

    public Sites(Api api, Media media)
    {
        _api = api;
        _media = media;
    }

    public bool Knows(string host) => Stations.Contains(host) || Api.Hosts.Contains(host, StringComparer.OrdinalIgnoreCase);

    public Reply Answer(Request request)
    {
        if (Api.Hosts.Contains(request.Host, StringComparer.OrdinalIgnoreCase))
        {
            return _api.Answer(request.Path, request.Query);
        }
        bool titles = request.Headers.GetValueOrDefault("Icy-MetaData") == "1";
        return (request.Host.ToLowerInvariant(), request.Path) switch
        {
            ("icy.radio.test", "/live.mp3") => Live("audio/mpeg", _media.Mp3, 16000, titles ? 16000 : 0, "128"),
            ("aac.radio.test", "/live.aac") => Live("audio/aac", _media.Aac, _media.Aac.Length / 12 + 1, titles ? 8192 : 0, "96"),
            ("lists.radio.test", "/listen") => new Reply { Status = 302, Headers = { "Location: /station.m3u" } },
            ("lists.radio.test", "/station.m3u") => Reply.Text(200, "audio/x-mpegurl",
                "#EXTM3U\n#EXTINF:-1,List Radio\nhttp://lists.radio.test/station.pls\n", Framing.Chunked),
            ("lists.radio.test", "/station.pls") => Reply.Text(200, "audio/x-scpls",
                "[playlist]\nNumberOfEntries=1\nFile1=http://icy.radio.test/live.mp3\nTitle1=List Radio\nLength1=-1\nVersion=2\n",
                Framing.Close),
            ("hls.radio.test", "/master.m3u8") => Reply.Text(200, "application/vnd.apple.mpegurl",
                "#EXTM3U\n#EXT-X-VERSION:3\n" +
                "#EXT-X-STREAM-INF:BANDWIDTH=64000,CODECS=\"mp4a.40.2\"\nlive.m3u8?quality=low\n" +
                "#EXT-X-STREAM-INF:BANDWIDTH=128000,CODECS=\"mp4a.40.2\"\nlive.m3u8?quality=high\n"),
            ("hls.radio.test", "/live.m3u8") => MediaList("seg", _media.Segments.Length, ""),
            ("hls.radio.test", "/locked.m3u8") => MediaList("lock", _media.Locked.Length,
                $"#EXT-X-KEY:METHOD=AES-128,URI=\"key.bin\",IV=0x{Convert.ToHexString(_media.Iv)}\n"),
            ("hls.radio.test", "/key.bin") => Reply.Bytes("application/octet-stream", _media.Key),
            ("hls.radio.test", _) when request.Path.StartsWith("/seg/") => Segment(request.Path, _media.Segments),
            ("hls.radio.test", _) when request.Path.StartsWith("/lock/") => Segment(request.Path, _media.Locked),
            ("ogg.radio.test", "/tone.ogg") => new Reply { Type = "audio/ogg", Body = _media.Ogg, Headers = { "Accept-Ranges: bytes" } },
            ("ogg.radio.test", "/tone.flac") => new Reply { Type = "audio/flac", Body = _media.Flac, Headers = { "Accept-Ranges: bytes" } },
            ("page.radio.test", _) => Reply.Text(200, "text/html; charset=utf-8",
                "<!DOCTYPE html>\n<html><head><title>Radio Page</title></head>\n" +
                "<body><h1>Radio Page</h1><p>Listen on our website!</p></body></html>\n"),
            ("gone.radio.test", _) => Reply.Of(403),
            _ => Reply.Of(404),
        };
    }

    private static Reply Live(string type, byte[] audio, int bytesPerSecond, int metaint, string kbps)
    {
        var reply = new Reply
        {
            Type = type,
            Live = output => Media.Pace(output, audio, bytesPerSecond, metaint),
            Headers = { "icy-name: Test Tone Radio", "icy-genre: Test", "icy-br: " + kbps, "Cache-Control: no-cache" },
        };
        if (metaint > 0)
        {
            reply.Headers.Add("icy-metaint: " + metaint);
        }
        return reply;
    }

    /// <summary>
    /// A live media list: the five segments before the one now "on the air", numbered from the
    /// clock, the recorded ones played in a loop with a discontinuity each time round.
    /// </summary>
    private static Reply MediaList(string folder, int count, string key)
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / Media.SegmentSeconds;
        long first = now - 5;
        var text = new System.Text.StringBuilder("#EXTM3U\n#EXT-X-VERSION:3\n")
            .Append($"#EXT-X-TARGETDURATION:{Media.SegmentSeconds}\n")
            .Append($"#EXT-X-MEDIA-SEQUENCE:{first}\n")
            .Append($"#EXT-X-DISCONTINUITY-SEQUENCE:{(first + count - 1) / count}\n")
            .Append(key);
        for (long n = first; n < now; n++)
        {
            text.Append(n % count == 0 ? "#EXT-X-DISCONTINUITY\n" : "")
                .Append($"#EXTINF:{Media.SegmentSeconds}.000,\n{folder}/{n}.ts\n");
        }
        return Reply.Text(200, "application/vnd.apple.mpegurl", text.ToString());
    }

    private static Reply Segment(string path, byte[][] segments)
    {
        string name = path[(path.LastIndexOf('/') + 1)..];
        return name.EndsWith(".ts") && long.TryParse(name[..^3], NumberStyles.None, CultureInfo.InvariantCulture, out long n)
            ? Reply.Bytes("video/mp2t", segments[n % segments.Length])
            : Reply.Of(404);
    }
}
