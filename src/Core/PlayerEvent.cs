namespace Radio.Core;

/// <summary>
/// Things the playback engine reports back to whoever is rendering it.
/// Flat data on purpose, and closed to the cases declared here.
/// </summary>
public abstract record PlayerEvent
{
    /// <summary>
    /// Only records nested in this type can reach a private constructor, so no other type can
    /// derive from PlayerEvent. That keeps the cases closed to those declared here, so a switch
    /// over them covers every event. Making this constructor wider would let new cases appear
    /// unseen by such switches.
    /// </summary>
    private PlayerEvent() { }

    /// <summary>The station is being connected to.</summary>
    public sealed record Connecting : PlayerEvent;

    /// <summary>
    /// A song started. Carries only the displayable text.
    /// </summary>
    public sealed record Playing(string Format) : PlayerEvent;

    /// <summary>A title line, to be held until its time comes.</summary>
    public sealed record Title(string Text) : PlayerEvent;

    /// <summary>Waiting on the station, and going to ask again.</summary>
    public sealed record Retrying(int Seconds, Trouble Why, string Detail) : PlayerEvent;

    /// <summary>This station can't be played at all.</summary>
    public sealed record Failed(Trouble Why, string Detail) : PlayerEvent;

    /// <summary>The station stopped on its own, at the end of the set.</summary>
    public sealed record Ended : PlayerEvent;

    /// <summary>A new song is taking over the output, starting at the given frame.</summary>
    public sealed record SongStarts(int Index, long AtFrame) : PlayerEvent;

    /// <summary>A song came out empty, and was moved past without being aired.</summary>
    public sealed record SongSkipped(int Index, string Detail) : PlayerEvent;

    /// <summary>
    /// A commentary note from part-way through, to be displayed as it is.
    /// </summary>
    public sealed record Note(string Text) : PlayerEvent;
}
