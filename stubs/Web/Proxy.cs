// Stand-in for the internet (Radio Browser and radio stations) for local runs:
// the HTTP proxy. It answers CONNECT (ending TLS itself) and absolute-form GET, and hands each
// request to the site its Host header names.
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace Web;

internal sealed record Request(string Method, string Host, string Path, string Query, Dictionary<string, string> Headers);

/// <summary>How a reply's body ends: Content-Length, chunked, or by closing the connection.</summary>
internal enum Framing { Length, Chunked, Close }

internal sealed class Reply
{
    public int Status = 200;
    public string Type = "text/plain; charset=utf-8";
    public byte[] Body = Array.Empty<byte>();
    public Framing Framing = Framing.Length;
    /// <summary>An endless body (a live station), written until the listener leaves.</summary>
    public Func<Stream, Task>? Live;
    public List<string> Headers = new();

    public static Reply Text(int status, string type, string text, Framing framing = Framing.Length) =>
        new() { Status = status, Type = type, Body = Encoding.UTF8.GetBytes(text), Framing = framing };

    public static Reply Bytes(string type, byte[] body) => new() { Type = type, Body = body };

    public static Reply Of(int status) => Text(status, "text/plain; charset=utf-8", Reason(status) + "\n");

    public static string Reason(int status) => status switch
    {
        200 => "OK",
        206 => "Partial Content",
        302 => "Found",
        400 => "Bad Request",
        403 => "Forbidden",
        404 => "Not Found",
        405 => "Method Not Allowed",
        502 => "Bad Gateway",
        503 => "Service Unavailable",
        504 => "Gateway Timeout",
        _ => "Status",
    };
}

internal sealed class Proxy
{
    private const int MaxHead = 16 * 1024;
    private readonly Authority _authority;
    private readonly Sites _sites;
    private readonly int _serversDown;

    public Proxy(Authority authority, Sites sites, int serversDown)
    {
        _authority = authority;
        _sites = sites;
        _serversDown = serversDown;
    }

