using System.Text.Json;

namespace Radio.Core;

/// <summary>
/// Per save game, where its player had the radio on, so that the next load turns it
/// back on; several games must not interfere, so each save keeps its own.
/// </summary>
/// <param name="Song">The raw path of the song, when a folder resumes.</param>
public sealed record ResumePoint(
    long PlayerId,
    Station? Station,
    string Song);

/// <summary>Filed by save game name, most recent last, at most <see cref="Max" /> of them.</summary>
public sealed class ResumeList
{
    public const int Max = 100;

    private readonly List<(string Save, ResumePoint Point)> _saves;

    private ResumeList(List<(string, ResumePoint)> saves)
    {
        _saves = saves;
    }

    /// <summary>A list that has nothing remembered.</summary>
    public static ResumeList Empty() => new(new List<(string, ResumePoint)>());

    /// <summary>Where a save last had Radio in, <c>null</c> when it has not.</summary>
    public ResumePoint? Get(string save)
    {
        // Find returns the default tuple when nothing matches, and its Point is null.
        return _saves.Find(s => s.Save == save).Point;
    }

    /// <summary>
    /// Remembers a place for a save, at the end, as most recent, false when it was the
    /// last place already, nothing changes then, and nothing has to be saved.
    /// </summary>
    public bool Set(string save, ResumePoint point)
    {
        int i = _saves.FindIndex(s => s.Save == save);
        // Record equality compares Station by reference, as Station shown has no Equals of its
        // own. So an equal-looking but new Station still counts as a change.
        if (i == _saves.Count - 1 && i >= 0 && _saves[i].Point == point)
        {
            return false;
        }
        if (i >= 0)
        {
            _saves.RemoveAt(i); // the old place of this save goes, the new one is the most recent
        }
        _saves.Add((save, point));
        // Past Max, the oldest entry at the front is dropped.
        if (_saves.Count > Max)
        {
            _saves.RemoveAt(0);
        }
        return true;
    }

    /// <summary>True when there was one.</summary>
    public bool Remove(string save)
    {
        return _saves.RemoveAll(s => s.Save == save) > 0;
    }

    public string ToJson()
    {
        var items = _saves.Select(s =>
        {
            var item = new Dictionary<string, object>
            {
                ["save"] = s.Save,
                ["player"] = s.Point.PlayerId
            };
            // A station wins over a song. The song is only written when there is no station.
            if (s.Point.Station is { } station)
            {
                item["station"] = Favorites.Item(station);
            }
            else
            {
                item["song"] = s.Point.Song;
            }
            return item;
        });
        // Written as one JSON array of objects, the shape Parse reads back.
        return JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Takes the record apart, items that do not have the shape go without touching the
    /// whole: One broken entry must not cost the others their resume point.
    /// </summary>
    public static ResumeList Parse(string json)
    {
        var saves = new List<(string, ResumePoint)>();
        if (string.IsNullOrWhiteSpace(json))
        {
            return new ResumeList(saves);
        }
        try
        {
            using var document = JsonDocument.Parse(json);
            // A root that is not an array throws InvalidOperationException here, which the catch
            // turns into an empty list.
            foreach (JsonElement item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                string save = Favorites.Text(item, "save");
                if (save.Length == 0
                    || !item.TryGetProperty("player", out JsonElement pid) || !pid.TryGetInt64(out long player))
                {
                    continue; // without a save name and a player there is nothing to resume
                }
                var station = item.TryGetProperty("station", out JsonElement value) ? Favorites.ReadStation(value) : null;
                string song = Favorites.Text(item, "song");
                if (station is null && song.Length == 0)
                {
                    continue; // remembered neither a station nor a song
                }
                saves.RemoveAll(x => x.Item1 == save); // save twice: The later one applies, as with Set
                // The song is kept only without a station, matching what ToJson writes.
                saves.Add((save, new ResumePoint(player, station, station is null ? song : "")));
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            // Only a failure of the whole document clears everything. A single bad item is skipped
            // above.
            saves.Clear(); // A broken file means nothing remembered, not a wrong action
        }
        while (saves.Count > Max)
        {
            // Dropping from the front keeps the most recent Max.
            saves.RemoveAt(0); // from an older or by hand edited version
        }
        return new ResumeList(saves);
    }
}
