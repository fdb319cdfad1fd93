// PLACEHOLDER (issue 3): station playback's missing parts.
namespace Radio.Core;
public sealed partial class StreamPlayer { private void RunUntilDone() => throw new NotImplementedException(); }
public sealed class IcyStream(Stream body, int interval, Action<string> onTitle) : ReadOnlyStream
{
    public override int Read(byte[] buffer, int offset, int count) => throw new NotImplementedException();
}
public static class TextDecoding { public static string Decode(byte[] bytes) => throw new NotImplementedException(); }
public static class Hls
{
    public static IEnumerable<string> Lines(string text) => throw new NotImplementedException();
    public static bool IsMaster(string text) => throw new NotImplementedException();
    public static Uri? PickVariant(string text, Uri url) => throw new NotImplementedException();
    public static MediaPlaylist ParseMedia(string text, Uri url) => throw new NotImplementedException();
}
public sealed class HlsTracker { public IReadOnlyList<Segment> Next(MediaPlaylist playlist) => throw new NotImplementedException(); }
