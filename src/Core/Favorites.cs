/*
 * Keeps the starred stations in memory, capped at Max entries, and converts them to and from a
 * JSON array of flat objects. Parse builds a Favorites from saved text, drops entries that lack an
 * id or url, and uses isReadable to say whether the text could be parsed at all. ToJson writes the
 * same keys that ReadStation reads back. Set and Contains identify a station by its Id only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Radio.Core {
    public sealed class Favorites {
        public const int Max = 500;

        private readonly List<Station> _stations;

        public Favorites(IEnumerable<Station> stations) {
            // Take keeps only the first 500 stations of a longer input, so an oversized saved file
            // loads cut short instead of failing.
            _stations = stations.Take(Max).ToList();
        }

        public IReadOnlyList<Station> All => _stations;

        public bool Contains(string id) => _stations.Exists(s => s.Id == id);

        public bool Set(Station station, bool isFavorite) {
            var index = _stations.FindIndex(s => s.Id == station.Id);
            // Nothing changes when the station is already in the wanted state: starring an Id
            // found at index 3 compares true == true and returns false, as does unstarring an Id
            // that is absent (false == false).
            if (isFavorite == index >= 0)
                return false;
            if (isFavorite) {
                // At 500 entries a new star is refused and false is returned.
                if (_stations.Count >= Max)
                    return false;
                _stations.Add(station);
            } else {
                _stations.RemoveAt(index);
            }

            return true;
        }

        public string ToJson() => JsonSerializer.Serialize(
            _stations.Select(Item),
            new JsonSerializerOptions { WriteIndented = true });

        internal static Dictionary<string, object> Item(Station s) => new Dictionary<string, object> {
            ["id"] = s.Id,
            ["name"] = s.Name,
            ["url"] = s.Url,
            ["country"] = s.Country,
            ["codec"] = s.Codec,
            ["bitrate"] = s.Bitrate
        };

        internal static Station ReadStation(JsonElement item) {
            var id = Text(item, "id");
            var url = Text(item, "url");
            // An entry needs both id and url; a missing, empty or non-string value makes Text
            // return "" and the entry becomes null. A bitrate that is not a JSON number fitting in
            // Int32 becomes 0.
            return id.Length == 0 || url.Length == 0
                ? null
                : new Station(id,
                              Text(item, "name"),
                              url,
                              Text(item, "country"),
                              Text(item, "codec"),
                              item.TryGetProperty("bitrate", out var b)
                                  && b.ValueKind == JsonValueKind.Number
                                  && b.TryGetInt32(out var number)
                                      ? number
                                      : 0);
        }

        public static Favorites Parse(string json, out bool isReadable) {
            isReadable = true;
            // A blank or empty file gives an empty list and leaves isReadable true.
            if (string.IsNullOrWhiteSpace(json))
                return new Favorites(Array.Empty<Station>());
            try {
                using var document = JsonDocument.Parse(json);
                var stations = new List<Station>();
                foreach (var item in document.RootElement.EnumerateArray()) {
                    var station = ReadStation(item);
                    if (station != null)
                        stations.Add(station);
                }

                return new Favorites(stations);
            } catch (Exception e) when (e is JsonException || e is InvalidOperationException) {
                isReadable = false;
                return new Favorites(Array.Empty<Station>());
            }
        }

        /// <summary>
        /// Returns "" rather than null for a non-object element, a missing property or a non-string
        /// value, so callers can test Length directly.
        /// </summary>
        internal static string Text(JsonElement item, string name)
            => item.ValueKind == JsonValueKind.Object
               && item.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? ""
                : "";
    }
}
