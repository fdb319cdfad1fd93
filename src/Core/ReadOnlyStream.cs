namespace Radio.Core;

/// <summary>
/// A stream that only reads: no length, no position. Seek would have to invent a
/// position that cannot be known, so it is not supported at all, an error rather than a
/// quietly wrong answer.
/// </summary>
public abstract class ReadOnlyStream : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    /// <summary>
    /// Length and Position throw, because a stream that only reads forward cannot know either.
    /// </summary>
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Nothing can be written, so there is nothing to flush. This does nothing rather than throw.
    /// </summary>
    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
