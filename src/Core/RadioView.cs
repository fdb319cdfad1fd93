/*
 * Turns the now-playing and list view records into JSON text with fixed property names, one object
 * per call. Row arrays are serialized first, by StationRows or SongRows, and kept as a string in
 * ListView.RowsJson. List then splices that string into its object unchanged. Every method goes
 * through Write, which owns the writer and buffer for a single call.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Radio.Core;

public sealed record StatusLine(string Key, string Arg, Tone Tone)
{
    /// <summary>
    /// Empty key and argument with Tone.None, which Now writes as three empty strings.
    /// </summary>
    public static readonly StatusLine None = new StatusLine("", "", Tone.None);
}

public sealed record NowView(
    bool IsOn, bool IsHere, string Kind, string StationId, int Song, string Name, string Title,
    StatusLine Status, int Volume, bool CanNext)
{
    public const string StationKind = "station";
    public const string FolderKind = "folder";

    /// <summary>
    /// Builds the idle state: nothing plays, song is -1 and the text fields are empty, while the
    /// caller's volume and status carry over.
    /// </summary>
    public static NowView Off(int volume, StatusLine status) =>
        new NowView(false, false, "", "", -1, "", "", status, volume, false);
}

public sealed record ListView(Tab Tab, bool IsLoading, string Query, string Note, string NoteArg, string Folder, string RowsJson)
{
    /// <summary>
    /// An empty JSON array, usable as RowsJson when there are no rows.
    /// </summary>
    public const string NoRows = "[]";
}

public static class RadioView
{
    public static string Now(NowView now) => Write(json =>
    {
        json.WriteStartObject();
        json.WriteBoolean("on", now.IsOn);
        json.WriteBoolean("here", now.IsHere);
        json.WriteString("kind", now.Kind);
        json.WriteString("id", now.StationId);
        json.WriteNumber("song", now.Song);
        json.WriteString("name", now.Name);
        json.WriteString("title", now.Title);
        json.WriteString("status", now.Status.Key);
        json.WriteString("arg", now.Status.Arg);
        json.WriteString("tone", ToneName(now.Status.Tone));
        json.WriteNumber("volume", now.Volume);
        json.WriteBoolean("canNext", now.CanNext);
        json.WriteEndObject();
    });

    public static string List(ListView list) => Write(json =>
    {
        json.WriteStartObject();
        json.WriteString("tab", PageCommand.TabName(list.Tab));
        json.WriteBoolean("loading", list.IsLoading);
        json.WriteString("query", list.Query);
        json.WriteString("note", list.Note);
        json.WriteString("noteArg", list.NoteArg);
        json.WriteString("folder", list.Folder);
        json.WritePropertyName("rows");
        // Validation is skipped, so RowsJson must already be one valid JSON value, such as NoRows
        // or the output of StationRows or SongRows.
        json.WriteRawValue(list.RowsJson, true);
        json.WriteEndObject();
    });

    public static string StationRows(IReadOnlyList<Station> stations) => Write(json =>
    {
        json.WriteStartArray();
        foreach (Station station in stations)
        {
            json.WriteStartObject();
            json.WriteString("id", station.Id);
            json.WriteString("name", station.Name);
            json.WriteString("meta", station.Details());
            json.WriteEndObject();
        }
        json.WriteEndArray();
    });

    public static string SongRows(IReadOnlyList<string> names) => Strings(names);

    public static string Favorites(Favorites favorites)
    {
        // The ids keep the order of favorites.All.
        var ids = new List<string>(favorites.All.Count);
        foreach (Station station in favorites.All) {
            ids.Add(station.Id);
        }
        return Strings(ids);
    }

    private static string Strings(IReadOnlyList<string> items) => Write(json =>
    {
        json.WriteStartArray();
        foreach (string item in items)
        {
            json.WriteStringValue(item);
        }
        json.WriteEndArray();
    });

    /// <summary>
    /// Any tone other than Good, Waiting or Bad, Tone.None included, becomes an empty string.
    /// </summary>
    private static string ToneName(Tone tone) => tone switch
    {
        Tone.Good => "good",
        Tone.Waiting => "wait",
        Tone.Bad => "bad",
        _ => "",
    };

    private static string Write(System.Action<Utf8JsonWriter> write)
    {
        using var memory = new System.IO.MemoryStream();
        // The writer is disposed before the buffer is read, because disposing flushes its pending
        // bytes into the stream.
        using (var json = new Utf8JsonWriter(memory))
        {
            write(json);
        }
        // GetBuffer avoids a copy but may hold unused capacity, so only the first Length bytes are
        // decoded.
        return System.Text.Encoding.UTF8.GetString(memory.GetBuffer(), 0, (int)memory.Length);
    }
}
