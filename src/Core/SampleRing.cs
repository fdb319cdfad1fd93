namespace Radio.Core;

/// <summary>
/// Fixed-size ring buffer of stereo frames between the downloader and audio thread.
/// Writer may block, the reader never: on a miss it pauses the output until … enough frames are audible.
/// </summary>
/// <remarks>
/// One writer and one reader; each publishes its frame count with <see cref="Volatile" />.
/// </remarks>
public sealed class SampleRing
{
    public const int Rate = 48000;
    public const int Channels = 2;

    private readonly float[] _samples;
    private readonly int _maxPrebufferFrames;
    private int _prebufferFrames;

    /// <summary>Frames written and read so far: they only grow, the ring position is their remainder.</summary>
    private long _written;
    private long _read;

    // The flags are ints, so that they can be read and written with Volatile.
    private int _isFinished;
    private int _isBuffering = 1;

    public SampleRing(double seconds, double prebufferSeconds)
    {
        // Capacity is truncated to whole frames, e.g. 2.5 s gives 120000 frames and 240000 floats.
        _samples = new float[(int)(seconds * Rate) * Channels];
        _prebufferFrames = (int)(prebufferSeconds * Rate);
        // RunDry's doubling stops here, so a prebuffer never asks for more than three quarters of
        // the ring.
        _maxPrebufferFrames = CapacityFrames * 3 / 4;
    }

    public int CapacityFrames => _samples.Length / Channels;

    /// <summary>Frames the audio thread has played so far.</summary>
    public long PlayedFrames => Volatile.Read(ref _read);

    /// <summary>Frames the writer pushed in so far, a measure of work, not of listen time,</summary>
    /// <remarks>
    /// the difference from <see cref="PlayedFrames" /> is <see cref="WaitingFrames" />.
    /// </remarks>
    public long WrittenFrames => Volatile.Read(ref _written);

    /// <summary>Frames waiting in front of the audio thread: This much can still leave the next output moment.</summary>
    public int WaitingFrames => (int)(WrittenFrames - PlayedFrames);

    /// <summary>True while the content is not yet audible, output is muted then.</summary>
    public bool IsBuffering => Volatile.Read(ref _isBuffering) == 1;

    /// <summary>No more will be written after the remaining frames: only then does the reader start on fewer than the prebuffer.</summary>
    public void Finish()
    {
        Volatile.Write(ref _isFinished, 1);
    }

    /// <summary>Writes in only as much as there is room for, the rest is up to the caller.</summary>
    public int Write(ReadOnlySpan<float> frames)
    {
        // Room is the capacity minus the frames still waiting. Trailing samples short of a whole
        // frame are not counted.
        int count = Math.Min(frames.Length / Channels, CapacityFrames - WaitingFrames);
        if (count <= 0)
        {
            return 0;
        }
        // Ring position is the total modulo capacity, e.g. capacity 1000 and 1500 written gives
        // frame 500.
        int start = (int)(_written % CapacityFrames) * Channels;
        int first = Math.Min(count * Channels, _samples.Length - start);
        frames.Slice(0, first).CopyTo(_samples.AsSpan(start));
        // The wrapped part goes to the start of the array. It is empty when nothing wraps.
        frames.Slice(first, (count * Channels) - first).CopyTo(_samples);
        // Published only after the copy, so the reader never sees frames that are not in the array
        // yet.
        Volatile.Write(ref _written, _written + count);
        return count;
    }

    /// <summary>
    /// Writes the entire span in, waiting while the reader has not caught up yet, false
    /// when it was cancelled, the cancellation wakes the wait up then.
    /// </summary>
    public bool WriteAll(ReadOnlySpan<float> frames, CancellationToken cancel)
    {
        // Stops when less than a whole frame is left. Such a remainder is dropped.
        while (frames.Length >= Channels)
        {
            if (cancel.IsCancellationRequested)
            {
                return false;
            }
            int pushed = Write(frames);
            frames = frames.Slice(pushed * Channels);
            // WaitOne returns true on cancellation, otherwise false after 20 ms, and the write is
            // tried again.
            if (pushed == 0 && cancel.WaitHandle.WaitOne(20)) // ring full
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Fills the output from the ring, with silence where no frames are waiting.</summary>
    public void Read(Span<float> output)
    {
        int frames = output.Length / Channels;
        int waiting = WaitingFrames;

        // While buffering: silence until the prebuffer is filled, or the stream has finished
        // with something left.
        if (Volatile.Read(ref _isBuffering) == 1)
        {
            // Capping at capacity keeps a prebuffer larger than the ring from waiting forever.
            if (!(waiting >= Math.Min(_prebufferFrames, CapacityFrames)
                || (waiting > 0 && Volatile.Read(ref _isFinished) == 1)))
            {
                output.Clear();
                return;
            }
            Volatile.Write(ref _isBuffering, 0);
        }
        int played = Math.Min(frames, waiting);
        int start = (int)(_read % CapacityFrames) * Channels;
        int first = Math.Min(played * Channels, _samples.Length - start);
        _samples.AsSpan(start, first).CopyTo(output);
        _samples.AsSpan(0, (played * Channels) - first).CopyTo(output[first..]);
        output[(played * Channels)..].Clear();
        // Published after the copy out, so the writer cannot overwrite frames still being read.
        Volatile.Write(ref _read, _read + played);
        if (played < frames)
        {
            RunDry();
        }
    }


    /// <summary>
    /// A dropout mutes the output until the prebuffer is refilled, and doubles the prebuffer
    /// up to 75% of the buffer capacity.
    /// </summary>
    private void RunDry()
    {
        Volatile.Write(ref _isBuffering, 1);
        if (_prebufferFrames < _maxPrebufferFrames)
        {
            // E.g. 24000 frames becomes 48000, up to _maxPrebufferFrames.
            _prebufferFrames = Math.Min(_prebufferFrames * 2, _maxPrebufferFrames);
        }
    }
}
