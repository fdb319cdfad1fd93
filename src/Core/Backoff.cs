namespace Radio.Core;

/// How hard do we wanna try to play a stream. Too little and we give up on
/// perfectly good streams. Much too much and the game hiccups while we try
/// over and over again.
public sealed class Backoff
{
    /// Generally streams that never serve anything at all (a typo or a dead
    /// host) are hopeless. But a station may need several tries before it
    /// starts. When a stream has played at least once, the user saw "Playing"
    /// and it re-connects forever.
    public const int TriesBeforePlaying = 3;

    /// The wait stops growing at the last step.
    private static readonly int[] Steps =
        { 1, 2, 5, 10, 20, 30 };

    private int _step;
    private bool _hasPlayed;
    private int _failures;

    /// Call this when real audio actually came out.
    public void Played()
    {
        // Once audio has played, a stream is never given up on, however often it later fails.
        _hasPlayed = true;
        // Resets the growth so the next drop starts waiting from 1 second again.
        _step = 0;
        _failures = 0;
    }

    /// Seconds to wait for the next try. The result is null when we gave up.
    public int? Next()
    {
        // The failure counts before the give-up check: waits of 1 and 2 seconds, then null on the
        // third failure.
        _failures++;
        if (!_hasPlayed && _failures >= TriesBeforePlaying)
            return null;

        // Past the end it stays at 30: 1, 2, 5, 10, 20, 30, 30, ...
        int wait = Steps[Math.Min(_step, Steps.Length - 1)];
        _step++;
        return wait;
    }
}
