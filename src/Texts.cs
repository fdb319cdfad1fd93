/*
 * Holds the radio's texts as Phrase values, each pairing an English text with a Chinese one and
 * grouped by where they appear. For maps a Trouble value to the phrase shown for it. Texts with
 * {0} or {1} are format strings whose arguments are positional, so a translation may put them in
 * another order. Page lists the window's texts by key, and several of its entries reuse the static
 * fields so both places show the same wording.
 */
using System;
using System.Collections.Generic;
using Phrase = ExiledToolkit.Kit.Phrase;

namespace Radio {

    public static class Texts {
        /// <summary>
        /// Log file path that the error texts quote, telling the user where details are written.
        /// </summary>
        private const string Log = "BepInEx/LogOutput.log";

        /// <summary>
        /// Any Trouble value not listed here falls back to CannotConnect.
        /// </summary>
        public static Phrase For(Trouble why) => why switch {
            Trouble.NotAStream => NotAStream,
            Trouble.Unsupported => Unsupported,
            Trouble.Refused => Refused,
            Trouble.NoSongs => NoSongs,
            _ => CannotConnect
        };

        // widget menus
        public static readonly Phrase ToastSource = new Phrase("Radio", "收音机");
        public static readonly Phrase NoGame = new Phrase("Load a game first.", "请先载入游戏。");
        public static readonly Phrase NoPower = new Phrase("The radio needs power, like a record.", "收音机和唱片一样需要电。");
        public static readonly Phrase PowerCut = new Phrase("The power went out, so the radio stopped.", "停电了，收音机已停止。");
        public static readonly Phrase PlayerGone = new Phrase("The record player is gone, so the radio stopped.", "唱片机不见了，收音机已停止。");
        public static readonly Phrase NotALink = new Phrase("That isn't a web link. Stream links start with http:// or https://.", "这不是网址。电台链接以 http:// 或 https:// 开头。");
        public static readonly Phrase ClipboardEmpty = new Phrase("There is no text to paste.", "剪贴板里没有文字。");
        public static readonly Phrase FolderFailed = new Phrase("Couldn't open the music folder: {0}", "无法打开音乐文件夹：{0}");
        /// <summary>
        /// Both languages build the path from Log, so changing the log location means changing one
        /// constant.
        /// </summary>
        public static readonly Phrase FavoritesUnreadable = new Phrase(
            "Your favorites file couldn't be read, so stars won't be saved. See " + Log + ".",
            "无法读取收藏文件，收藏不会被保存。详见 " + Log + "。");

        // radio
        public static readonly Phrase Failed = new Phrase("Radio failed, see " + Log + ".", "收音机出错，详见 " + Log + "。");
        /// <summary>
        /// Joins {0} and {1} with a colon; the Chinese text uses the full-width colon.
        /// </summary>
        public static readonly Phrase StoppedBecause = new Phrase("{0}: {1}", "{0}：{1}");

        // radio ring
        public static readonly Phrase Connecting = new Phrase("Connecting...", "正在连接...");
        /// <summary>
        /// Also used by Page under the playing key.
        /// </summary>
        public static readonly Phrase Playing = new Phrase("Playing", "正在播放");
        public static readonly Phrase Buffering = new Phrase("Waiting for the signal...", "等待信号...");
        /// <summary>
        /// {0} is the number of seconds until the retry.
        /// </summary>
        public static readonly Phrase Retrying = new Phrase("Lost the signal. Trying again in {0} seconds.", "信号中断，{0} 秒后重试。");
        public static readonly Phrase CannotConnect = new Phrase("Can't connect to this station.", "无法连接这个电台。");
        public static readonly Phrase NotAStream = new Phrase("This link isn't a radio stream.", "这个链接不是电台。");
        /// <summary>
        /// {0} is the name of the format the station sends.
        /// </summary>
        public static readonly Phrase Unsupported = new Phrase("This station sends {0}, which the radio can't play.", "这个电台的格式是 {0}，收音机无法播放。");
        /// <summary>
        /// {0} goes inside parentheses after the sentence in both languages.
        /// </summary>
        public static readonly Phrase Refused = new Phrase("The station won't play right now ({0}).", "这个电台现在无法播放（{0}）。");
        /// <summary>
        /// Covers the case where no song in the folder can be played, not an empty folder, which
        /// noSongsIn in Page covers.
        /// </summary>
        public static readonly Phrase NoSongs = new Phrase("None of the songs in the music folder could be played.", "音乐文件夹里的歌都无法播放。");
        public static readonly Phrase Ended = new Phrase("The recording ended.", "录音已播完。");
        public static readonly Phrase Away = new Phrase("Paused while you're away from home.", "离家时暂停。");

