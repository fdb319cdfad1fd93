namespace Radio.Core;


/// <summary>
/// The type of music that is holded.
/// </summary>
public abstract record HeldMusic
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so a switch over HeldMusic
    /// has exactly these four cases.
    /// </summary>
    private HeldMusic()
    {
    }

    /// <summary>
    /// Represents regular home music.
    /// </summary>
    public sealed record Home : HeldMusic;

    /// <summary>
    /// Represents silence.
    /// </summary>
    public sealed record Silence : HeldMusic;

    /// <summary>
    /// Represents music that is faded in.
    /// </summary>
    public sealed record FadeIn(string Path, float Seconds, float Volume) : HeldMusic;

    /// <summary>
    /// Represents simply playing something else.
    /// </summary>
    public sealed record Play(string Path) : HeldMusic;
}

/// <summary>
/// The handle for holding the music.
/// </summary>
public sealed class MusicHold
{
    /// <summary>
    /// Get if the music is being held.
    /// </summary>
    public bool IsHolding { get; private set; } = false;

    /// <summary>
    /// Get the current <see cref="HeldMusic"/>.
    /// </summary>
    public HeldMusic Held => _held;
    private HeldMusic _held = new HeldMusic.Home();

    /// <summary>
    /// Call this to hold the music.
    /// </summary>
    public void Hold()
    {
        IsHolding = true;
        // Each hold starts from home music, so a hold with no requests releases Home rather than a
        // request left over from an earlier hold.
        _held = new HeldMusic.Home();
    }

    /// <summary>
    /// Call this to release the music, returning the <see cref="HeldMusic"/>.
    /// </summary>
    public HeldMusic Release()
    {
        // The held value is not reset here, so Held keeps reporting it until the next Hold.
        IsHolding = false;
        return _held;
    }

    /// <summary>
    /// Call this when something is playing.
    /// </summary>
    /// <returns>Whether a music needs to be played.</returns>
    public bool OnPlay(string path)
    {
        if (!IsHolding)
            return false;
        // Only the latest request is kept; it replaces any earlier one in this hold.
        _held = new HeldMusic.Play(path);
        return true;
    }

    /// <summary>
    /// Call this when music is faded in.
    /// </summary>
    /// <returns>Whether a music needs to be played.</returns>
    public bool OnFadeIn(string path, float seconds, float volume)
    {
        if (!IsHolding)
            return false;
        _held = new HeldMusic.FadeIn(path, seconds, volume);
        return true;
    }

    /// <summary>
    /// Call this when music is set to stop.
    /// </summary>
    public void OnStop()
    {
        if (IsHolding)
            _held = new HeldMusic.Silence();
    }
}
