/*
 * Exercises the Radio tab end to end. Messages go in through GameFixture.Page or through a Parts
 * loop. What the screen receives is read back by a Browser that polls Screen from a background
 * task. Parts builds its own RadioSession and RadioLoop with a TextFetcher that answers from
 * Stations, and its Run advances time itself in twenty 50 ms frames. Each test opens a fresh save
 * through Open. Dispose closes the Browser, sends the game away from the screen and deletes the
 * folder, so tests put changed settings back in a finally block or in their last line.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using ExiledToolkit.Web;
using GameCore.HotUpdate;
using Radio.Adapters;
using Radio.Core;

namespace Radio.Tests;

/// <summary>
/// The jobs of the Radio tab, played through the session as Plugin joins it: the page's messages
/// in, and what the record player's screen is sent, printed, saved and played out. Station lists
/// come from a session joined the same way on a stand-in directory, so no test needs the internet.
/// </summary>
[Collection("Game")]
public sealed class SessionTests(GameFixture game) : IDisposable
{
    /// <summary>
    /// Holds the favorites, resume and config files Parts writes, and any music folders a test
    /// makes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("radio-session").FullName;
    /// <summary>
    /// Set by Open, so that Dispose can stop the polling of the last Browser opened.
    /// </summary>
    private Browser? _browser;

    public void Dispose()
    {
        _browser?.Dispose();
        // Leaves the record player's screen, so the next test doesn't find it open.
        game.Do("away");
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void TheScreenGetsTheRadioTabInTheGameLanguageAndAListOnShow()
    {
        var page = Open("tab");
        // The page must be served under the same prefix the fixture sends its messages with.
        Assert.Contains(GameFixture.Prefix, page.Prefixes);
        // noscript makes the session install the page script, whose word table must start with the
        // English words.
        game.Page("noscript");
        string installed = page.Take();
        Assert.Contains("window.__slradioWords={\"tabRecords\":\"Records\"", installed);
        Assert.Contains("window.__slradio = {", installed);
        game.Page("ready", "show");
        game.Do("wait 0.5");
        // Newlines are removed so that one pattern can check that the now call is sent before the
        // list call.
        Assert.Matches("__slradio.now\\(.*__slradio.list\\(", page.Take().Replace("\n", ""));
        // A page that is sent everything again gets the words in the game's language.
        game.Do("lang zh");
        game.Page("ready", "show");
        game.Do("lang en");
        // The page is read after switching back to English, so this shows that the script sent on
        // the last show, while the language was zh, kept the Chinese words.
        Assert.Contains(PageWords.Script(isChinese: true), page.Take());
        // No screen, no page: nothing can be run.
        game.Do("away");
        // With no screen open, Run returns false.
        Assert.False(RecordPlayerScreen.Run("1"));
    }

    [Fact]
    public void ListsComeFromTheNextServerAndSayWhenNoneAnswers()
    {
        var page = Open("lists");
        // Every fetch is answered by Stations, so no network is used.
        var parts = new Parts(_dir, Stations);
        parts.Page("show", "browse|china");
        // Browsing china ends with that tab loaded, no query and no note, since Stations answers a
        // /CN query with a China FM row.
        Assert.Contains("\"tab\":\"china\",\"loading\":false,\"query\":\"\",\"note\":\"\"", parts.Run(page));
        parts.Page("browse|chinese");
        // The chinese list must hold stations fetched for several languages, in this order;
        // Stations names each one after its language tag.
        Assert.Matches("chinese FM.*mandarin FM.*cantonese FM", parts.Run(page));
        // Every fetch fails here, so showing the tab must carry the listFailed note.
        var down = new Parts(_dir, (_, _) => Task.FromException<string>(new HttpRequestException("down")));
        down.Page("show");
        Assert.Contains("\"note\":\"listFailed\"", down.Run(page));
    }

    [Fact]
    public void SearchAsksForANameAndSaysWhenNothingIsFound()
    {
        var page = Open("search");
        var parts = new Parts(_dir, Stations);
        // A search of only an encoded space counts as empty and asks the user to type something.
        parts.Page("search|%20");
        Assert.Contains("\"note\":\"typeToSearch\"", parts.Run(page));
        parts.Page("search|zzz");
        // zzz makes Stations answer an empty array, which the page shows as the noStations note.
        Assert.Contains("\"note\":\"noStations\"", parts.Run(page));
        parts.Page("search|tone");
        Assert.Contains("\"name\":\"tone FM\"", parts.Run(page));
    }

    [Fact]
    public void APastedLinkPlaysAndAnEmptyClipboardOrOtherTextIsToldOff()
    {
        var page = Open("link");
        // After a bare copy command, the paste message is refused with the ClipboardEmpty text.
        Assert.Contains(Texts.ClipboardEmpty.English, game.Do("copy", "page " + GameFixture.Prefix + "paste"));
        // The spaces around the copied link are trimmed before the page gets it back through
        // __slradio.pasted.
        game.Do("copy  http://127.0.0.1:9/live.mp3 ");
        game.Page("paste");
        Assert.Contains("__slradio.pasted(\"http://127.0.0.1:9/live.mp3\")", page.Take());
        Assert.Contains(Texts.NotALink.English, game.Page("url|hello"));
        // A link that parses plays at once. The page is then sent a station whose id is the link
        // with a url: prefix.
        Assert.Contains("switched on", game.Page("url|" + Uri.EscapeDataString("http://127.0.0.1:9/live.mp3")));
        Assert.Contains("\"kind\":\"station\",\"id\":\"url:http://127.0.0.1:9/live.mp3\"", page.Take());
        game.Page("stop");
    }

    [Fact]
    public void StarsAreKeptInTheFileUnlessItCouldNotBeRead()
    {
        var page = Open("stars");
        var parts = new Parts(_dir, Stations);
        parts.Page("show");
        parts.Run(page);
        parts.Page("fav|id-Popular|1", "browse|favorites");
        // Starring and then browsing favorites shows the starred station as the first row, and the
        // favorites file holds its id. Unstarring removes the id from the file straight away.
        Assert.Contains("\"tab\":\"favorites\",\"loading\":false,\"query\":\"\",\"note\":\"\",\"noteArg\":\"\",\"folder\":\"\",\"rows\":[{\"id\":\"id-Popular\"", parts.Run(page));
        Assert.Contains("\"id-Popular\"", File.ReadAllText(parts.Favorites));
        parts.Page("fav|id-Popular|0");
        Assert.DoesNotContain("id-Popular", File.ReadAllText(parts.Favorites));

        // A corrupt favorites file is logged when a session loads. A later star is refused with
        // FavoritesUnreadable, and the unreadable content is left as it was.
        File.WriteAllText(parts.Favorites, "{broken");
        var unread = new Parts(_dir, Stations);
        Assert.Contains("favorites file couldn't be read", string.Join("\n", unread.Log));
        unread.Page("show");
        unread.Run(page);
        unread.Page("fav|id-Popular|1");
        Assert.Contains(JsText.Literal(Texts.FavoritesUnreadable.English), page.Take());
        Assert.Equal("{broken", File.ReadAllText(parts.Favorites));
    }

    [Fact]
    public void TheMusicFolderIsMadeScannedPlayedAndOpened()
    {
        var page = Open("music");
        string folder = Path.Combine(_dir, "songs");
        try
        {
            // The folder doesn't exist yet. Browsing the music tab creates it and sends the
            // noSongsIn note.
            game.Do("set General.MusicFolder " + folder);
            game.Page("show", "browse|music");
            game.Do("wait 0.5");
            Assert.True(Directory.Exists(folder));
            Assert.Contains("\"note\":\"noSongsIn\"", page.Take());
            Directory.CreateDirectory(Path.Combine(folder, "b"));
            File.WriteAllText(Path.Combine(folder, "b", "broken.mp3"), "no song");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "no song");
            // The folder now holds a bad .mp3 in a subfolder, a text file and an upper-case .WAV
            // copy. The scan lists broken then tone, without extensions, and leaves notes.txt out.
            File.Copy(Path.Combine(game.Music, "tone.wav"), Path.Combine(folder, "tone.WAV"));
            game.Page("scan");
            game.Do("wait 0.5");
            Assert.Contains("\"rows\":[\"broken\",\"tone\"]", page.Take());
            // Playing the first row reaches the broken file, which is logged and skipped. Playback
            // goes on to tone, so it sounds after the wait.
            Assert.Contains("Skipped a song that couldn't be played: " + Path.Combine(folder, "b", "broken.mp3"), game.Page("file|0") + game.Do("wait 2"));
            Assert.True(game.IsSounding());
            // The folder message asks the desktop to open the folder's file URI.
            Assert.Contains("the desktop opens " + new Uri(folder).AbsoluteUri, game.Page("folder"));
        }
        finally
        {
            // Stopping and restoring the fixture's music folder run even if a check failed, since
            // later tests play from that folder.
            game.Page("stop");
            game.Do("set General.MusicFolder " + game.Music);
        }
    }

    [Fact]
    public void StopEndsTheSoundAndTheSliderIsKeptInTheVolumeSetting()
    {
        game.PlaySong("volume");
        game.Page("volume|40");
        // The slider value is written through to the Volume entry of the plugin's config file.
        Assert.Contains("Volume = 40", File.ReadAllText(Path.Combine(game.ConfigFolder, "com.dev.survivallog.radio.cfg")));
        Assert.Contains("switched off", game.Page("stop"));
        game.Do("wait 0.5");
        Assert.False(game.IsSounding());
        // Puts the volume back to full for later tests.
        game.Page("volume|100");
    }

    [Fact]
    public void SongsGiveMoraleAsTheyEndUnlessTheSettingIsOff()
    {
        string folder = Path.Combine(_dir, "short");
        Directory.CreateDirectory(folder);
        // Two one-second tones, so at least one song ends inside the 1.5 s wait.
        GameFixture.WriteTone(Path.Combine(folder, "a.wav"), 1);
        GameFixture.WriteTone(Path.Combine(folder, "b.wav"), 1);
        try
        {
            game.Do("set General.MusicFolder " + folder);
            // MoraleGiven is a running count across tests, so it is compared with its value before
            // playing rather than with zero.
            int given = MusicPlaybackTools.MoraleGiven;
            game.PlaySong("morale");
            game.Do("wait 1.5");
            Assert.True(MusicPlaybackTools.MoraleGiven > given);
            game.Do("set Morale.GiveMorale false");
            given = MusicPlaybackTools.MoraleGiven;
            // With GiveMorale off, 2.5 s is enough for more songs to end, yet the count must not
            // move.
            game.Do("wait 2.5");
            Assert.Equal(given, MusicPlaybackTools.MoraleGiven);
        }
        finally
        {
            game.Page("stop");
            game.Do("set Morale.GiveMorale true", "set General.MusicFolder " + game.Music);
        }
    }

    [Fact]
    public void ASettingChangedWhileTheGameRunsIsShownAtOnce()
    {
        var page = Open("settings");
        game.Page("noscript", "ready");
        page.Take();
        game.Do("set General.Volume 30");
        // A change made from the game rather than from the page reaches the page as a volume
        // field, with no further ready or show.
        Assert.Contains("\"volume\":30", page.Take());
        game.Do("set General.Volume 100");
    }

    /// <summary>A new save, its first record player's screen open, and a page showing it.</summary>
    private Browser Open(string save)
    {
        game.Do("load " + save);
        // Opens the screen of the save's first record player, which the Browser created next
        // attaches to.
        game.Do("at " + game.Players[0]);
        return _browser = new Browser();
    }

    /// <summary>
    /// The stand-in directory: the first server is down, the others answer one station named
    /// after the list or the search, or none for "zzz".
    /// </summary>
    private static Task<string> Stations(Uri uri, CancellationToken cancel)
    {
        // Hosts beginning with "all." always fail, so any list a test sees came from another host.
        if (uri.Host.StartsWith("all.", StringComparison.Ordinal))
        {
            throw new HttpRequestException("down");
        }
        string query = Uri.UnescapeDataString(uri.PathAndQuery);
        // The tag is Popular for a topclick query and China for a /CN one. Otherwise it is the
        // word after language= or name=, so a query ending name=tone gives tone.
        string tag = query.Contains("topclick") ? "Popular" : query.Contains("/CN") ? "China" : Regex.Match(query, "(language|name)=(\\w+)").Groups[2].Value;
        // zzz gives an empty JSON array. Any other tag gives one MP3 station whose id, name and
        // link are made from the tag, such as id-tone and "tone FM".
        return Task.FromResult(tag == "zzz" ? "[]"
            : $"[{{\"stationuuid\":\"id-{tag}\",\"name\":\"{tag} FM\",\"url\":\"http://{tag}.test/live\",\"codec\":\"MP3\"}}]");
    }

    /// <summary>
    /// A session with the plug-in's own parts joined as Plugin.Load joins them, on a stand-in
    /// directory, with its files in <paramref name="dir"/>. The screen is open on it.
    /// </summary>
    private sealed class Parts
    {
        private readonly RadioLoop _loop;
        /// <summary>
        /// Game time passed to RadioLoop.Update. It rises by 0.05 every frame and carries on across
        /// every Run of this Parts.
        /// </summary>
        private float _now;

        public Parts(string dir, TextFetcher directory)
        {
            Favorites = Path.Combine(dir, "radio-favorites.json");
            // A ConfigFile in the test folder provides the Volume entry that SavedVolume keeps the
            // slider in.
            var volume = new ConfigFile(Path.Combine(dir, "radio.cfg")).Bind("General", "Volume", 100, "");
            var page = new RadioPage(Log.Add);
            var fmod = new FmodOutput(Log.Add);
            var files = new RadioFiles(Favorites, Path.Combine(dir, "radio-resume.json"));
            var savedVolume = new SavedVolume(volume);
            // Every part logs into the same Log list, which the favorites test searches for the
            // load warning.
            var session = new RadioSession(new GameRadio(Log.Add), page, fmod, new PlaybackMaker(new Network()), files, new RadioBrowser(directory),
                new MusicHold(), new RadioSettings(100, true, dir, true, 3, true), savedVolume.Keep, Log.Add, Log.Add);
            _loop = new RadioLoop(session, page, fmod, files, savedVolume, Log.Add);
            // Joins the session to the screen the game has open. A test must have called Open
            // first, or the missing OpenId throws.
            session.OnScreenOpened(MusicPlayerWindow.Instance.OpenId!.Value);
        }

        public string Favorites { get; }

        public List<string> Log { get; } = new();

        public void Page(params string[] messages)
        {
            foreach (string message in messages)
            {
                // Each message gets the same prefix the game delivers it with.
                _loop.OnPageMessage(GameFixture.Prefix + message);
            }
        }

        /// <summary>A second of frames; what the page was sent meanwhile.</summary>
        public string Run(Browser page)
        {
            // Twenty frames of 0.05 s game time, each with a real 50 ms sleep, so background
            // fetches have wall time to finish before the page output is collected.
            for (int frame = 0; frame < 20; frame++)
            {
                _loop.Update(_now += 0.05f);
                Thread.Sleep(50);
            }
            return page.Take();
        }
    }

    /// <summary>The screen's page as a browser holds it: it loads, then keeps asking for the scripts run in it.</summary>
    private sealed class Browser : IDisposable
    {
        private readonly StringBuilder _scripts = new();
        /// <summary>
        /// Values from Screen.Hello that name this page load in every poll.
        /// </summary>
        private readonly int _page, _load;
        /// <summary>
        /// Volatile because Dispose sets it on the test thread while Poll reads it on a pool
        /// thread.
        /// </summary>
        private volatile bool _isClosed;

        public Browser()
        {
            var hello = JsonDocument.Parse(Screen.Hello()).RootElement;
            _page = hello.GetProperty("page").GetInt32();
            _load = hello.GetProperty("load").GetInt32();
            Prefixes = hello.GetProperty("prefixes").EnumerateArray().Select(prefix => prefix.GetString()!).ToArray();
            // Polling runs in the background, never awaited, until Dispose is called or an answer
            // comes without scripts.
            Task.Run(Poll);
        }

        public string[] Prefixes { get; }

        /// <summary>The scripts run since, one a line, once they stop coming (5 s at most).</summary>
        public string Take()
        {
            var waited = System.Diagnostics.Stopwatch.StartNew();
            // Samples the buffer length every 300 ms and stops once two samples in a row match and
            // are nonzero, that is once scripts stop arriving. If nothing arrives it gives up
            // after about five seconds and returns an empty string.
            for (int length = -1; waited.ElapsedMilliseconds < 5000; Thread.Sleep(300))
            {
                lock (_scripts)
                {
                    if (_scripts.Length > 0 && _scripts.Length == length)
                    {
                        break;
                    }
                    length = _scripts.Length;
                }
            }
            lock (_scripts)
            {
                string taken = _scripts.ToString();
                // Clearing on take means each call returns only the scripts that came after the
                // previous call.
                _scripts.Clear();
                return taken;
            }
        }

        public void Dispose() => _isClosed = true;

        private async Task Poll()
        {
            while (!_isClosed)
            {
                var answer = JsonDocument.Parse(await Screen.Poll(_page, _load, 100)).RootElement;
                // An answer without scripts ends polling for good; anything sent after that is
                // never collected.
                if (!answer.TryGetProperty("scripts", out var scripts))
                {
                    return;
                }
                lock (_scripts)
                {
                    foreach (var script in scripts.EnumerateArray())
                    {
                        _scripts.AppendLine(script.GetString());
                    }
                }
            }
        }
    }
}
