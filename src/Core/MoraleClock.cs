namespace Radio.Core;

/// How much time did the radio actually burn? Updated in frames.
public sealed class MoraleClock
{
    private long _lastPlayed;
    private long _counted;

    /// Takes the current position as the new start and clears the counted time.
    public void Restart(long played)
    {
        _lastPlayed = played;
        _counted = 0;
    }

    /// `isCounting` says whether played time should count toward a grant.
    /// Return true when a grant is due.
    public bool Update(long played, bool isCounting,
        double minutesPerGrant)
    {
        // A position behind the last one (after a seek back) adds nothing and just becomes the new
        // start.
        long deltaPlayed = played - _lastPlayed;
        _lastPlayed = played;
        if (!isCounting || deltaPlayed <= 0)
            return false;

        // Positions count 48000 per second, so 2 minutes per grant means 5,760,000.
        _counted += deltaPlayed;

        // No sensible config should give us near-instant grants;
        // this is just a basic safety.
        long grantAt = (long)(Math.Max(1.0, minutesPerGrant) * 60.0 *
                              SampleRing.Rate);
        if (_counted < grantAt)
            return false;
        
        // Time beyond the threshold is dropped, not carried into the next grant.
        _counted = 0;
        return true;
    }
}
