using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;
using ExiledToolkit.Game;
using ExiledToolkit.Kit;
using ExiledToolkit.Web;
using Radio.Adapters;
using Radio.Core;

namespace Radio {
    /// <summary>
    ///   A radio for the record player. It plays internet radio stations, or the songs in a
    ///   music folder, through the record player.
    /// </summary>
    [BepInPlugin(Guid, "Radio", Version)]
    [BepInDependency(ToolkitGuid, ToolkitVersion)]
    public sealed class Plugin : BasePlugin {
        /// <summary>
        /// Written into the log's start line, so a log sent with a report shows which build wrote
        /// it.
        /// </summary>
        internal const string Version = "0.1.1";
        const string Guid = "com.dev.survivallog.radio";
        const string ToolkitGuid = "com.dev.survivallog.exiledtoolkit";
        const string ToolkitVersion = ">=0.19.0";

        /// <summary>The log the user turns on and reports a problem from.</summary>
        const string LogFileName = "radio.log";
        /// <summary>
        /// Kept in BepInEx's config folder beside the settings, unlike the log, which goes in the
        /// BepInEx root.
        /// </summary>
        const string FavoritesFileName = "radio-favorites.json";
        const string ResumeFileName = "radio-resume.json";

        /// <summary>The default folder the music tab plays from, in the BepInEx folder. Made on first use.</summary>
        const string DefaultMusicFolder = "Radio Music";

        /// <summary>The Radio tab's size on the config page. It is its own tab.</summary>
        const string UiSizeName = "Radio";

