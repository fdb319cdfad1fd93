using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Radio.Core;

/// <summary>
/// A station directory entry: what is played <see cref="Url" />, and what is
/// shown, <see cref="Name" />, Country, Codec, Bitrate.
/// </summary>
public sealed class Station
{
    /// <summary>Prefix of the <see cref="Id" /> of a station that comes as a link in a track.</summary>
    public const string LinkPrefix = "url:";

    public Station(string id, string name, string url, string country, string codec, int bitrate)
    {
        Id = id;
        Name = name;
        Url = url;
        Country = country;
        Codec = codec;
        Bitrate = bitrate;
    }

    /// <summary>Radio Browser station uuid, or <see cref="LinkPrefix" /> and the address for a link.</summary>
    public string Id { get; }

    public string Name { get; }
    public string Url { get; }
    public string Country { get; }
    public string Codec { get; }
    public int Bitrate { get; }

    /// <summary>True when the station is not one of the directory but a link in tracks.</summary>
    public bool IsLink => Id.StartsWith(LinkPrefix, StringComparison.Ordinal);

    /// <summary>
    /// A link station uses its host as name and has no country, codec or bit rate.
    /// </summary>
    public static Station FromLink(Uri link) => new(LinkPrefix + link.AbsoluteUri, link.Host, link.AbsoluteUri, "", "", 0);

    /// <summary>Land, codec and bit rate, whatever the directory knows, as a line for the caption.</summary>
    public string Details()
    {
        var parts = new List<string>(3);
        if (Country.Length > 0)
        {
            parts.Add(Country);
        }
        // "UNKNOWN" is a directory value, not a real codec, so it is not shown.
        if (Codec.Length > 0 && Codec != "UNKNOWN")
        {
            parts.Add(Codec);
        }
        if (Bitrate > 0)
        {
            parts.Add(Bitrate.ToString(CultureInfo.InvariantCulture) + " kbps");
        }
        return string.Join(", ", parts);
    }
}

/// <summary>
/// The Radio Browser directory: JSON queries against three servers, each falling back to the next.
/// </summary>
public sealed class RadioBrowser
{
    /// <summary>Entries of the popular list.</summary>
    public const int PopularCount = 100;

    /// <summary>Entries of a country or language list, at the most.</summary>
    public const int ListLimit = 300;

    public const int SearchLimit = 200;

    private static readonly string[] Servers =
    {
        "all.api.radio-browser.info",
        "de1.api.radio-browser.info",
        "de2.api.radio-browser.info",
    };

    /// <summary>Codecs the player can decode, or that the directory does not name.</summary>
    private static readonly HashSet<string> PlayableCodecs =
        new(StringComparer.OrdinalIgnoreCase) { "MP3", "AAC", "AAC+", "MPEG", "UNKNOWN", "" };

    private readonly TextFetcher _fetch;
    private int _server;

    public RadioBrowser(TextFetcher fetch)
    {
        _fetch = fetch;
    }

    /// <summary>
    /// A list to show: the most clicked stations, those of China, those in a Chinese language
    /// merged into one, or a search by name, empty for an empty query.
    /// </summary>
    public async Task<IReadOnlyList<Station>> List(StationList list, string query, CancellationToken cancel)
    {
        // Most clicked first, without entries the directory marks as broken.
        const string order = "hidebroken=true&order=clickcount&reverse=true";
        switch (list)
        {
            case StationList.Popular:
                return Parse(await Fetch($"/json/stations/topclick/{PopularCount}?hidebroken=true", cancel)
                    .ConfigureAwait(false));
            case StationList.China:
                return Parse(await Fetch($"/json/stations/bycountrycodeexact/CN?{order}&limit={ListLimit}", cancel)
                    .ConfigureAwait(false));
            case StationList.Chinese:
                // The three queries run in parallel. If one fails after all servers, WhenAll
                // throws and the whole list fails.
                string[] answers = await Task.WhenAll(new[] { "chinese", "mandarin", "cantonese" }
                    .Select(language => Fetch($"/json/stations/search?language={language}&{order}&limit={ListLimit}", cancel)))
                    .ConfigureAwait(false);
                return Merge(answers.Select(Parse), ListLimit);
            default:
                // Only the trimmed query is sent, escaped for the query string.
                if (query.Trim().Length == 0)
                {
                    return Array.Empty<Station>();
                }
                return Parse(await Fetch(
                    $"/json/stations/search?name={Uri.EscapeDataString(query.Trim())}&{order}&limit={SearchLimit}", cancel)
                    .ConfigureAwait(false));
        }
    }

