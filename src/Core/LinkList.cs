/*
 * Finds the first http or https link in an M3U or PLS playlist body. Relative entries are resolved
 * against the base address, and the result is null when no line gives a web link.
 */
namespace Radio.Core;

public static class LinkList
{
    public static Uri FirstLink(string text, Uri baseUri)
    {
        foreach (string raw in Hls.Lines(text))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] is '#' or '[')
                continue;

            // It is an ini file if it contains an equals sign before there's a url
            int equals = line.IndexOf('=');
            int urlMarker = line.IndexOf("://", StringComparison.Ordinal);
            if (equals > 0 && (urlMarker < 0 || equals < urlMarker))
            {
                // Other ini keys, such as Title1 or NumberOfEntries, are skipped.
                if (!line.StartsWith("File", StringComparison.OrdinalIgnoreCase))
                    continue;
                line = line[(equals + 1)..].Trim();
            }

            if (!Uri.TryCreate(baseUri, line, out Uri url))
                continue;

            if (url.Scheme == Uri.UriSchemeHttp || 
                url.Scheme == Uri.UriSchemeHttps)
                return url;
        }

        return null;
    }
}
