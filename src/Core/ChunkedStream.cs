using System.Globalization;

namespace Radio.Core;

/// <summary>
/// An HTTP/1.1 chunked body as a stream: `hex size CRLF data CRLF`, a zero chunk ends the
/// answer, a dead connection inside a chunk is an error rather than a quietly shortened
/// answer; the extension after the size (`;name=value`) is dropped, and trailer fields
/// after the last chunk are never read, that would stall over HTTPS. 
/// </summary>
internal sealed class ChunkedStream : ReadOnlyStream
{
    /// <summary>
    /// Owns the source: disposing this stream disposes it too.
    /// </summary>
    private readonly BufferedSource _source;
    private long _left; // how much is left of the chunk being read
    private bool _isDone;

    public ChunkedStream(BufferedSource source)
    {
        _source = source;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // A zero-length read returns before the source is touched, so it never uses up a size
        // line.
        if (_isDone || count == 0)
        {
            return 0;
        }

        // `== 0L` marks the start: the first read, or a certain paused one, the right
        // value for a chunk is never 0, the zero chunk ends the answer instead
        if (_left == 0 && !NextChunk())
        {
            return 0;
        }
        // Reads at most the rest of the chunk, so the next size line is never handed out as data.
        // The int cast holds because count is an int.
        int read = _source.Read(buffer, offset, (int)Math.Min(count, _left));
        if (read <= 0)
        {
            throw new IOException("the connection closed inside a chunk");
        }
        _left -= read;
        if (_left == 0)
        {
            SkipLine(); // the CRLF that closes the chunk
        }
        return read;
    }

    /// <summary>
    /// The size line of the next chunk to read, false when it is the zero chunk, the end
    /// of the answer, the position then after the last CRLF, right after the end.
    /// </summary>
    private bool NextChunk()
    {
        int total = 0;
        // Null, meaning no size line came, ends the answer as a zero chunk would.
        string line = _source.ReadLine(ref total, 1024);
        if (line is null)
        {
            return Finish();
        }
        int semicolon = line.IndexOf(';');
        // The extension after ';' is cut off before parsing. Hex comes without a 0x prefix, so
        // "1A;x=y" gives 26. Sixteen F digits parse as -1 and are rejected.
        if (!long.TryParse((semicolon >= 0 ? line[..semicolon] : line).Trim(), NumberStyles.AllowHexSpecifier,
            CultureInfo.InvariantCulture, out _left) || _left < 0)
        {
            throw new IOException("bad chunk size: " + line);
        }
        return _left != 0 || Finish(); // the zero chunk: end of the answer, exactly
    }

    // whatever stood on the line after the data, if there was anything, if not, the connection
    // either closed or the next read says so by itself
    private void SkipLine()
    {
        int total = 0;
        _source.ReadLine(ref total, 1024);
    }

    private bool Finish()
    {
        _isDone = true;
        return false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) 
        {
            _source.Dispose();
        }
        base.Dispose(disposing);
    }
}
