/*
 * Performs an HTTP/1.1 GET by writing the request by hand over a stream the Connector opens, then
 * parsing the status line and headers itself. Redirects are followed by reconnecting to the new
 * location. The body is returned as a stream that reads on from the same connection, wrapped for
 * chunked or length-limited framing. BufferedSource lets header parsing and body reads share one
 * buffer, so no bytes are lost. Disposing the returned HttpReply closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Radio.Core;

/// <summary>
/// Status holds the HTTP code, or 0 when the failure came before any usable status line.
/// </summary>
public sealed class HttpFailure : Exception
{
    public HttpFailure(int status, string message) : base(message) { Status = status; }
    public int Status { get; }
}

public sealed class HttpReply : IDisposable
{
    private readonly Dictionary<string, string> _headers;

    internal HttpReply(int status, Dictionary<string, string> headers, Stream body, Uri url)
    {
        Status = status;
        _headers = headers;
        Body = body;
        Url = url;
    }

    public int Status { get; }
    public Stream Body { get; }
    public Uri Url { get; }

    /// <summary>
    /// For replies from RawHttp.Get, names match case-insensitively, and a repeated header keeps
    /// its last value.
    /// </summary>
    public string? Header(string name) => _headers.TryGetValue(name, out string? value) ? value : null;
    /// <summary>
    /// "Text/HTML; charset=UTF-8" gives FullContentType "text/html; charset=utf-8" and ContentType
    /// "text/html"; a missing header gives "".
    /// </summary>
    public string ContentType => FullContentType.Split(';')[0].Trim();
    public string FullContentType => (Header("Content-Type") ?? "").ToLowerInvariant();
    public void Dispose() => Body.Dispose();
}

public static class RawHttp
{
    public const int MaxRedirects = 5;
    private const int MaxHeaderBytes = 64 * 1024;

    public static HttpReply Get(Connector connect, Uri uri, string userAgent, bool askForTitles, CancellationToken cancel)
    {
        // Each pass opens a fresh connection; attempts 0 to 4 may follow a redirect, and a
        // redirect on attempt 5 throws.
        for (int attempt = 0; ; attempt++)
        {
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) {
                throw new HttpFailure(0, "not an http or https link: " + uri);
            }
            Stream connection = connect(uri, cancel);
            using CancellationTokenRegistration abort = cancel.Register(connection.Dispose);
            try {
                StringBuilder request = new StringBuilder()
                    .Append("GET ").Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n")
                    .Append("Host: ").Append(uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port.ToString(CultureInfo.InvariantCulture)).Append("\r\n")
                    .Append("User-Agent: ").Append(userAgent).Append("\r\n")
                    .Append("Accept: */*\r\n");
                if (askForTitles) {
                    request.Append("Icy-MetaData: 1\r\n");
                }
                request.Append("Connection: close\r\n\r\n");
                byte[] sent = Encoding.ASCII.GetBytes(request.ToString());
                connection.Write(sent, 0, sent.Length);
                connection.Flush();

                var source = new BufferedSource(connection);
                var (status, headers) = ReadHead(source);

                // A redirect status without a Location header is not followed and fails the 2xx
                // check below.
                if ((status is 301 or 302 or 303 or 307 or 308) && headers.TryGetValue("Location", out string? where)) {
                    connection.Dispose();
                    if (attempt >= MaxRedirects) {
                        throw new HttpFailure(status, "too many redirects");
                    }
                    // Location is resolved against the current uri, so relative targets work; the
                    // scheme check at the loop top rejects non-HTTP targets.
                    uri = new Uri(uri, where);
                    continue;
                }
                if (status < 200 || status > 299) {
                    throw new HttpFailure(status, "the server answered " + status.ToString(CultureInfo.InvariantCulture));
                }

                Stream body = source;
                // Chunked encoding wins over Content-Length; with neither, or with an unparsable
                // length, the buffered source is returned as is.
                if (headers.TryGetValue("Transfer-Encoding", out string? encoding) &&
                    encoding.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0) {
                    body = new ChunkedStream(source);
                } else if (headers.TryGetValue("Content-Length", out string? length) &&
                           long.TryParse(length, NumberStyles.None, CultureInfo.InvariantCulture, out long count)) {
                    body = new LimitedStream(source, count);
                }
                return new HttpReply(status, headers, body, uri);
            } catch {
                connection.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Reads until the body reports end and throws once the total would pass maxBytes; disposing
    /// the reply is left to the caller.
    /// </summary>
    public static byte[] ReadAll(HttpReply reply, int maxBytes)
    {
        using var bytes = new MemoryStream();
        var block = new byte[16 * 1024];
        while (true) {
            int n = reply.Body.Read(block, 0, block.Length);
            if (n <= 0) {
                return bytes.ToArray();
            }
            if (bytes.Length + n > maxBytes) {
                throw new HttpFailure(reply.Status, "the answer is too large");
            }
            bytes.Write(block, 0, n);
        }
    }

    private static (int Status, Dictionary<string, string> Headers) ReadHead(BufferedSource source)
    {
        int total = 0;
        // total is shared across all header lines, so MaxHeaderBytes caps the whole head, not each
        // line.
        string statusLine = source.ReadLine(ref total, MaxHeaderBytes)
            ?? throw new HttpFailure(0, "the server closed the connection without answering");
        // At most three parts keep a reason phrase with spaces whole; "ICY 200 OK" is accepted
        // with code 200, like "HTTP/1.1 200 OK".
        string[] parts = statusLine.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || (!parts[0].StartsWith("HTTP/", StringComparison.Ordinal) && parts[0] != "ICY") ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int code)) {
            throw new HttpFailure(0, "the server did not answer with HTTP");
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (true) {
            string line = source.ReadLine(ref total, MaxHeaderBytes)
                ?? throw new HttpFailure(code, "the server closed the connection in its headers");
            if (line.Length == 0) {
                return (code, headers);
            }
            int colon = line.IndexOf(':');
            // Lines without a colon, or starting with one, are skipped.
            if (colon > 0) {
                headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
        }
    }
}