        /// <summary>
        /// The order matters. The log comes first because every other part writes through it. The
        /// session is built with the settings as they are now, and the watch below keeps it current
        /// after that. Hooks and the ticker come last, once the session they drive exists.
        /// </summary>
        public override void Load() {
            // Its own tab on ExiledToolkit's config page.
            ModUiSize.Bind(Config, UiSizeName);
            // The range makes BepInEx hold the value to 0..100, so the session never sees a volume
            // outside it.
            ConfigEntry<int> volume = Config.Bind("General", "Volume", 100,
                new ConfigDescription(
                    "How loud the radio plays, from 0 to 100. 100 by default. " +
                    "The game's music volume turns it down on top of this. " +
                    "The slider on the Radio tab changes this setting too.\n" +
                    "收音机的音量，可设为 0 到 100，默认 100。" +
                    "游戏的音乐音量会在此基础上再调低。" +
                    "「收音机」标签页上的滑块也会改这项设置。",
                    new AcceptableValueRange<int>(0, 100), Array.Empty<object>()));
            ConfigEntry<bool> isPlayingWhileExploring = Config.Bind("General", "PlayWhileExploring", true,
                "When true, the radio keeps playing when you go out to explore. " +
                "When false, it stops when you leave home and comes back on when you get home.\n" +
                "设为 true 时，出门探索时收音机继续播放。" +
                "设为 false 时，离家时收音机停止，回家后自动重新播放。");
            // Empty does not mean "no folder". MusicFolderOf turns it into the default folder.
            ConfigEntry<string> musicFolder = Config.Bind("General", "MusicFolder", "",
                "The folder the My music tab plays songs from, subfolders included. " +
                "Leave it empty to use BepInEx\\" + DefaultMusicFolder + ", which is made " +
                "the first time you open My music. It plays mp3, m4a, aac, wma, wav, flac and mp4 files, " +
                "up to 5000 songs.\n" +
                "「我的音乐」标签页播放歌曲的文件夹，包括其中的子文件夹。" +
                "留空则使用 BepInEx\\" + DefaultMusicFolder + "，" +
                "第一次打开「我的音乐」时会自动创建。" +
                "支持 mp3、m4a、aac、wma、wav、flac 和 mp4 文件，" +
                "最多 5000 首。");
            ConfigEntry<bool> isResumingOnLoad = Config.Bind("General", "ResumeOnLoad", true,
                "When true, loading a save plays the station or song that was playing when you " +
                "last left that save, on the same record player. When false, the radio is off " +
                "after every load, the way records are.\n" +
                "设为 true 时，载入存档后会在同一台唱片机上接着播放上次离开该存档时正在播放的电台或歌曲。" +
                "设为 false 时，每次载入后收音机都是关着的，和唱片一样。");
            ConfigEntry<bool> isGivingMorale = Config.Bind("Morale", "GiveMorale", true,
                "When true, listening to the radio at home gives morale the way a record does. " +
                "A song from your music folder gives it when it plays to the end, and a station " +
                "gives it after StreamMoraleMinutes of listening. Records only give morale once " +
                "a day, and the radio counts toward that same once a day.\n" +
                "设为 true 时，在家听收音机会像听唱片一样提升心态。" +
                "音乐文件夹里的歌完整播放后提升，电台在收听 StreamMoraleMinutes 分钟后提升。" +
                "唱片每天只提升一次心态，收音机和唱片共用这一次。");
            // A double, so fractions of a minute are allowed. The range keeps it from 1 to 60.
            ConfigEntry<double> streamMoraleMinutes = Config.Bind("Morale", "StreamMoraleMinutes", 3d,
                new ConfigDescription(
                    "How many minutes you listen to a station before it gives the morale of one record " +
                    "played to the end. You can set it from 1 to 60. " +
                    "3 by default.\n" +
                    "收听电台多少分钟后，提升相当于完整播放一张唱片的心态。" +
                    "可设为 1 到 60，" +
                    "默认 3。",
                    new AcceptableValueRange<double>(1d, 60d), Array.Empty<object>()));
            ConfigEntry<bool> logToFile = Config.Bind("Diagnostics", "LogToFile", false,
                new ConfigDescription(
                    "When true, what Radio does is also written to BepInEx\\" + LogFileName + ", " +
                    "which is kept between game starts. Turn it on when reporting a problem.\n" +
                    "设为 true 时，收音机模组的操作也会写入 BepInEx\\" + LogFileName + "，" +
                    "该文件在重启游戏后保留。报告问题时再打开。",
                    null, "ModManager.Advanced"));

            ModLog log = new(Log, LogFileName);
            // Watched apart from the settings below, so turning the file on or off never sends new
            // settings to the session.
            LiveSettings.Watch(logToFile, isOn => log.IsFileOn = isOn);

            Network network = new();
            FmodOutput fmod = new(log.Write);
            RadioPage radioPage = new(log.Write);
            RadioFiles files = new(Path.Combine(Paths.ConfigPath, FavoritesFileName), Path.Combine(Paths.ConfigPath, ResumeFileName));
            SavedVolume savedVolume = new(volume);
            MusicHold holdMusic = new();
            // savedVolume.Keep lets the session write the volume back into the setting, which is
            // how the Radio tab's slider changes it.
            RadioSession session = new(new GameRadio(log.Write), radioPage, fmod, new PlaybackMaker(network), files, new RadioBrowser(new TextFetcher(network.FetchText)), holdMusic, CurrentSettings(),
                savedVolume.Keep, log.Write, log.WriteFileOnly);
            log.Write("===== Radio " + Version + " started");

            // The settings page calls this the moment the player changes one, so a change
            // takes effect right away.
            LiveSettings.Watch(() => {
                // All six values are read again even when only one changed, so the session always
                // gets a whole, consistent set.
                RadioSettings changed = CurrentSettings();
                session.UseSettings(changed);
                log.WriteFileOnly(
                    "volume " + changed.Volume +
                    ", play while exploring " + changed.PlayWhileExploring +
                    ", music folder " + changed.MusicFolder +
                    ", morale " + changed.GiveMorale + " every " + changed.StreamMoraleMinutes + " min" +
                    ", resume on load " + changed.ResumeOnLoad);
            }, volume, isPlayingWhileExploring, musicFolder, isResumingOnLoad, isGivingMorale, streamMoraleMinutes);

            // The patches are made under this plugin's own id.
            PatchKit patches = new(new(Guid), log.Write);
            RadioHooks.Install(patches, session, holdMusic);

            RadioLoop loop = new(session, radioPage, fmod, files, savedVolume, log.Write);
            // Only page messages that start with this prefix reach the loop.
            PageInbox.Listen("slmod|radio|", loop.OnPageMessage);
            // Set before the component is added, so the ticker has its loop from its first frame.
            RadioTicker.Loop = loop;
            AddComponent<RadioTicker>();

            // The settings as the configuration file holds them now. One definition, so the
            // first read and the live updates cannot disagree about what a value means.
            RadioSettings CurrentSettings() {
                return new RadioSettings(volume.Value, isPlayingWhileExploring.Value, MusicFolderOf(musicFolder.Value), isGivingMorale.Value, streamMoraleMinutes.Value, isResumingOnLoad.Value);
            }
        }

        /// <summary>
        ///   What the music folder setting means: the BepInEx\Radio Music folder when it is
        ///   left empty, otherwise the path as written, with surrounding quotes - the shape a
        ///   path copied from Explorer comes in - taken off and environment variables like %USERPROFILE%
        ///   expanded.
        /// </summary>
        static string MusicFolderOf(string setting) {
            // Whitespace comes off before the quotes, so `  "C:\Music" ` becomes C:\Music. Spaces
            // inside the quotes are kept.
            string result = setting.Trim().Trim('"');
            // Variables are only expanded in a path that was written. The default folder is not
            // created here.
            return result.Length == 0 ? Path.Combine(Paths.BepInExRootPath, DefaultMusicFolder) : Environment.ExpandEnvironmentVariables(result);
        }

    }
}
