/*
 * Guesses what a fetched body is and names audio formats for a give-up message. Kind tests the
 * first bytes before anything else: TS packets, then playlist or HTML text, then container
 * signatures, then MPEG frames or an ID3 tag. Only when none of these match do the Content-Type
 * header and the path extension decide, and anything still unknown falls through to Frames.
 */
using System.Text;

namespace Radio.Core;

public static class Sniff
{
    public static BodyKind Kind(string contentType, Uri url,
        ReadOnlySpan<byte> head)
    {
        // Lowercased so that ".M3U" or ".PLS" paths still match the extension checks below.
        var path = url.AbsolutePath.ToLowerInvariant();

        // Skip the byte order mark
        ReadOnlySpan<byte> afterBom = 
            head.Length >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF 
                ? head[3..]
                : head;
        
        // Body may not be utf-8 but ascii is good enough for this stuff.
        string start = Encoding.ASCII.GetString(afterBom[..Math.Min(afterBom.Length, 512)])
            .TrimStart(' ', '\r', '\n', '\t');
        
        // TS is tested on the raw head, byte order mark included, ahead of every text test.
        if (TsDemux.LooksLikeTs(head))
            return BodyKind.Ts;

        if (start.StartsWith("#EXTM3U", StringComparison.Ordinal))
            return start.IndexOf("#EXT-X-", StringComparison.Ordinal) < 0 &&
                   !contentType.Contains("vnd.apple.mpegurl")
                ? BodyKind.LinkList
                : BodyKind.Hls;
        
        if (start.StartsWith("[playlist]", StringComparison.OrdinalIgnoreCase))
            return BodyKind.LinkList;

        // Any text opening with '<', XML included, counts as a web page.
        if (start.StartsWith("<", StringComparison.Ordinal))
            return BodyKind.WebPage;

        // An MP4 box starts with a four-byte size, so "ftyp" sits at offset 4, which is why the
        // head needs at least 8 bytes.
        if (StartsWith(head, "OggS") || StartsWith(head, "fLaC") ||
            head.Length >= 8 && StartsWith(head[4..], "ftyp") ||
            StartsWith(head, "RIFF") || IsAsf(head))
            return BodyKind.OtherAudio;
        
        // Eleven set leading bits are an MPEG audio frame sync, for example FF FB.
        if (head.Length >= 2 && head[0] == 0xFF && (head[1] & 0xE0) == 0xE0)
            return BodyKind.Frames;
        
        if (StartsWith(head, "ID3"))
            return BodyKind.Frames;
        
        // Header and path hints are used only after no byte signature matched.
        if (contentType.Contains("mpegurl") || contentType.Contains("scpls") ||
            path.EndsWith(".m3u8", StringComparison.Ordinal) ||
            path.EndsWith(".m3u", StringComparison.Ordinal) ||
            path.EndsWith(".pls", StringComparison.Ordinal))
            return BodyKind.LinkList;
        
        if (contentType.StartsWith("text/html", StringComparison.Ordinal))
            return BodyKind.WebPage;
        
        if (contentType.Contains("mp2t"))
            return BodyKind.Ts;
        
        if (contentType.Contains("ogg") || contentType.Contains("opus") ||
            contentType.Contains("flac") || contentType.Contains("mp4") ||
            contentType.Contains("wav"))
            return BodyKind.OtherAudio;
        
        // Anything left unrecognised is tried as MPEG frames.
        return BodyKind.Frames;
    }

    /// Which audio would this be, for the message when we had to give up.
    public static string AudioName(string contentType,
        ReadOnlySpan<byte> head)
    {
        contentType = contentType.ToLowerInvariant();
        // Opus is checked before Ogg, because an Opus stream also starts with OggS and carries
        // OpusHead in its first page.
        if (contentType.Contains("opus") ||
            StartsWith(head, "OggS") && head.IndexOf(OpusHead) >= 0)
            return "Opus";
        
        if (StartsWith(head, "OggS") || contentType.Contains("ogg"))
            return "Ogg";
        
        if (StartsWith(head, "fLaC") || contentType.Contains("flac"))
            return "FLAC";
        
        if (head.Length >= 8 && StartsWith(head[4..], "ftyp") ||
            contentType.Contains("mp4"))
            return "MP4";
        
        if (StartsWith(head, "RIFF") || contentType.Contains("wav"))
            return "WAV";
        
        if (IsAsf(head))
            return "WMA";
        
        // Null means none of the named formats was recognised.
        return null;
    }

    /// Marks an Ogg stream that carries Opus.
    private static ReadOnlySpan<byte> OpusHead => 
        "OpusHead"u8;

    private static bool IsAsf(ReadOnlySpan<byte> head)
    {
        // The first bytes of the ASF header GUID
        return head.Length >= 4 && head[0] == 0x30 && head[1] == 0x26 &&
               head[2] == 0xB2 && head[3] == 0x75;
    }
    
    private static bool StartsWith(ReadOnlySpan<byte> data, string ascii)
    {
        // Compares each byte with the character's code, and is false when data is shorter than the
        // text.
        if (data.Length < ascii.Length)
            return false;
        
        for (int i = 0; i < ascii.Length; i++)
            if (data[i] != (byte)ascii[i])
                return false;
        return true;
    }
}
