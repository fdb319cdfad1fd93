using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Radio.Core {

    /// <summary>
    /// Reads the two kinds of HLS list: a master list that names the streams on offer, and a media
    /// list that names the segments of one of them.
    /// </summary>
    public static class Hls {
        private static readonly string[] LineEnds = { "\r\n", "\r", "\n" };

        /// <summary>
        /// The lines as written, whatever the line ends. Link lists are read with this too.
        /// </summary>
        public static IEnumerable<string> Lines(string text) => text.Split(LineEnds, StringSplitOptions.None);

        public static bool IsMaster(string text) => text.Contains("#EXT-X-STREAM-INF", StringComparison.Ordinal);

        /// <summary>
        /// Streams whose CODECS name audio this mod can decode (mp4a covers AAC and MP3 in MP4
        /// terms, mp3 is sometimes written as it is) come first; a stream that names no CODECS
        /// is taken on trust. Among them the highest BANDWIDTH wins. Null when the list names no
        /// stream at all.
        /// </summary>
        public static Uri? PickVariant(string text, Uri url) {
            var variants = new List<(Uri Uri, long Bandwidth, bool IsPlayable)>();
            string? info = null;
            foreach (var raw in Lines(text)) {
                var line = raw.Trim();
                if (line.StartsWith("#EXT-X-STREAM-INF:", StringComparison.Ordinal)) {
                    info = line;
                } else if (info != null && line.Length > 0 && line[0] != '#') {
                    long.TryParse(Attribute(info, "BANDWIDTH"), NumberStyles.None, CultureInfo.InvariantCulture, out var bandwidth);
                    var codecs = Attribute(info, "CODECS")?.ToLowerInvariant();
                    if (Uri.TryCreate(url, line, out var variant))
                        variants.Add((variant, bandwidth, codecs == null || codecs.Contains("mp4a") || codecs.Contains("mp3")));
                    info = null;
                }
            }
            return variants.OrderByDescending(v => v.IsPlayable).ThenByDescending(v => v.Bandwidth)
                           .Select(v => v.Uri).FirstOrDefault();
        }

        /// <summary>
        /// Sequence numbers count from EXT-X-MEDIA-SEQUENCE over every segment line, kept or not.
        /// A segment under SAMPLE-AES (or any key but AES-128) or under EXT-X-MAP (fMP4) is left
        /// out; when that leaves nothing of a list that had segments, Problem names the reason.
        /// </summary>
        public static MediaPlaylist ParseMedia(string text, Uri url) {
            var segments = new List<Segment>();
            long sequence = 0;
            double target = 0, seconds = 0;
            var hasEnd = false;
            var newPart = false;
            SegmentKey? key = null;
            string? keyProblem = null, mapProblem = null, problem = null;

            foreach (var raw in Lines(text)) {
                var line = raw.Trim();
                if (line.Length == 0)
                    continue;
                if (line[0] != '#') {
                    var skip = keyProblem ?? mapProblem;
                    if (skip != null) {
                        problem = skip;
                    } else if (Uri.TryCreate(url, line, out var uri)) {
                        segments.Add(new Segment(uri, sequence, seconds, key, newPart));
                        newPart = false;
                    }
                    sequence++;
                    seconds = 0;
                } else if (line.StartsWith("#EXTINF:", StringComparison.Ordinal)) {
                    seconds = Number(line.Substring(8).Split(',')[0]);
                } else if (line.StartsWith("#EXT-X-MEDIA-SEQUENCE:", StringComparison.Ordinal)) {
                    long.TryParse(line.Substring(22).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out sequence);
                } else if (line.StartsWith("#EXT-X-TARGETDURATION:", StringComparison.Ordinal)) {
                    target = Number(line.Substring(22));
                } else if (line == "#EXT-X-DISCONTINUITY") {
                    newPart = true;
                } else if (line == "#EXT-X-ENDLIST") {
                    hasEnd = true;
                } else if (line.StartsWith("#EXT-X-MAP:", StringComparison.Ordinal)) {
                    mapProblem = "fMP4 HLS";
                } else if (line.StartsWith("#EXT-X-KEY:", StringComparison.Ordinal)) {
                    var method = Attribute(line, "METHOD") ?? "NONE";
                    var keyUri = Attribute(line, "URI");
                    key = null;
                    keyProblem = null;
                    if (method == "AES-128" && keyUri != null && Uri.TryCreate(url, keyUri, out var where))
                        key = new SegmentKey(where, Iv(Attribute(line, "IV")));
                    else if (method != "NONE")
                        keyProblem = "HLS with " + method + " encryption";
                }
            }
            return new MediaPlaylist(segments, target, hasEnd, segments.Count == 0 ? problem : null);
        }

        /// <summary>
        /// One attribute of a tag's list NAME=VALUE,NAME="VALUE, with commas",... without its
        /// quotes. Null when the tag does not have it.
        /// </summary>
        private static string? Attribute(string line, string name) {
            var at = line.IndexOf(':') + 1;
            while (at > 0 && at < line.Length) {
                var equals = line.IndexOf('=', at);
                if (equals < 0)
                    return null;
                var end = equals + 1;
                if (end < line.Length && line[end] == '"') {
                    end = line.IndexOf('"', end + 1);
                    if (end < 0) end = line.Length;
                }
                end = line.IndexOf(',', end);
                if (end < 0) end = line.Length;
                if (line.AsSpan(at, equals - at).Trim().Equals(name, StringComparison.Ordinal))
                    return line.Substring(equals + 1, end - equals - 1).Trim().Trim('"');
                at = end + 1;
            }
            return null;
        }

        private static double Number(string text)
            => double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

        /// <summary>
        /// 0x and up to 32 hex digits, padded on the left to 16 bytes. Anything else is read as no
        /// IV, which leaves it to the sequence number.
        /// </summary>
        private static byte[]? Iv(string? text) {
            if (text == null || !text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) || text.Length > 34)
                return null;
            try {
                return Convert.FromHexString(text.Substring(2).PadLeft(32, '0'));
            } catch (FormatException) {
                return null;
            }
        }
    }

    /// <summary>
    /// Follows a media list from one fetch to the next and hands out each segment once.
    /// </summary>
    public sealed class HlsTracker {
        /// <summary>
        /// A live list is joined this many segments before its end, close to what is on the air
        /// now with a little in hand.
        /// </summary>
        public const int JoinSegments = 3;

        private long? _last;

        /// <summary>
        /// The first call hands out a finished list from the start and a live one from near its
        /// end; later calls only segments with a higher sequence than the last handed out.
        /// </summary>
        public IReadOnlyList<Segment> Next(MediaPlaylist playlist) {
            var all = playlist.Segments;
            var next = _last == null
                ? all.Skip(playlist.HasEnd ? 0 : Math.Max(0, all.Count - JoinSegments)).ToList()
                : all.Where(segment => segment.Sequence > _last.Value).ToList();
            if (next.Count > 0)
                _last = next[next.Count - 1].Sequence;
            return next;
        }
    }
}
