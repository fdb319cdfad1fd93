using System.Collections.Generic;

namespace Radio.Core;

/// <summary>
///   The key a segment is encrypted with: where it is fetched from, and the IV.
/// </summary>
public sealed class SegmentKey {
    /// <summary>
    /// The IV is null when the station left it to the segment's sequence number.
    /// </summary>
    public SegmentKey(System.Uri uri, byte[] iv) {
        Uri = uri;
        Iv = iv;
    }

    public System.Uri Uri { get; }

    /// <summary>
    ///   The IV the station wrote, or nothing when it left it to the segment's sequence number.
    /// </summary>
    public byte[] Iv { get; }
}

/// <summary>
///   One entry of a media playlist as a station wrote it.
/// </summary>
public sealed class Segment {
    /// <summary>
    /// When a key has no IV, Sequence is what the IV comes from.
    /// </summary>
    public Segment(System.Uri uri, long sequence, double seconds, SegmentKey key, bool startsNewPart) {
        Uri = uri;
        Sequence = sequence;
        Seconds = seconds;
        Key = key;
        StartsNewPart = startsNewPart;
    }

    public System.Uri Uri { get; }

    public long Sequence { get; }

    /// <summary>
    ///   The length the playlist gave it, in seconds. Zero when it gave none.
    /// </summary>
    public double Seconds { get; }

    /// <summary>
    ///   How the segment is encrypted. Null when it is not.
    /// </summary>
    public SegmentKey Key { get; }

    /// <summary>
    ///   Set on the first segment after an EXT-X-DISCONTINUITY tag, which is where the codec's
    ///   headers can stop being the same as before and a decoder has to be told.
    /// </summary>
    public bool StartsNewPart { get; }
}

/// <summary>
///   A media playlist, which is the part of an HLS stream that names the segments a station
///   carries its sound in. A live playlist is fetched again and again while the station is on
///   the air, and has no ending tag.
/// </summary>
public sealed class MediaPlaylist {
    public MediaPlaylist(IReadOnlyList<Segment> segments, double targetSeconds, bool hasEnd, string problem) {
        Segments = segments;
        TargetSeconds = targetSeconds;
        HasEnd = hasEnd;
        Problem = problem;
    }

    /// <summary>
    /// In the order the playlist lists them.
    /// </summary>
    public IReadOnlyList<Segment> Segments { get; }

    /// <summary>
    ///   The length the station wrote as its upper bound, in seconds. Zero when it wrote none.
    /// </summary>
    public double TargetSeconds { get; }

    /// <summary>
    /// True when the playlist ends with EXT-X-ENDLIST. When false, it is live and is fetched again
    /// for new segments.
    /// </summary>
    public bool HasEnd { get; }

    /// <summary>
    ///   Why the playlist could not be used at all, when it could be read but nothing in it
    ///   could be played. Null when the playlist is fit to play from, even an empty one.
    /// </summary>
    public string Problem { get; }
}
