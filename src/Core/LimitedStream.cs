namespace Radio.Core;

/// <summary>
/// So much of the stream as the answer's headers promised, a Web Radio keeps the
/// connection open to this day, and there is no end after the last byte to wait for.
/// </summary>
/// <remarks>
/// When the connection dies before, that is an error, otherwise the player must not be able
/// to tell whether an answer came in two pieces or three hundred.
/// </remarks>
internal sealed class LimitedStream : ReadOnlyStream
{
    /// <summary>
    /// Owns the inner stream: disposing this stream disposes it too.
    /// </summary>
    private readonly Stream _inner;
    private long _left;

    public LimitedStream(Stream inner, long length)
    {
        _inner = inner;
        _left = length;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        // Once the promised length is used up, this returns 0 without another read, which would
        // block on a connection that stays open.
        if (_left <= 0 || count == 0)
        {
            return 0;
        }
        // Never asks for more than is left, so bytes past the promised length stay unread on the
        // connection.
        int read = _inner.Read(buffer, offset, (int)Math.Min(count, _left));
        if (read <= 0)
        {
            throw new IOException("the connection closed before the whole answer arrived");
        }
        _left -= read;
        return read;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) 
        {
            _inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
