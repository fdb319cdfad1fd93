// Stand-in for the internet (Radio Browser and radio stations) for local runs.
// Usage: Web [--port 8118] [--dir FOLDER] [--first-server-down | --all-servers-down]
using System.Net;
using System.Net.Sockets;
using Web;

int port = 8118;
string dir = Path.Combine(Path.GetTempPath(), "radio-web");
int serversDown = 0; // how many of the Radio Browser servers, in the plug-in's order, don't answer
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port" when i + 1 < args.Length: port = int.Parse(args[++i]); break;
        case "--dir" when i + 1 < args.Length: dir = Path.GetFullPath(args[++i]); break;
        case "--first-server-down": serversDown = 1; break;
        case "--all-servers-down": serversDown = Api.Hosts.Length; break;
        default:
            Console.Error.WriteLine("usage: Web [--port 8118] [--dir FOLDER] [--first-server-down | --all-servers-down]");
            return 2;
    }
}

Directory.CreateDirectory(dir);
var authority = new Authority(dir);
var media = new Media(Path.Combine(dir, "media"));
string data = Path.Combine(AppContext.BaseDirectory, "stations.json");
var proxy = new Proxy(authority, new Sites(new Api(File.ReadAllText(data)), media), serversDown);

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"web stand-in: proxy http://127.0.0.1:{port}, CA {authority.PemPath}");
foreach (string host in Api.Hosts.Take(serversDown))
{
    Console.WriteLine($"web stand-in: {host} is down");
}
while (true)
{
    TcpClient client = await listener.AcceptTcpClientAsync();
    _ = proxy.Serve(client);
}