    /// <summary>One client connection: one CONNECT tunnel or one plain request, then closed.</summary>
    public async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                Stream stream = client.GetStream();
                var head = await ReadHead(stream);
                if (head is null)
                {
                    return;
                }
                var (method, target, headers) = head.Value;
                if (method == "CONNECT")
                {
                    int colon = target.LastIndexOf(':');
                    string host = colon > 0 ? target[..colon].Trim('[', ']') : target;
                    if (!await Reachable(stream, method, target, host))
                    {
                        return;
                    }
                    await Send(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                    // A TLS client speaks first with a handshake record (0x16); plain HTTP with a verb.
                    byte[] first = new byte[1];
                    if (await client.Client.ReceiveAsync(first, SocketFlags.Peek) == 0)
                    {
                        return;
                    }
                    if (first[0] == 0x16)
                    {
                        var tls = new SslStream(stream, false);
                        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                        {
                            ServerCertificate = _authority.For(host),
                        });
                        stream = tls;
                    }
                    var inner = await ReadHead(stream);
                    if (inner is not null)
                    {
                        var (innerMethod, path, innerHeaders) = inner.Value;
                        await Answer(stream, innerMethod, HostOf(innerHeaders, host), path, innerHeaders);
                    }
                    await stream.DisposeAsync();
                }
                else if (Uri.TryCreate(target, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttp)
                {
                    if (await Reachable(stream, method, target, uri.Host))
                    {
                        await Answer(stream, method, uri.Host, uri.PathAndQuery, headers);
                    }
                }
                else
                {
                    Log(method, target, 400);
                    await Write(stream, "GET", Reply.Of(400));
                }
            }
            catch (Exception e) when (e is IOException or SocketException or AuthenticationException or ObjectDisposedException)
            {
                // The listener left; nothing more to do.
            }
            catch (Exception e)
            {
                Console.WriteLine($"web: error {e.GetType().Name}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// False (after answering as a proxy would) when the host cannot be reached: the dead station
    /// times out, directory servers switched off and unknown hosts fail.
    /// </summary>
    private async Task<bool> Reachable(Stream stream, string method, string target, string host)
    {
        int status = 0;
        if (host.Equals(Sites.DeadHost, StringComparison.OrdinalIgnoreCase))
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            status = 504;
        }
        else if (Api.Hosts.Take(_serversDown).Contains(host, StringComparer.OrdinalIgnoreCase))
        {
            status = 503;
        }
        else if (!_sites.Knows(host))
        {
            status = 502;
        }
        if (status == 0)
        {
            return true;
        }
        Log(method, target, status);
        await Write(stream, "GET", Reply.Of(status));
        return false;
    }

    private async Task Answer(Stream stream, string method, string host, string target, Dictionary<string, string> headers)
    {
        int question = target.IndexOf('?');
        string path = question < 0 ? target : target[..question];
        string query = question < 0 ? "" : target[(question + 1)..];
        // Anything but GET and HEAD gets 405, so Radio Browser requests that carry their
        // parameters in a POST body fail here, though the real API takes them.
        Reply reply = method is "GET" or "HEAD"
            ? _sites.Answer(new Request(method, host, path, query, headers))
            : Reply.Of(405);
        if (reply.Status == 200 && reply.Live is null && reply.Framing == Framing.Length
            && headers.TryGetValue("Range", out string? range))
        {
            Slice(reply, range);
        }
        Log(method, host + target, reply.Status);
        await Write(stream, method, reply);
    }

    /// <summary>A "bytes=FROM-[TO]" range of a whole body becomes a 206 with just that part.</summary>
    private static void Slice(Reply reply, string range)
    {
        string[] ends = range.StartsWith("bytes=", StringComparison.Ordinal) ? range[6..].Split('-') : Array.Empty<string>();
        int length = reply.Body.Length;
        // A start at or past the end of the body leaves the whole body with status 200, where RFC
        // 7233 has a server answer 416 when no range can be met. A suffix range such as bytes=-500
        // is not served either.
        if (ends.Length != 2 || !int.TryParse(ends[0], out int from) || from >= length)
        {
            return;
        }
        int to = int.TryParse(ends[1], out int last) ? Math.Min(last, length - 1) : length - 1;
        if (to < from)
        {
            return;
        }
        reply.Status = 206;
        reply.Body = reply.Body[from..(to + 1)];
        reply.Headers.Add($"Content-Range: bytes {from}-{to}/{length}");
    }

    private static async Task Write(Stream stream, string method, Reply reply)
    {
        var head = new StringBuilder($"HTTP/1.1 {reply.Status} {Reply.Reason(reply.Status)}\r\n");
        head.Append("Content-Type: ").Append(reply.Type).Append("\r\n");
        if (reply.Live is null && reply.Framing == Framing.Length)
        {
            head.Append("Content-Length: ").Append(reply.Body.Length).Append("\r\n");
        }
        else if (reply.Live is null && reply.Framing == Framing.Chunked)
        {
            head.Append("Transfer-Encoding: chunked\r\n");
        }
        foreach (string line in reply.Headers)
        {
            head.Append(line).Append("\r\n");
        }
        // HTTP/1.1 keeps connections open by default, but every reply here closes its connection
        // after one request, inside a CONNECT tunnel too, so a client must reconnect for the next
        // request.
        head.Append("Connection: close\r\n\r\n");
        await Send(stream, head.ToString());
        if (method == "HEAD")
        {
            return;
        }
        if (reply.Live is not null)
        {
            await reply.Live(stream);
        }
        else if (reply.Framing == Framing.Chunked)
        {
            // Small chunks, so a reader really has to join them.
            for (int at = 0; at < reply.Body.Length; at += 100)
            {
                int size = Math.Min(100, reply.Body.Length - at);
                await Send(stream, size.ToString("x") + "\r\n");
                await stream.WriteAsync(reply.Body.AsMemory(at, size));
                await Send(stream, "\r\n");
            }
            await Send(stream, "0\r\n\r\n");
        }
        else
        {
            await stream.WriteAsync(reply.Body);
        }
        await stream.FlushAsync();
    }

    /// <summary>The request line and headers, read a byte at a time so nothing after them is taken.</summary>
    private static async Task<(string Method, string Target, Dictionary<string, string> Headers)?> ReadHead(Stream stream)
    {
        var text = new StringBuilder();
        byte[] one = new byte[1];
        // Each byte is read as one Latin-1 character. A head that reaches 16 KiB without its blank
        // line is cut there and parsed as it stands, not refused with 431 as RFC 6585 provides.
        while (!text.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal) && text.Length < MaxHead)
        {
            if (await stream.ReadAsync(one) == 0)
            {
                return null;
            }
            text.Append((char)one[0]);
        }
        string[] lines = text.ToString().Split("\r\n");
        string[] parts = lines[0].Split(' ');
        if (parts.Length < 3)
        {
            return null;
        }
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon > 0)
            {
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }
        return (parts[0], parts[1], headers);
    }

    private static string HostOf(Dictionary<string, string> headers, string fallback)
    {
        if (!headers.TryGetValue("Host", out string? host) || host.Length == 0)
        {
            return fallback;
        }
        int colon = host.LastIndexOf(':');
        return colon > 0 && !host.EndsWith(']') ? host[..colon] : host;
    }

    private static Task Send(Stream stream, string text) => stream.WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();

    private static void Log(string method, string what, int status) =>
        Console.WriteLine($"web: {method} {what} -> {status}");
}