internal sealed class BufferedSource : ReadOnlyStream
{
    private readonly Stream _inner;
    private readonly byte[] _buffer = new byte[8 * 1024];
    private int _start;
    private int _end;

    public BufferedSource(Stream inner) { _inner = inner; }

    /// <summary>
    /// Each byte becomes one char, and a CR right before LF is dropped. At end of stream a partial
    /// line is returned, or null if nothing was read.
    /// </summary>
    public string? ReadLine(ref int total, int max)
    {
        var line = new StringBuilder();
        while (true) {
            if (_start == _end && !Fill()) {
                return line.Length > 0 ? line.ToString() : null;
            }
            byte value = _buffer[_start++];
            if (++total > max) {
                throw new HttpFailure(0, "the server's headers are too long");
            }
            if (value == '\n') {
                if (line.Length > 0 && line[line.Length - 1] == '\r') {
                    line.Length -= 1;
                }
                return line.ToString();
            }
            line.Append((char)value);
        }
    }

    public int ReadByteOrEnd() => _start == _end && !Fill() ? -1 : _buffer[_start++];

    /// <summary>
    /// Buffered bytes are served first, possibly fewer than asked; only an empty buffer lets reads
    /// go straight to the inner stream.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count)
    {
        if (count == 0) {
            return 0;
        }
        if (_start < _end) {
            int taken = Math.Min(count, _end - _start);
            Buffer.BlockCopy(_buffer, _start, buffer, offset, taken);
            _start += taken;
            return taken;
        }
        return _inner.Read(buffer, offset, count);
    }

    private bool Fill()
    {
        _start = 0;
        _end = _inner.Read(_buffer, 0, _buffer.Length);
        if (_end > 0) {
            return true;
        }
        _end = 0;
        return false;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) {
            _inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