        // window
        public static readonly Phrase MyMusic = new Phrase("My music", "我的音乐");
        /// <summary>
        /// A list of pairs rather than a dictionary, so nothing checks that keys are unique.
        /// songsIn shows why placeholders are positional: the Chinese text puts {1} before {0}.
        /// Entries from connecting to away reuse the fields above so the window and the ring stay
        /// in step.
        /// </summary>
        public static readonly IReadOnlyList<(string key, Phrase value)> Page = new (string, Phrase)[] {
            ("tabRecords", new Phrase("Records", "唱片")),
            ("tabRadio", new Phrase("Radio", "收音机")),
            ("popular", new Phrase("Popular", "热门")),
            ("china", new Phrase("China", "中国")),
            ("chinese", new Phrase("Chinese", "中文")),
            ("favorites", new Phrase("Favorites", "收藏")),
            ("music", MyMusic),
            ("search", new Phrase("Search", "搜索")),
            ("searchHint", new Phrase("Station name", "电台名称")),
            ("linkHint", new Phrase("Stream link", "电台链接")),
            ("paste", new Phrase("Paste", "粘贴")),
            ("play", new Phrase("Play", "播放")),
            ("stop", new Phrase("Stop", "停止")),
            ("next", new Phrase("Next", "下一首")),
            ("volume", new Phrase("Volume", "音量")),
            ("off", new Phrase("The radio is off.", "收音机已关闭。")),
            ("star", new Phrase("Add to favorites", "加入收藏")),
            ("unstar", new Phrase("Remove from favorites", "取消收藏")),
            ("playingTag", new Phrase("Playing", "正在播放")),
            ("radioHere", new Phrase("The radio is playing on this record player.", "这台唱片机正在播放收音机。")),
            ("elsewhere", new Phrase("Playing on another record player. Pick a station to play it here.", "正在另一台唱片机上播放。选一个电台就能在这里播放。")),
            ("loading", new Phrase("Loading...", "加载中...")),
            ("listFailed", new Phrase("Couldn't load the station list. Check your internet connection and try again.", "无法加载电台列表。请检查网络后重试。")),
            ("noStations", new Phrase("No stations found.", "没有找到电台。")),
            ("typeToSearch", new Phrase("Type a station name and press Search.", "输入电台名称后点击「搜索」。")),
            ("noFavorites", new Phrase("Press the star next to a station to keep it here.", "点击电台旁的星标，就能在这里找到它。")),
            ("scanning", new Phrase("Looking for songs...", "正在查找歌曲...")),
            ("noSongsIn", new Phrase("No songs in {0}. Put MP3, M4A, AAC, WMA, WAV or FLAC files there, then press Scan again.", "{0} 里没有歌曲。放入 MP3、M4A、AAC、WMA、WAV 或 FLAC 文件后点击「重新查找」。")),
            ("songsIn", new Phrase("{0} songs in {1}", "{1} 里有 {0} 首歌")),
            ("openFolder", new Phrase("Open folder", "打开文件夹")),
            ("scanAgain", new Phrase("Scan again", "重新查找")),
            ("connecting", Connecting),
            ("playing", Playing),
            ("buffering", Buffering),
            ("retrying", Retrying),
            ("cannotConnect", CannotConnect),
            ("notAStream", NotAStream),
            ("unsupported", Unsupported),
            ("refused", Refused),
            ("noSongs", NoSongs),
            ("ended", Ended),
            ("away", Away),
        };
    }
}
