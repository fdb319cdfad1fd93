namespace Radio.Core;

public sealed partial class RadioSession
{
    /// <summary>
    /// What the log and the toasts call what plays: the station's name, or for the folder the
    /// name of the song it started from.
    /// </summary>
    private static string NameOf(Source? source) => source switch
    {
        Source.OfStation { Station: var station } => station.Name,
        Source.OfFolder { Music: var music, First: var first } when first >= 0 && first < music.Names.Count => music.Names[first],
        Source.OfFolder => "the music folder",
        _ => "nothing",
    };
}
