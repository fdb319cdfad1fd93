using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Radio.Adapters;

/// <summary>
/// The radio's network access: small text fetches over HttpClient, and raw stream
/// connections with timeouts, through the system proxy and TLS where needed.
/// </summary>
internal sealed class Network : IDisposable
{
    /// <summary>How long a read or write on a stream connection may take.</summary>
    private const int ReadTimeoutMs = 20 * 1000; // 20 seconds * 1000 ms.
    /// <summary>
    /// This limit covers both the TCP connect and the TLS handshake, each timed on its own.
    /// </summary>
    private static readonly TimeSpan ConnectTime = TimeSpan.FromSeconds(10);
    private const int MaxProxyReplyBytes = 8192;
    public const string UserAgent = "SurvivalLog-Radio/0.1.1";

    /// <summary>One client for every small fetch.</summary>
    private readonly HttpClient _http;
    
    public Network()
    {
        _http = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All })
        {
            // This timeout applies only to FetchText. Stream connections use ReadTimeoutMs
            // instead.
            Timeout = TimeSpan.FromSeconds(20)
        };

        _http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
    }

    /// <summary>A small playlist/metadata fetch: the whole body in memory, HTTP/1.1.</summary>
    public Task<string> FetchText(Uri uri, CancellationToken cancel) => _http.GetStringAsync(uri, cancel);

    /// <summary>
    /// A connection to the link's host, through the system proxy's CONNECT tunnel when there
    /// is one, and with TLS for https.
    /// </summary>
    public Stream Connect(Uri uri, CancellationToken cancel)
    {
        Uri? proxy = ProxyFor(uri);
        Stream connection = proxy is null
            ? Open(uri.IdnHost, uri.Port, cancel)
            : OpenThroughProxy(proxy, uri, cancel);

        // Plain http returns the raw or tunnelled connection as it is.
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            return connection;
        }

        try
        {
            return Secure(connection, uri.IdnHost, cancel);
        }
        catch
        {
            // If TLS fails, the connection under it is closed here before the error goes on.
            connection.Dispose();
            throw;
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// What the system's proxy settings say this program should go through.
    /// </summary>
    /// <remarks>
    /// <see cref="HttpClient.DefaultProxy"/> reads them from the environment and the system settings.
    /// </remarks>
    private static Uri? ProxyFor(Uri uri)
    {
        IWebProxy proxy = HttpClient.DefaultProxy;
        // A bypassed host connects directly.
        if (proxy.IsBypassed(uri)) return null;
        Uri? chosen = proxy.GetProxy(uri);
        // A null answer, or the link itself, both mean going direct.
        return chosen is not null && chosen != uri ? chosen : null;
    }

    /// <summary>A connected <see cref="NetworkStream"/>, with the read/write timeouts set.</summary>
    private static Stream Open(string host, int port, CancellationToken cancel)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            limit.CancelAfter(ConnectTime);
            socket.ConnectAsync(host, port, limit.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            socket.Dispose();
            throw new IOException($"{host}:{port} didn't answer in {ConnectTime.TotalSeconds} seconds");
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        // The stream owns the socket, so disposing the stream closes it.
        return new NetworkStream(socket, ownsSocket: true) { ReadTimeout = ReadTimeoutMs, WriteTimeout = ReadTimeoutMs };
    }

    /// <summary>
    /// Asks the proxy to tunnel to <paramref name="target"/>; throws unless it answers with
    /// a 2xx status.
    /// </summary>
    private static Stream OpenThroughProxy(Uri proxy, Uri target, CancellationToken cancel)
    {
        Stream stream = Open(proxy.IdnHost, proxy.Port, cancel);
        try
        {
            // An IPv6 host needs square brackets so its colons aren't read as the port separator.
            string authority = target.HostNameType == UriHostNameType.IPv6
                ? $"[{target.IdnHost}]:{target.Port}"
                : $"{target.IdnHost}:{target.Port}";
            byte[] request = Encoding.ASCII.GetBytes(
                $"CONNECT {authority} HTTP/1.1\r\n" +
                $"Host: {authority}\r\n" +
                $"User-Agent: {UserAgent}\r\n" +
                "\r\n");
            stream.Write(request);

            string status = ReadProxyStatus(stream);
            // In "HTTP/1.1 200 Connection established", index 9 is the first digit of the status.
            // A length of at least 12 guarantees all three digits are there.
            if (!status.StartsWith("HTTP/1.", StringComparison.Ordinal)
                || status.Length < 12
                || status[9] != '2')
            {
                throw new IOException($"The proxy wouldn't connect to {authority}: {status}");
            }

            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The first line of a raw HTTP reply, like <c>"HTTP/1.1 200 Connection established"</c>.
    /// </summary>
    private static string ReadProxyStatus(Stream stream)
    {
        var reply = new StringBuilder();
        var one = new byte[1];
        // Reading one byte at a time leaves anything after the header's end unread, so it stays in
        // the tunnel for TLS or the stream.
        while (reply.Length < MaxProxyReplyBytes)
        {
            if (stream.Read(one, 0, 1) == 0)
            {
                throw new IOException("The proxy closed the connection");
            }
            // Each byte becomes the char of the same value, so any byte value is kept.
            reply.Append((char)one[0]);

            // The header ends at the first blank line. After 8192 bytes without one, whatever was
            // read is used as it stands.
            if (reply.Length >= 4 &&
                reply[^1] == '\n' && reply[^2] == '\r' && reply[^3] == '\n' && reply[^4] == '\r')
            {
                break; // end of the header's section
            }
        }

        string text = reply.ToString();
        int end = text.IndexOf('\r');
        return end < 0 ? text : text[..end];
    }

    /// <summary>
    /// An authenticated client TLS stream over <paramref name="stream"/> for <paramref name="host"/>,
    /// with .NET's default certificate check.
    /// </summary>
    private static Stream Secure(Stream stream, string host, CancellationToken cancel)
    {
        // Disposing the TLS stream also closes the connection under it.
        var secure = new SslStream(stream, leaveInnerStreamOpen: false);
        using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel))
        {
            limit.CancelAfter(ConnectTime);
            try
            {
                // TargetHost is the name the server's certificate must match, and it is also sent
                // to the server during the handshake.
                secure.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, limit.Token)
                    .GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
            {
                throw new IOException($"{host} didn't finish the secure connection in {ConnectTime.TotalSeconds} seconds");
            }
        }

        return secure;
    }
}