    /// <summary>
    /// Its direct stream address of a station, <c>null</c> when the directory knows
    /// none, playback falls back to the address of the station itself then.
    /// </summary>
    public async Task<Uri?> Resolve(string id, CancellationToken cancel)
    {
        // The id is escaped. An answer that is not JSON throws here and is not caught in this
        // method.
        using var json = JsonDocument.Parse(await Fetch("/json/url/" + Uri.EscapeDataString(id), cancel)
            .ConfigureAwait(false));
        JsonElement root = json.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("url", out JsonElement value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return Uri.TryCreate(value.GetString(), UriKind.Absolute, out Uri? resolved) ? resolved : null;
    }

    /// <summary>
    /// Fetched starts with the last good server, falls back through the rest only when
    /// that one does not answer.
    /// </summary>
    private async Task<string> Fetch(string pathAndQuery, CancellationToken cancel)
    {
        Exception? last = null;
        // Read once, so a fetch running beside this one that moves _server doesn't shift this
        // one's order.
        int first = Volatile.Read(ref _server);
        for (int i = 0; i < Servers.Length; i++)
        {
            // Starts at the last good server and wraps around, e.g. with _server 1 it tries 1, 2,
            // then 0.
            int server = (first + i) % Servers.Length;
            try
            {
                string result = await _fetch(new Uri("https://" + Servers[server] + pathAndQuery), cancel)
                    .ConfigureAwait(false);
                // Remembered so the next call starts at the server that answered.
                Volatile.Write(ref _server, server);
                return result;
            }
            catch (Exception ex) when (!cancel.IsCancellationRequested)
            {
                last = ex;
            }
        }
        throw last ?? new InvalidOperationException("no Radio Browser server");
    }

    /// <summary>
    /// The stations of a list answer: names with whitespace collapsed, only HTTP(S) addresses
    /// with a playable codec, and each address only once.
    /// </summary>
    public static IReadOnlyList<Station> Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var stations = new List<Station>();
        // Addresses compare case-insensitively. The first occurrence in answer order, the most
        // clicked, wins.
        var urls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Array)
        {
            return stations;
        }
        foreach (JsonElement item in root.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            string id = Text(item, "stationuuid");
            // url_resolved is preferred. The plain url is only the fallback.
            string url = Text(item, "url_resolved");
            if (url.Length == 0)
            {
                url = Text(item, "url");
            }
            string codec = Text(item, "codec").Trim();
            string name = Clean(Text(item, "name"));
            // The codec is checked trimmed and case-insensitively, then stored upper case. A name
            // that was only whitespace cleans to empty and is skipped.
            if (id.Length == 0 || name.Length == 0 || !IsHttp(url)
                || !PlayableCodecs.Contains(codec) || !urls.Add(url))
            {
                continue;
            }
            stations.Add(new Station(id, name, url, Clean(Text(item, "country")),
                codec.ToUpperInvariant(), Number(item, "bitrate")));
        }
        return stations;
    }

    /// <summary>
    /// Spreads several sorted lists over into one: alternately one from each, a station
    /// in several lists only once, <paramref name="limit" /> in total at the most.
    /// </summary>
    public static IReadOnlyList<Station> Merge(IEnumerable<IReadOnlyList<Station>> lists, int limit)
    {
        var stations = new List<Station>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var all = lists.ToList();
        // Round robin by position, e.g. [A,B], [C], [A,D] give A, C, B, D.
        for (int index = 0; stations.Count < limit; index++)
        {
            bool any = false;
            foreach (IReadOnlyList<Station> list in all)
            {
                if (index >= list.Count)
                {
                    continue;
                }
                any = true;
                if (ids.Add(list[index].Id))
                {
                    stations.Add(list[index]);
                }
            }
            if (!any)
            {
                break;
            }
        }
        // The limit is checked only between rounds, so one round can overshoot. E.g. 299 plus 3
        // gives 302, trimmed to 300.
        return stations.Count <= limit ? stations : stations.GetRange(0, limit);
    }

    private static string Text(JsonElement item, string name)
    {
        return item.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    private static int Number(JsonElement item, string name)
    {
        // A missing, non-integer or non-positive bit rate gives 0, which Details leaves out.
        return item.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out int result)
            && result > 0
            ? result
            : 0;
    }

    /// <summary>Runs of whitespace collapsed to a single space.</summary>
    private static string Clean(string text)
    {
        // A null separator splits on any whitespace. Removing empty entries collapses runs and
        // trims both ends.
        return string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }

    private static bool IsHttp(string url)
    {
        // Only http and https addresses are accepted. Other schemes or relative addresses fail
        // here.
        return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }
}
