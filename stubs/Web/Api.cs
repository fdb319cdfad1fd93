// Stand-in for the internet (Radio Browser and radio stations) for local runs:
// the Radio Browser JSON API, answered from the station data file.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Web;

internal sealed class Api
{
    public static readonly string[] Hosts =
    {
        "all.api.radio-browser.info",
        "de1.api.radio-browser.info",
        "de2.api.radio-browser.info",
    };

    private static readonly JsonWriterOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly List<JsonObject> _stations;

    public Api(string json)
    {
        _stations = JsonNode.Parse(json)!.AsArray().Select(node => node!.AsObject()).ToList();
    }

    public Reply Answer(string path, string query)
    {
        Dictionary<string, string> ask = query.Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .GroupBy(pair => Uri.UnescapeDataString(pair[0].Replace('+', ' ')), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key,
                group => Uri.UnescapeDataString((group.Last().ElementAtOrDefault(1) ?? "").Replace('+', ' ')),
                StringComparer.OrdinalIgnoreCase);
        string[] parts = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (parts.Length < 2 || parts[0] != "json")
        {
            return Reply.Of(404);
        }
        if (parts[1] == "url" && parts.Length == 3)
        {
            return Resolve(parts[2]);
        }
        if (parts[1] != "stations")
        {
            return Reply.Of(404);
        }

        IEnumerable<JsonObject> found = _stations;
        switch (parts.Length > 2 ? parts[2] : "")
        {
            case "topclick":
                ask.TryAdd("order", "clickcount");
                ask.TryAdd("reverse", "true");
                if (parts.Length > 3)
                {
                    ask.TryAdd("limit", parts[3]);
                }
                break;
            case "bycountrycodeexact" when parts.Length > 3:
                found = found.Where(s => Same(Text(s, "countrycode"), parts[3]));
                break;
            case "search":
                if (ask.TryGetValue("name", out string? name))
                {
                    // The name matches as a substring in any case, as Radio Browser matches by
                    // default, but its nameExact parameter is ignored here.
                    found = found.Where(s => Text(s, "name").Contains(name, StringComparison.OrdinalIgnoreCase));
                }
                if (ask.TryGetValue("language", out string? language))
                {
                    // The language must equal one of the station's comma-separated languages,
                    // where Radio Browser matches part of a language unless languageExact is set.
                    found = found.Where(s => Text(s, "language").Split(',').Any(one => Same(one.Trim(), language)));
                }
                if (ask.TryGetValue("countrycode", out string? country))
                {
                    found = found.Where(s => Same(Text(s, "countrycode"), country));
                }
                break;
            case "":
                break;
            default:
                return Reply.Of(404);
        }

        if (ask.TryGetValue("hidebroken", out string? hide) && hide == "true")
        {
            found = found.Where(s => Number(s, "lastcheckok") == 1);
        }
        string order = ask.GetValueOrDefault("order", "name");
        bool reverse = ask.GetValueOrDefault("reverse") == "true";
        found = _stations.Any(s => s[order] is JsonValue v && v.GetValueKind() == JsonValueKind.Number)
            ? (reverse ? found.OrderByDescending(s => Number(s, order)) : found.OrderBy(s => Number(s, order)))
            : (reverse ? found.OrderByDescending(s => Text(s, order), StringComparer.OrdinalIgnoreCase)
                : found.OrderBy(s => Text(s, order), StringComparer.OrdinalIgnoreCase));
        found = found.Skip(int.TryParse(ask.GetValueOrDefault("offset"), out int offset) ? offset : 0);
        if (int.TryParse(ask.GetValueOrDefault("limit"), out int limit))
        {
            found = found.Take(limit);
        }
        return Json(writer =>
        {
            writer.WriteStartArray();
            foreach (JsonObject station in found)
            {
                station.WriteTo(writer);
            }
            writer.WriteEndArray();
        });
    }

    /// <summary>/json/url/{uuid}: the station's stream address, as Radio Browser answers a click.</summary>
    private Reply Resolve(string uuid)
    {
        // Asking for a station's address here leaves its clickcount as it was, while Radio Browser
        // counts each such call as a click, the number the topclick order sorts on.
        JsonObject? station = _stations.FirstOrDefault(s => Same(Text(s, "stationuuid"), uuid));
        string url = station is null ? "" : Text(station, "url_resolved") is { Length: > 0 } resolved ? resolved : Text(station, "url");
        return Json(writer =>
        {
            writer.WriteStartObject();
            writer.WriteBoolean("ok", station is not null);
            writer.WriteString("message", station is null ? "did not find station with matching uuid" : "retrieved station url");
            writer.WriteString("stationuuid", station is null ? "" : uuid);
            writer.WriteString("name", station is null ? "" : Text(station, "name"));
            writer.WriteString("url", url);
            writer.WriteEndObject();
        });
    }

    private static Reply Json(Action<Utf8JsonWriter> write)
    {
        using var body = new MemoryStream();
        using (var writer = new Utf8JsonWriter(body, Plain))
        {
            write(writer);
        }
        return Reply.Bytes("application/json; charset=utf-8", body.ToArray());
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string Text(JsonObject station, string name) =>
        station[name] is JsonValue value && value.TryGetValue(out string? text) ? text : "";

    private static long Number(JsonObject station, string name) =>
        station[name] is JsonValue value && value.TryGetValue(out long number) ? number : 0;
}
