// Stand-in for the ExiledToolkit plug-in's web helpers: script literals and the page's messages.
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
    }
}
