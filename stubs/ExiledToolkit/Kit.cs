// Stand-in for the ExiledToolkit plug-in's kit: phrases in the game's two languages, the mod
// log, settings watched while the game runs, and the size of a mod's tab on the config page.
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ExiledToolkit.Kit
{
    /// <summary>A text in English and Chinese; {0}, {1} are filled in when it is said.</summary>
    public sealed class Phrase(string english, string chinese)
    {
        public string English { get; } = english;
        public string Chinese { get; } = chinese;

        public string Pick(bool isChinese) => isChinese ? Chinese : English;

        public string Say(bool isChinese, params object[] args) =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture, Pick(isChinese), args);
    }

    /// <summary>
    /// A mod's log: every line goes to BepInEx's log, and while the file is on, also to
    /// BepInEx/&lt;file&gt;.
    /// </summary>
    public sealed class ModLog(ManualLogSource log, string fileName)
    {
        private readonly object _lock = new();

        public bool IsFileOn { get; set; }

        public void Write(string text)
        {
            log.LogInfo(text);
            WriteFileOnly(text);
        }

        public void WriteFileOnly(string text)
        {
            if (!IsFileOn)
            {
                return;
            }
            lock (_lock)
            {
                File.AppendAllText(Path.Combine(BepInEx.Paths.BepInExRootPath, fileName),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
            }
        }
    }

    /// <summary>Settings changed on the config page, handed on while the game runs.</summary>
    public static class LiveSettings
    {
        /// <summary>Calls <paramref name="use"/> with the value now and after every change.</summary>
        public static void Watch(ConfigEntry<bool> entry, Action<bool> use)
        {
            use(entry.Value);
            entry.SettingChanged += (_, _) => use(entry.Value);
        }

        /// <summary>Calls <paramref name="changed"/> after any of the entries changed.</summary>
        public static void Watch(Action changed, params ConfigEntryBase[] entries)
        {
            foreach (var file in entries.Select(entry => entry.ConfigFile).Distinct())
            {
                file.SettingChanged += (_, args) =>
                {
                    if (entries.Contains(args.ChangedSetting))
                    {
                        changed();
                    }
                };
            }
        }
    }
}

namespace ExiledToolkit
{
    /// <summary>The size of a mod's tab on the toolkit's config page.</summary>
    public static class ModUiSize
    {
        public static readonly Dictionary<string, ConfigFile> Tabs = new();

        public static void Bind(ConfigFile config, string name) => Tabs[name] = config;
    }
}
