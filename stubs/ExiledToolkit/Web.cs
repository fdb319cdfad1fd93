// Stand-in for the ExiledToolkit plug-in's web helpers: script literals, the page's messages, the
// game's toasts, and the record player's screen. The game shows that screen in a web view; here it
// is a page served on 127.0.0.1 (port SCREEN_PORT, 8765 by default) for a browser, which shows the
// game's Records tab, runs the scripts mods put in, and sends the page's messages back.
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using GameCore.HotUpdate;

[assembly: InternalsVisibleTo("Radio.Tests")]

namespace ExiledToolkit.Web
{
    public static class JsText
    {
        /// <summary>A JavaScript string literal of <paramref name="text"/>.</summary>
        public static string Literal(string text) => System.Text.Json.JsonSerializer.Serialize(text);
    }

    public static class PageInbox
    {
        private static readonly List<(string Prefix, Action<string> Handle)> Listeners = new();
        private static readonly ConcurrentQueue<string> Waiting = new();

        /// <summary>Page messages that start with <paramref name="prefix"/> go to <paramref name="handle"/>.</summary>
        public static void Listen(string prefix, Action<string> handle) => Listeners.Add((prefix, handle));

        /// <summary>Hands a message on to whoever listens for it.</summary>
        public static void Deliver(string message)
        {
            foreach (var (prefix, handle) in Listeners.ToArray())
            {
                if (message.StartsWith(prefix, StringComparison.Ordinal))
                {
                    handle(message);
                }
            }
        }

        /// <summary>Delivers the messages the page sent since, on the game's thread, once a frame.</summary>
        public static void Pump()
        {
            while (Waiting.TryDequeue(out var message))
            {
                Deliver(message);
            }
        }

        /// <summary>A message from the page, from the web server's thread.</summary>
        internal static void Post(string message) => Waiting.Enqueue(message);

        internal static string[] Prefixes => Listeners.ToArray().Select(listener => listener.Prefix).Distinct().ToArray();
    }

    /// <summary>The record player's screen, as mods reach it.</summary>
    public static class RecordPlayerScreen
    {
        private static bool _isTyping;

        /// <summary>Whether the game is in Chinese.</summary>
        public static bool IsChinese => Localization.IsChinese;

        /// <summary>Runs <paramref name="script"/> in the open screen's page; false when no page is open.</summary>
        public static bool Run(string script) => Screen.Run(script);

        /// <summary>While a text field of the page has the keyboard, the game's keys are left alone.</summary>
        public static void SetTyping(bool isTyping)
        {
            if (_isTyping != isTyping)
            {
                _isTyping = isTyping;
                Console.WriteLine(isTyping ? "game: keys go to the screen's text field" : "game: keys go to the game");
            }
        }
    }

    /// <summary>The game's toasts: printed, and shown on the screen's page when one is open.</summary>
    public static class Toasts
    {
        public static void Show(string source, string text, bool isProblem)
        {
            Console.WriteLine($"toast: [{source}] {text}");
            Screen.Run($"window.__screen.toast({JsText.Literal(source)},{JsText.Literal(text)},{(isProblem ? "true" : "false")});");
        }
    }

    /// <summary>
    /// The screen's web server. The page follows the game: every time the screen opens or closes
    /// the page loads again, and only the page of the screen open now runs scripts and sends.
    /// Pages ask for their scripts by long polls, taken in the order they were run.
    /// </summary>
    internal static class Screen
    {
        private const int DefaultPort = 8765;
        private const int PollMilliseconds = 15000;
        /// <summary>How long a page that stopped asking still counts as open.</summary>
        private const int GoneMilliseconds = 3000;

        private static readonly object Lock = new();
        private static readonly List<string> Scripts = new();
        private static readonly ConcurrentQueue<Action> GameCalls = new();
        private static TaskCompletionSource _news = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private static long? _openId;
        /// <summary>Counts the screen's openings and closings; a page of an earlier one loads again.</summary>
        private static int _load;
        /// <summary>The page that shows the open screen, 0 for none.</summary>
        private static int _page, _lastPage;
        private static int _polls;
        private static long _seenAt;

        public static void Start()
        {
            int port = int.TryParse(Environment.GetEnvironmentVariable("SCREEN_PORT"), out int set) ? set : DefaultPort;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            try
            {
                listener.Start();
            }
            catch (HttpListenerException ex)
            {
                Console.WriteLine($"screen: couldn't serve on port {port}: {ex.Message}");
                return;
            }
            Console.WriteLine($"screen: http://127.0.0.1:{port}/");
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        /// <summary>The game's screen opened on a record player, or closed (null).</summary>
        public static void Follow(long? openId)
        {
            lock (Lock)
            {
                _openId = openId;
                _load++;
                _page = 0;
                Scripts.Clear();
                Tell();
            }
        }

        public static bool Run(string script)
        {
            lock (Lock)
            {
                if (!IsPageOpen)
                {
                    return false;
                }
                Scripts.Add(script);
                Tell();
                return true;
            }
        }

        /// <summary>What the page asked of the game, on the game's thread.</summary>
        public static void Pump()
        {
            while (GameCalls.TryDequeue(out var call))
            {
                call();
            }
        }

        private static bool IsPageOpen => _openId is not null && _page != 0 && (_polls > 0 || Environment.TickCount64 - _seenAt < GoneMilliseconds);

        private static void Tell()
        {
            var news = _news;
            _news = new(TaskCreationOptions.RunContinuationsAsynchronously);
            news.SetResult();
        }

        /// <summary>A page loaded: it gets the screen when one is open, and is told what to show.</summary>
        internal static string Hello()
        {
            lock (Lock)
            {
                bool isOpen = _openId is not null;
                _page = isOpen ? ++_lastPage : 0;
                _seenAt = Environment.TickCount64;
                Scripts.Clear();
                bool zh = Localization.IsChinese;
                return JsonSerializer.Serialize(new
                {
                    load = _load,
                    page = _page,
                    title = isOpen ? (zh ? "唱片机 " : "Record player ") + _openId : (zh ? "没有打开唱片机的屏幕。走到一台唱片机前。" : "No record player's screen is open. Step up to a record player in the game."),
                    records = isOpen ? global::Game.World.Records : Array.Empty<string>(),
                    recordsTab = zh ? "唱片" : "Records",
                    prefixes = isOpen ? PageInbox.Prefixes : Array.Empty<string>(),
                });
            }
        }

        /// <summary>The scripts run for the page since its last poll, waiting for some when there are none.</summary>
        internal static async Task<string> Poll(int page, int load, int waitMilliseconds = PollMilliseconds)
        {
            Task news;
            lock (Lock)
            {
                if (Answered(page, load, out string? answer))
                {
                    return answer!;
                }
                _polls++;
                news = _news.Task;
            }
            await Task.WhenAny(news, Task.Delay(waitMilliseconds));
            lock (Lock)
            {
                _polls--;
                return Answered(page, load, out string? answer) ? answer! : "{\"scripts\":[]}";
            }
        }

        private static bool Answered(int page, int load, out string? answer)
        {
            _seenAt = Environment.TickCount64;
            answer = load != _load ? "{\"reload\":true}"
                : page != _page && page != 0 ? "{\"gone\":true}"
                : page != 0 && Scripts.Count > 0 ? JsonSerializer.Serialize(new { scripts = Scripts })
                : null;
            if (page == _page && page != 0)
            {
                Scripts.Clear();
            }
            return answer is not null;
        }

        /// <summary>A message of a page; only the page of the open screen is heard.</summary>
        internal static void Send(int page, string message)
        {
            lock (Lock)
            {
                if (page == 0 || page != _page)
                {
                    return;
                }
            }
            PageInbox.Post(message);
        }

        /// <summary>The Records tab's play button: the game plays the record on the open record player.</summary>
        private static void PlayRecord(int page, string record)
        {
            lock (Lock)
            {
                if (page == 0 || page != _page || _openId is not { } id)
                {
                    return;
                }
                GameCalls.Enqueue(() => global::Game.World.Run($"play {id} {record}"));
            }
        }

        private static async Task Answer(HttpListenerContext context)
        {
            var request = context.Request;
            int Number(string name) => int.TryParse(request.QueryString[name], out int value) ? value : 0;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            string text = "", type = "application/json";
            switch (request.Url!.AbsolutePath)
            {
                case "/": text = Shell; type = "text/html; charset=utf-8"; break;
                case "/hello": text = Hello(); break;
                case "/poll": text = await Poll(Number("page"), Number("load")); break;
                case "/send": Send(Number("page"), body); break;
                case "/record": PlayRecord(Number("page"), body); break;
                default: context.Response.StatusCode = 404; break;
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                context.Response.ContentType = type;
                context.Response.Headers["Cache-Control"] = "no-store";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
            catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
            {
                // The browser went away.
            }
        }

        /// <summary>The page: the screen's frame, the game's Records tab, and the scripts' runner.</summary>
        private const string Shell = """
            <!doctype html><meta charset="utf-8"><title>Record player</title>
            <style>
            body{font:14px sans-serif;background:#23201c;color:#eee;margin:12px}button{margin:2px}button.on{background:#c9a55a}
            #tabs{margin:8px 0}.row{padding:2px 0}.meta{color:#aaa;margin-left:8px}.tag{color:#8c8;margin-left:8px}
            .status.good{color:#8c8}.status.wait{color:#dd8}.status.bad{color:#f88}.now,.folder,.note,.find,.link{margin:6px 0}
            #toasts div{background:#444;padding:4px;margin:2px}#toasts .problem{background:#733}input{width:260px}
            </style>
            <div id="main"><h3 id="head"></h3><div id="tabs"><button id="recordsTab" class="on"></button></div><div id="records"></div></div>
            <div id="toasts"></div>
            <script>
            var page = 0, load = 0, sent = Promise.resolve(), $ = function (id) { return document.getElementById(id); };
            // One message after the other, so the game hears them in the order they were sent.
            window.slmod = { send: function (text) { sent = sent.then(function () { return fetch('/send?page=' + page, { method: 'POST', body: text }); }).catch(function () {}); } };
            window.__screen = { toast: function (source, text, isProblem) {
              var d = document.createElement('div'); d.className = isProblem ? 'problem' : ''; d.textContent = '[' + source + '] ' + text;
              $('toasts').prepend(d); setTimeout(function () { d.remove(); }, 8000); } };
            function poll() {
              fetch('/poll?page=' + page + '&load=' + load).then(function (r) { return r.json(); }).then(function (a) {
                if (a.reload) return location.reload();
                if (a.gone) { $('main').textContent = 'This screen is shown in another window.'; return; }
                (a.scripts || []).forEach(function (s) { try { (0, eval)(s); } catch (e) { console.error(e); } });
                poll();
              }, function () { setTimeout(poll, 1000); });
            }
            fetch('/hello').then(function (r) { return r.json(); }).then(function (h) {
              load = h.load; page = h.page; $('head').textContent = h.title;
              if (!page) { $('tabs').remove(); $('records').remove(); return poll(); }
              $('recordsTab').textContent = h.recordsTab;
              h.records.forEach(function (record) {
                var row = document.createElement('div'), b = document.createElement('button');
                b.textContent = '\u25B6'; b.onclick = function () { fetch('/record?page=' + page, { method: 'POST', body: record }); };
                row.className = 'row'; row.append(b, ' ' + record); $('records').append(row);
              });
              h.prefixes.forEach(function (p) { window.slmod.send(p + 'noscript'); });
              poll();
            });
            </script>
            """;
    }
}
