using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ExiledToolkit.Kit;

namespace Radio.Core
{
    /// <summary>
    /// Plays stations and the music folder on a record player, and keeps the
    /// stations page up to date.
    /// </summary>
    public sealed partial class RadioSession
    {
        /// <summary>What is playing: a station or the music folder.</summary>
        private abstract record Source
        {
            /// <summary>
            /// The private constructor means only the two nested records can derive, so a switch
            /// over OfStation and OfFolder covers every source.
            /// </summary>
            private Source()
            {
            }

            /// <summary>A station.</summary>
            public sealed record OfStation(Station Station) : Source;

            /// <summary>
            /// The song at <c>First</c> and the ones after it in the order of
            /// <c>Music.Paths</c>.
            /// </summary>
            public sealed record OfFolder(MusicList Music, int First) : Source;
        }

        /// <summary>A station list and its rows for the page.</summary>
        private sealed record LoadedRows(IReadOnlyList<Station> Stations, string Json);

        private const float CheckSeconds = 0.25f;
        /// <summary>
        /// long.MinValue marks that no record player is meant.
        /// </summary>
        public const long NoPlayer = long.MinValue;
        public const int MaxPasteLength = 2048;

        /// <summary>How long the link lookup is given. Past it the station plays from
        /// the link the list has, instead of waiting on a server that does not answer.</summary>
        private static readonly TimeSpan ResolveTime = TimeSpan.FromSeconds(4);

        private readonly IRadioGame _game;
        private readonly IRadioPage _page;
        private readonly IAudioOut _audio;
        private readonly IPlaybackMaker _maker;
        private readonly IRadioFiles _files;
        private readonly RadioBrowser _browser;
        private readonly MusicHold _hold;
        private readonly Action<int> _keepVolume;
        private readonly Action<string> _log;
        private readonly Action<string> _detail;

        private readonly MoraleClock _morale = new();
        private readonly Favorites _favorites;
        private readonly bool _canSaveFavorites;
        private readonly ResumeList _resumes;
        private readonly Queue<PlayerEvent.SongStarts> _songStarts = new();

        private RadioSettings _settings;
        private float _nextCheckAt;

        private Source? _source;
        private long _playerId = NoPlayer;
        private IPlayback? _playback;
        private bool _isSuspended;
        private bool _isSwitchedOn;
        private bool _isAtHome = true;

        private Task<Uri?>? _resolving;
        private Station? _resolvingStation;
        private CancellationTokenSource? _resolveCancel;

        private bool _hasSound;
        private bool _isEnding;
        private bool _hasSongStarted;
        private int _song = -1;
        private string _title = "";
        private StatusLine _status = StatusLine.None;

        // The game's save the radio is for, and what to put back once its record
        // players are loaded.
        private string? _saveKey;
        private Func<long, long?>? _loadIds;
        private ResumePoint? _waitingSong;

        // Whether a record player's screen is open, which one, and the list the
        // page shows.
        private bool _isScreenOpen;
        private long _screenPlayerId = NoPlayer;
        private ListView _list = new(Tab.Popular, false, "", "", "", "", ListView.NoRows);
        private bool _hasList;
        private Task<LoadedRows>? _listTask;
        private CancellationTokenSource? _listCancel;
        private IReadOnlyList<Station> _rows = Array.Empty<Station>();

        private MusicList? _music;
        private Task<MusicList>? _scanTask;
        private CancellationTokenSource? _scanCancel;

        private int _favoritesVersion;
        private int _sentFavoritesVersion = -1;
        private bool _hasWarnedFavorites;
        private NowView? _sentNow;
        private ListView? _sentList;

        public RadioSession(
            IRadioGame game,
            IRadioPage page,
            IAudioOut audio,
            IPlaybackMaker maker,
            IRadioFiles files,
            RadioBrowser browser,
            MusicHold hold,
            RadioSettings settings,
            Action<int> keepVolume,
            Action<string> log,
            Action<string> detail)
        {
            _game = game;
            _page = page;
            _audio = audio;
            _maker = maker;
            _files = files;
            _browser = browser;
            _hold = hold;
            _settings = settings;
            _keepVolume = keepVolume;
            _log = log;
            _detail = detail;

            _favorites = Favorites.Parse(files.LoadFavorites(), out _canSaveFavorites);
            _resumes = ResumeList.Parse(files.LoadResume());
            if (!_canSaveFavorites)
            {
                log("The favorites file couldn't be read. It is left as it is, and stars won't be saved until it is fixed or deleted.");
            }
            // The stored volume is applied at once, before anything plays.
            audio.SetVolume(VolumeOf(settings.Volume));
        }

        /// <summary>Whether a record player is playing.</summary>
        public bool IsOn => _source is not null;

        /// <summary>
        /// Whether the session must keep being asked about something.
        /// <see cref="Update"/> does nothing otherwise.
        /// </summary>
        private bool IsBusy => _playback is not null || _resolving is not null
            || _listTask is not null || _scanTask is not null;

        /// <summary>Whether what is playing grants morale (the setting allows it and the record player is switched on).</summary>
        private bool IsCountingMorale => _settings.GiveMorale && _isSwitchedOn;

        /// <summary>Changes volume, exploring behaviour and the music folder.</summary>
        public void UseSettings(RadioSettings settings)
        {
            var previous = _settings;
            _settings = settings;
            // Only the settings that changed take effect. A new folder throws away the scanned
            // list and any song waiting to resume.
            if (previous.Volume != settings.Volume)
            {
                _audio.SetVolume(VolumeOf(settings.Volume));
            }
            if (previous.PlayWhileExploring != settings.PlayWhileExploring)
            {
                FollowExploringSetting();
            }
            if (previous.MusicFolder != settings.MusicFolder)
            {
                ForgetMusic();
            }
            Send();
        }

        /// <summary>Runs a click or a paste from the stations window.</summary>
        public void Handle(PageCommand command)
        {
            switch (command)
            {
                case PageCommand.Ready:
                    // A new page has to be sent everything again.
                    _page.ForgetWords();
                    ForgetSent();
                    break;
                case PageCommand.NoScript:
                    _page.Install();
                    break;
                case PageCommand.Note note:
                    _detail("page: " + note.Text);
                    break;

                case PageCommand.Focus focus:
                    _page.SetTyping(focus.IsTyping);
                    break;
                case PageCommand.Show:
                    ForgetSent();
                    // The first time the window opens, the default tab follows the page's
                    // language.
                    if (!_hasList)
                    {
                        Browse(_page.IsChinese ? Tab.Chinese : Tab.Popular, "");
                    }
                    break;
                case PageCommand.Search search:
                    Browse(Tab.Search, search.Query);
                    break;
                case PageCommand.Browse browse:
                    Browse(browse.Tab, "");
                    break;

                case PageCommand.Play play:
                    PlayStation(play.StationId);
                    break;
                case PageCommand.Link link:
                    PlayLink(link.Text);
                    break;
                case PageCommand.Star star:
                    SetFavorite(star.StationId, star.IsFavorite);
                    break;
                case PageCommand.Song song:
                    PlaySong(song.Index);
                    break;
                case PageCommand.Next:
                    PlayNextSong();
                    break;
                case PageCommand.Stop:
                    StopRadio(switchOff: true, restoreMusic: true);
                    _status = StatusLine.None;
                    break;
                case PageCommand.Volume volume:
                    SetVolume(volume.Percent);
                    break;

                case PageCommand.OpenFolder:
                    OpenFolder();
                    break;
                case PageCommand.Scan:
                    // Music added, removed or renamed since. The folder is read
                    // again, and the list with it.
                    CancelScan();
                    _music = null;
                    Browse(Tab.Music, "");
                    break;
                case PageCommand.Paste:
                    Paste();
                    break;
            }
            Send();
        }

        /// <summary>Checks on what is going on a few times a second while <see cref="IsBusy"/>.</summary>
        public void Update(float now)
        {
            if (!IsBusy || now < _nextCheckAt)
            {
                return;
            }
            // The next check is scheduled from now, so a long frame does not lead to a burst of
            // checks to catch up. Example: a check at 10.0 s allows the next at 10.25 s.
            _nextCheckAt = now + CheckSeconds;
            Check();
        }

        /// <summary>A player stepped up to a record player, or a resync named one.</summary>
        public void OnScreenOpened(long playerId)
        {
            _isScreenOpen = true;
            _screenPlayerId = playerId;
            ForgetSent();
            Send();
        }

        /// <summary>The player stood up from the record player.</summary>
        /// <remarks>
        /// What is playing is not affected.
        /// </remarks>
        public void OnScreenClosed()
        {
            _isScreenOpen = false;
            _screenPlayerId = NoPlayer;
            _page.SetTyping(false);
        }

        /// <summary>The in-game record still is about to take the device.</summary>
        public void OnRecordStarting()
        {
            if (_source is null)
            {
                return;
            }
            // Neither switched off nor given music back: the game's own record is taking the
            // device.
            StopRadio(switchOff: false, restoreMusic: false);
            _status = StatusLine.None;
            Send();
        }

        /// <summary>The in-game record player stopped, or is about to.</summary>
        /// <remarks>
        /// The radio stops with it. The music held for the radio comes back only
        /// when the record player was not on.
        /// </remarks>
        public void OnPlayerStopping(long playerId, bool wasOn)
        {
            if (_source is null || playerId != _playerId)
            {
                return;
            }
            StopRadio(switchOff: false, restoreMusic: !wasOn);
            _status = StatusLine.None;
            if (_game.IsPowerOff())
            {
                Toast(Texts.PowerCut);
            }
            Send();
        }

        /// <summary>Players changed id. <paramref name="newIdOf"/> is the new one, or null.</summary>
        public void OnIdsChanged(Func<long, long?> newIdOf)
        {
            // Kept for the next reset, and carried to the ids playing and shown.
            _loadIds = newIdOf;
            // An id is replaced only when the map gives a new one; otherwise the old id stays.
            if (_playerId != NoPlayer && newIdOf(_playerId) is { } id)
            {
                _playerId = id;
            }
            if (_screenPlayerId != NoPlayer && newIdOf(_screenPlayerId) is { } screenId)
            {
                _screenPlayerId = screenId;
            }
        }

        /// <summary>
        /// The player instances changed again: a resync, or the ones for the
        /// world just left.
        /// </summary>
        /// <param name="isAtHome">Whether the game is in its own base again, as
        /// opposed to the menu. The record players are switched on then, since
        /// they only hear home.</param>
        public void OnPlayersReset(bool isAtHome)
        {
            // A save picked up takes over; otherwise what is playing follows
            // where the game is.
            var loadIds = _loadIds;
            _loadIds = null;
            _isAtHome = isAtHome;
            _isSwitchedOn = false;
            // A save picked up takes precedence over everything below. It returns true only when a
            // station plays again.
            if (PickUpSave(loadIds))
            {
                Send();
                return;
            }
            if (_source is null)
            {
                return;
            }
            if (!isAtHome)
            {
                // Going to the menu is leaving. Whether it keeps going there is
                // the same setting as changing world keeps it going.
                if (!_settings.PlayWhileExploring && !_isSuspended)
                {
                    Suspend();
                }
            }
            else if (_isSuspended)
            {
                Resume();
            }
            else if (_game.IsPowerOff())
            {
                StopRadio(switchOff: false, restoreMusic: true);
                _status = StatusLine.None;
                Toast(Texts.PowerCut);
            }
            else
            {
                SwitchOn();
            }
            Send();
        }

        /// <summary>The player left the game. Nobody is listening and nobody is asking.</summary>
        /// <remarks>
        /// What was playing is kept for the next load of this save, and music the
        /// radio held comes back unless it was the base's own.
        /// </remarks>
        public void OnLeftGame()
        {
            // This must come before the stop below: once the source is cleared, PointNow is null
            // and the entry for this save would be removed.
            KeepForNextLoad();
            _saveKey = null;
            _loadIds = null;
            _waitingSong = null;
            if (_source is not null)
            {
                StopRadio(switchOff: false, restoreMusic: _hold.Held is not HeldMusic.Home);
            }
            _status = StatusLine.None;
            _isAtHome = true;
            OnScreenClosed();
        }

        /// <summary>The page's sound could not be made.</summary>
        /// <remarks>
        /// What is playing is stopped. The page with the stations stays open;
        /// only the sound is gone.
        /// </remarks>
        public void OnSoundFailed()
        {
            if (_source is not null)
            {
                StopRadio(switchOff: true, restoreMusic: true);
            }
            _status = StatusLine.None;
            Toast(Texts.Failed);
            Send();
        }

        /// <summary>The plugin is being disabled. Nothing may outlive it.</summary>
        public void Shutdown()
        {
            // The resume point is taken before StopRadio runs, because StopRadio clears the source
            // and PointNow would then give nothing, which would remove this save's entry instead
            // of keeping it.
            KeepForNextLoad();
            StopRadio(switchOff: false, restoreMusic: false);
            CancelList();
            CancelScan();
        }

        /// <summary>
        /// Takes in what the threads finished, catches a stream's player up to
        /// where it got to, follows what the players did. Everything here runs in
        /// the game, which is the only place the record players may be told
        /// anything.
        /// </summary>
        private void Check()
        {
            // The order matters. A finished lookup makes the playback whose events are taken in
            // the same round. Events come before FollowSongs, so song starts are queued before
            // they are matched against the ring. FinishEnding runs before FollowSignal, so a stop
            // leaves the Ended status in place. Send goes last so the page sees all of it.
            FinishResolve();
            FinishList();
            FinishScan();
            TakePlayerEvents();
            FollowSongs();
            CountStreamMorale();
            FinishEnding();
            FollowSignal();
            Send();
        }

        // -- The pages ------------------------------------------------------

        private void Browse(Tab tab, string query)
        {
            _hasList = true;
            switch (tab)
            {
                case Tab.Favorites:
                    ShowFavorites();
                    return;
                case Tab.Music:
                    ShowMusic();
                    return;
                default:
                    LoadStations(tab, query);
                    return;
            }
        }

        /// <summary>Asks the server for a list, in the thread pool.</summary>
        private void LoadStations(Tab tab, string query)
        {
            CancelList();
            // The old rows are cleared at once, so until the new list arrives a station id can be
            // found only among favourites or as the one playing.
            _rows = Array.Empty<Station>();
            // An empty search is never sent to the server; the page only asks for something to be
            // typed.
            if (tab == Tab.Search && query.Trim().Length == 0)
            {
                _list = new ListView(tab, false, query, "typeToSearch", "", "", ListView.NoRows);
                return;
            }
            _list = new ListView(tab, true, query, "loading", "", "", ListView.NoRows);
            _listCancel = new CancellationTokenSource();
            _listTask = LoadRows(ListOf(tab), query, _listCancel.Token);
        }

        private async Task<LoadedRows> LoadRows(StationList list, string query, CancellationToken cancel)
        {
            var stations = await _browser.List(list, query, cancel).ConfigureAwait(false);
            return new LoadedRows(stations, RadioView.StationRows(stations));
        }

        private void FinishList()
        {
            var task = _listTask;
            if (task is null || !task.IsCompleted)
            {
                return;
            }
            // Clearing the task lets IsBusy go false once nothing else is pending.
            _listTask = null;
            _listCancel = null;
            if (task.IsCompletedSuccessfully)
            {
                var rows = task.Result;
                _rows = rows.Stations;
                _list = _list with
                {
                    IsLoading = false,
                    Note = rows.Stations.Count == 0 ? "noStations" : "",
                    RowsJson = rows.Json,
                };
            }
            else
            {
                _log("Couldn't load the station list: " + ProblemOf(task));
                _list = _list with { IsLoading = false, Note = "listFailed" };
            }
        }

        private void ShowFavorites()
        {
            CancelList();
            // The favourites are copied, so these rows stay as they are until the tab is shown
            // again.
            _rows = new List<Station>(_favorites.All);
            _list = new ListView(Tab.Favorites, false, "",
                _rows.Count == 0 ? "noFavorites" : "",
                "", "", RadioView.StationRows(_rows));
        }

        private void ShowMusic()
        {
            CancelList();
            _rows = Array.Empty<Station>();
            if (_music is not null)
            {
                _list = MusicView(_music);
                return;
            }
            _list = new ListView(Tab.Music, true, "", "scanning", "", _settings.MusicFolder, ListView.NoRows);
            // A scan already running, such as one started by WaitForSong, is reused instead of
            // started again.
            if (_scanTask is null)
            {
                _scanCancel = new CancellationTokenSource();
                _scanTask = _files.ScanMusic(_settings.MusicFolder, _scanCancel.Token);
            }
        }

        private void FinishScan()
        {
            var task = _scanTask;
            if (task is null || !task.IsCompleted)
            {
                return;
            }
            _scanTask = null;
            _scanCancel = null;
            if (task.IsCompletedSuccessfully)
            {
                _music = task.Result;
            }
            else
            {
                _log("Couldn't read the music folder " + _settings.MusicFolder + ": " + ProblemOf(task));
                // A failed scan counts as an empty folder. It is not retried until Scan is pressed
                // or the folder setting changes.
                _music = new MusicList(_settings.MusicFolder, Array.Empty<string>(), Array.Empty<string>(), ListView.NoRows);
            }
            if (_list.Tab == Tab.Music)
            {
                _list = MusicView(_music);
            }
            // A song a save was waiting for can only be matched once the scan has come back.
            PlayWaitingSong();
        }

        private void ForgetMusic()
        {
            CancelScan();
            _music = null;
            // A waiting song's path belongs to the old folder, so it is dropped along with the
            // folder's list.
            _waitingSong = null;
            if (_hasList && _list.Tab == Tab.Music)
            {
                ShowMusic();
            }
        }

        // -- What the page asks for ------------------------------------------

        private void PlayStation(string id)
        {
            var station = FindStation(id);
            if (station is null)
            {
                _log("The page asked for a station that isn't listed: " + id);
                return;
            }
            Start(new Source.OfStation(station), _screenPlayerId);
        }

        private void PlayLink(string text)
        {
            // Only absolute http and https links are played, after trimming the pasted text.
            if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var link) || !IsWebLink(link))
            {
                Toast(Texts.NotALink);
                return;
            }
            Start(new Source.OfStation(Station.FromLink(link)), _screenPlayerId);
        }

        private void PlaySong(int index)
        {
            var music = _music;
            if (music is null || index < 0 || index >= music.Paths.Count)
            {
                return;
            }
            Start(new Source.OfFolder(music, index), _screenPlayerId);
        }

        /// <summary>The next song of whatever is playing, when it is the folder.</summary>
        private void PlayNextSong()
        {
            if (_source is not Source.OfFolder folder || _isSuspended)
            {
                return;
            }
            // Wraps to the first song after the last: with 5 songs and song 4 playing, the next is
            // 0. Count is at least one here, because a folder source is only ever made with an
            // index inside Paths.
            Start(folder with { First = (Math.Max(_song, 0) + 1) % folder.Music.Paths.Count }, _playerId);
        }

        // -- Playing ----------------------------------------------------------

        /// <summary>
        /// Switches whatever is playing to <paramref name="source"/>, on
        /// <paramref name="playerId"/>'s record player.
        /// </summary>
        private void Start(Source source, long playerId)
        {
            // NoPlayer here means no record player's screen is open to play on.
            if (!_game.IsInGame || playerId == NoPlayer)
            {
                Toast(Texts.NoGame);
                return;
            }
            // A base without power plays nothing.
            if (_isAtHome && _game.IsPowerOff())
            {
                Toast(Texts.NoPower);
                return;
            }

            // Whatever was fetched is replaced, and a link that comes back after a
            // song was already asked for must not be played over that decision.
            StopReading();
            _waitingSong = null;

            // The previous record player is switched off when another one is used.
            if (_isSwitchedOn && _playerId != playerId)
            {
                _game.SwitchOff(_playerId);
                _isSwitchedOn = false;
            }

            // Game music is stopped and held only once. Switching from one station or song to
            // another keeps the same hold.
            if (!_hold.IsHolding)
            {
                _game.StopGameMusic();
                _hold.Hold();
            }

            // The source and player are set before SwitchOn, because a failed SwitchOn stops the
            // radio and clears them again.
            _source = source;
            _playerId = playerId;
            _isSuspended = false;

            // Outside the base the devices are not touched: they only hear home.
            if (_isAtHome && !SwitchOn())
            {
                return;
            }
            Begin(source);
        }

        private bool SwitchOn()
        {
            if (_game.SwitchOn(_playerId))
            {
                _isSwitchedOn = true;
                return true;
            }
            StopRadio(switchOff: false, restoreMusic: true);
            _status = StatusLine.None;
            Toast(Texts.PlayerGone);
            return false;
        }

        private void Begin(Source source)
        {
            _title = "";
            _hasSound = false;
            _hasSongStarted = false;
            switch (source)
            {
                // A station made from a pasted link plays its own URL; a listed station has its
                // link looked up first.
                case Source.OfStation { Station: var station }:
                    if (station.IsLink)
                    {
                        _status = Connecting;
                        PlayStream(station);
                    }
                    else
                    {
                        _status = Connecting;
                        Resolve(station);
                    }
                    break;

                case Source.OfFolder folder:
                    _song = folder.First;
                    _status = Playing;
                    Play(_maker.Songs(folder.Music.Paths, folder.First));
                    break;
            }
        }

        private void Resolve(Station station)
        {
            // A link that does not come back is not asked forever. Past
            // ResolveTime the station plays from the link the list has.
            _resolveCancel = new CancellationTokenSource(ResolveTime);
            _resolvingStation = station;
            _resolving = _browser.Resolve(station.Id, _resolveCancel.Token);
            _nextCheckAt = 0f; // the answer is looked at on the next frame
        }

        private void FinishResolve()
        {
            var task = _resolving;
            var station = _resolvingStation;
            if (task is null || station is null || !task.IsCompleted)
            {
                return;
            }
            _resolving = null;
            _resolvingStation = null;
            _resolveCancel = null;

            // A null result means the server no longer knows the station. Like a failure or a
            // timeout, it falls back to the link from the list.
            if (task.IsCompletedSuccessfully && task.Result is { } stream)
            {
                Play(_maker.Stream(stream));
                return;
            }
            _detail("Radio Browser gave no link for " + station.Name + ", so the one from the list is used: " +
                (task.IsCompletedSuccessfully ? "the station is gone" : ProblemOf(task)));
            PlayStream(station);
        }

        private void PlayStream(Station station)
        {
            if (!Uri.TryCreate(station.Url, UriKind.Absolute, out var link) || !IsWebLink(link))
            {
                Fail(Trouble.NotAStream, "the saved link isn't a web link: " + station.Url);
                return;
            }
            Play(_maker.Stream(link));
        }

        private void Play(IPlayback playback)
        {
            _playback = playback;
            _audio.Play(playback.Ring);
            // Morale and queued song starts belong to one playback and start over with the next.
            _morale.Restart(0);
            _songStarts.Clear();
            _nextCheckAt = 0f; // the first sound is looked for on the next frame
        }

        /// <summary>Stops listening for whatever is playing, without telling the player.</summary>
        private void StopReading()
        {
            // Cancelling and clearing _resolving means a lookup that answers late is never looked
            // at by FinishResolve, so it cannot start a stream over a newer choice.
            _resolveCancel?.Cancel();
            _resolveCancel = null;
            _resolving = null;
            _resolvingStation = null;
            _hasSound = false;
            _isEnding = false;
            _songStarts.Clear();

            if (_playback is null)
            {
                return;
            }
            _playback.Stop();
            _playback = null;
            _audio.Stop();
        }

        /// <summary>Stops what is playing and leaves no record player running.</summary>
        private void StopRadio(bool switchOff, bool restoreMusic)
        {
            StopReading();
            if (switchOff && _isSwitchedOn)
            {
                _game.SwitchOff(_playerId);
            }
            _source = null;
            _playerId = NoPlayer;
            _isSwitchedOn = false;
            _isSuspended = false;
            _song = -1;
            _title = "";
            ReleaseMusic(restoreMusic);
        }

        private void ReleaseMusic(bool restoreMusic)
        {
            if (!_hold.IsHolding)
            {
                return;
            }
            // The hold is released even when the music is not restored, so whatever was held is
            // dropped.
            var held = _hold.Release();
            if (restoreMusic)
            {
                _game.PlayGameMusic(held);
            }
        }

        /// <summary>
        /// The menu or the light music has to be heard again, but what is
        /// playing means to return: the player left to go where the device is
        /// not played. Nothing is fetched or decoded while it is away.
        /// </summary>
        private void Suspend()
        {
            StopReading();
            _isSuspended = true;
            _title = "";
            _status = Away;
            ReleaseMusic(restoreMusic: true);
        }

        /// <summary>
        /// The player is back in the game's base. The player instance may have
        /// been replaced while the menu's was playing, so what was being played
        /// is asked for again.
        /// </summary>
        private void Resume()
        {
            if (_source is not { } source)
            {
                return;
            }
            if (_isAtHome && _game.IsPowerOff())
            {
                StopRadio(switchOff: false, restoreMusic: false);
                _status = StatusLine.None;
                Toast(Texts.PowerCut);
                return;
            }
            // A folder resumes at the song last heard rather than the one it first started from; a
            // station starts over.
            Start(source is Source.OfFolder folder
                ? folder with { First = Math.Max(_song, 0) }
                : source,
                _playerId);
        }

        // -- The save ---------------------------------------------------------

        /// <summary>
        /// Picks up what was playing the last time in a newly loaded save, when
        /// the setting asks for it. Returns whether a station is playing again.
        /// </summary>
        private bool PickUpSave(Func<long, long?>? loadIds)
        {
            var saveKey = _game.SaveKey;
            // Only a different save is picked up. A resync or a reset within the same save leaves
            // what is playing alone.
            if (saveKey is null || saveKey == _saveKey)
            {
                return false;
            }
            // The key is recorded even when nothing is picked up, so later resets of this save do
            // not try again.
            _saveKey = saveKey;

            if (_resumes.Get(saveKey) is not { } point || _source is not null || !_settings.ResumeOnLoad)
            {
                return false;
            }
            long playerId;
            if (_isAtHome)
            {
                // At home, the saved id is mapped to the new instance's id; a player that no
                // longer maps leaves the radio off. Away, the saved id is kept as it is, since no
                // device is touched there.
                if (loadIds?.Invoke(point.PlayerId) is not { } id)
                {
                    _detail("The record player the radio last played on in this save is gone, so the radio stays off.");
                    return false;
                }
                playerId = id;
                if (_game.IsPowerOff())
                {
                    _detail("The base has no power, so the radio stays off after the load.");
                    return false;
                }
            }
            else
            {
                playerId = point.PlayerId;
            }

            // A song is looked up in the music folder first.
            if (point.Station is not { } station)
            {
                // A song can only play once the folder has been scanned, so this returns false for
                // now and PlayWaitingSong may start it later.
                WaitForSong(point with { PlayerId = playerId });
                return false;
            }
            PickUp(new Source.OfStation(station), playerId);
            // Start can still refuse, for example when there is no game, so the result is read
            // back from _source.
            return _source is not null;
        }

        /// <summary>
        /// A saved source is put back on the record player it was played on. It
        /// plays at once at home or when <see cref="RadioSettings.PlayWhileExploring"/>
        /// is set, and is otherwise kept suspended (<see cref="Suspend"/>) until
        /// the base is entered.
        /// </summary>
        private void PickUp(Source source, long playerId)
        {
            _detail("picking up " + NameOf(source) + " from the last time in this save");
            // Away with exploring off, the source is stored but kept suspended. _song is set so
            // that Resume starts at this song.
            if (_isAtHome || _settings.PlayWhileExploring)
            {
                Start(source, playerId);
                return;
            }
            _source = source;
            _playerId = playerId;
            _song = source is Source.OfFolder folder ? folder.First : -1;
            Suspend();
        }

        /// <summary>
        /// The song a save held is looked up in the music folder, which is
        /// scanned first when needed. A song no longer there leaves the radio
        /// off, and the reason goes to the log.
        /// </summary>
        private void WaitForSong(ResumePoint point)
        {
            _waitingSong = point;
            if (_music is not null)
            {
                PlayWaitingSong();
                return;
            }
            // The scan is started when there is nothing asking for it yet:
            // FinishScan is what comes back to have it, and is the one that picks
            // _waitingSong up once it is.
            if (_scanTask is null)
            {
                _scanCancel = new CancellationTokenSource();
                _scanTask = _files.ScanMusic(_settings.MusicFolder, _scanCancel.Token);
                _nextCheckAt = 0f; // and its answer is waited on from the next frame
            }
        }

        private void PlayWaitingSong()
        {
            var point = _waitingSong;
            var music = _music;
            if (point is null || music is null)
            {
                return;
            }
            _waitingSong = null;
            var index = IndexOfSong(music, point.Song);
            if (index < 0)
            {
                _detail("The song that last played in this save isn't in the music folder any more, so the radio stays off: " + point.Song);
                return;
            }
            PickUp(new Source.OfFolder(music, index), point.PlayerId);
        }

        /// <summary>The index of a saved path among the folder's own, ignoring case.</summary>
        private static int IndexOfSong(MusicList music, string path)
        {
            for (var index = 0; index < music.Paths.Count; index++)
            {
                if (string.Equals(music.Paths[index], path, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>Remembers what is playing under this base's save, or forgets it.</summary>
        /// <remarks>
        /// A song still waiting to be found keeps its entry. The file is rewritten
        /// only when the resume list changed.
        /// </remarks>
        private void KeepForNextLoad()
        {
            if (_saveKey is not { } saveKey)
            {
                return;
            }
            var point = PointNow();
            // A point is stored when something plays. With nothing playing the entry is removed,
            // unless a song is still waiting to be found. Set and Remove report whether anything
            // changed.
            var changed = point is not null
                ? _resumes.Set(saveKey, point)
                : _waitingSong is null && _resumes.Remove(saveKey);
            if (changed)
            {
                _files.SaveResume(_resumes.ToJson());
            }
        }

        /// <summary>What is playing right now, as one radio can put it back later.</summary>
        private ResumePoint? PointNow() => _source switch
        {
            Source.OfStation { Station: var station } => new ResumePoint(_playerId, station, ""),
            Source.OfFolder folder => new ResumePoint(_playerId, null,
                folder.Music.Paths[_song >= 0 && _song < folder.Music.Paths.Count ? _song : folder.First]),
            _ => null,
        };

        /// <summary>Whether what is playing keeps going away from the base.</summary>
        private void FollowExploringSetting()
        {
            // At home the setting changes nothing; it concerns only what plays away from the base.
            if (_source is null || _isAtHome)
            {
                return;
            }
            if (_settings.PlayWhileExploring && _isSuspended)
            {
                Resume();
            }
            else if (!_settings.PlayWhileExploring && !_isSuspended)
            {
                Suspend();
            }
        }

        // -- What the players did ---------------------------------------------

        /// <summary>Events the players raised since.</summary>
        private void TakePlayerEvents()
        {
            // The loop stops as soon as an event replaced or stopped the playback (Fail and
            // FinishEnding set it to null, Start puts in a new one), so events still queued on the
            // old player are never applied to what plays now. A null event is skipped without
            // ending the loop.
            for (var playback = _playback; playback is not null && ReferenceEquals(playback, _playback); )
            {
                if (!playback.TryTakeEvent(out var next))
                {
                    break;
                }
                if (next is not null)
                {
                    OnPlayerEvent(next);
                }
            }
        }

        private void OnPlayerEvent(PlayerEvent playerEvent)
        {
            switch (playerEvent)
            {
                case PlayerEvent.Connecting:
                    _hasSound = false;
                    _status = Connecting;
                    break;
                case PlayerEvent.Playing playing:
                    _hasSound = true;
                    _detail(NameOf(_source) + ": playing " + playing.Format);
                    break;
                case PlayerEvent.Title title:
                    _title = title.Text;
                    break;
                case PlayerEvent.Retrying retrying:
                    // The ring has nothing to play right now: the page goes back
                    // to what is being got before anything is said about an error.
                    _hasSound = false;
                    // Seconds are written with the invariant culture so the page reads the same
                    // digits whatever the game's locale.
                    _status = new StatusLine("retrying", retrying.Seconds.ToString(CultureInfo.InvariantCulture), Tone.Waiting);
                    _detail($"{NameOf(_source)}: lost the signal ({retrying.Why}, {retrying.Detail}), trying again in {retrying.Seconds} s");
                    break;
                case PlayerEvent.Failed failed:
                    Fail(failed.Why, failed.Detail);
                    break;
                case PlayerEvent.Ended:
                    _isEnding = true;
                    break;
                case PlayerEvent.SongStarts started:
                    _songStarts.Enqueue(started);
                    break;
                case PlayerEvent.SongSkipped skipped:
                    _log("Skipped a song that couldn't be played: " + SongPath(skipped.Index) + " (" + skipped.Detail + ")");
                    break;
                case PlayerEvent.Note note:
                    _detail(note.Text);
                    break;
            }
        }

        /// <summary>What is playing could not be played, and is given up on.</summary>
        private void Fail(Trouble why, string detail)
        {
            var name = NameOf(_source);
            _log($"{name} stopped: {why}, {detail}");
            // StopRadio leaves _status alone, so the failure status is set after it and stays
            // shown.
            StopRadio(switchOff: true, restoreMusic: true);
            // Only the troubles whose words name a particular (the format that
            // can't be played, the status the station refused with) get the detail;
            // the others are told in general words.
            var particular = why is Trouble.Unsupported or Trouble.Refused ? detail : "";
            _status = new StatusLine(StatusKey(why), particular, Tone.Bad);
            Toast(Texts.StoppedBecause, true, name, Texts.For(why).Say(_page.IsChinese, particular));
        }

        /// <summary>
        /// Follows which song is heard once the ring has played up to its start,
        /// and grants morale for each song after the first.
        /// </summary>
        private void FollowSongs()
        {
            var playback = _playback;
            if (playback is null || _songStarts.Count == 0)
            {
                return;
            }
            var played = playback.Ring.PlayedFrames;
            // Starts are applied only once the ring has played up to their frame, so the page
            // changes song when it is heard, not when it is decoded. They are taken in queue
            // order, and one not reached yet holds back those behind it.
            while (_songStarts.Count > 0 && played >= _songStarts.Peek().AtFrame)
            {
                var started = _songStarts.Dequeue();
                // The first song counts nothing; each one after it does.
                if (_hasSongStarted && IsCountingMorale)
                {
                    _game.GrantMorale();
                }
                _hasSongStarted = true;
                _song = started.Index;
            }
        }

        /// <summary>Counts time spent listening to a stream, per the setting.</summary>
        private void CountStreamMorale()
        {
            // Only streams count listening time; songs grant morale per song in FollowSongs.
            if (_playback is null || _source is not Source.OfStation)
            {
                return;
            }
            if (_morale.Update(_playback.Ring.PlayedFrames, IsCountingMorale, _settings.StreamMoraleMinutes))
            {
                _game.GrantMorale();
            }
        }

        /// <summary>Stops once what was fetched has been heard out.</summary>
        private void FinishEnding()
        {
            // Ended only means nothing more will be fetched. The stop waits until the ring has no
            // frames left waiting, so the tail of what was fetched is still heard.
            if (!_isEnding || _playback is null || _playback.Ring.WaitingFrames > 0)
            {
                return;
            }
            StopRadio(switchOff: true, restoreMusic: true);
            _status = Ended;
        }

        /// <summary>
        /// Shows whether a stream that has made a sound is playing, still
        /// connecting, or buffering.
        /// </summary>
        private void FollowSignal()
        {
            // Only streams are followed here; a folder keeps the Playing status that Begin gave
            // it.
            if (!_hasSound || _playback is null || _source is not Source.OfStation)
            {
                return;
            }
            var ring = _playback.Ring;
            // No buffering means Playing. Buffering before any frame has been played means still
            // Connecting, and buffering after that means Buffering.
            _status = !ring.IsBuffering ? Playing
                : ring.PlayedFrames == 0 ? Connecting
                : Buffering;
        }

        // -- Favorites, volume ------------------------------------------------

        private void SetFavorite(string id, bool isFavorite)
        {
            var station = FindStation(id);
            if (station is null || !_favorites.Set(station, isFavorite))
            {
                return;
            }
            // The version goes up only when Set reports a change, so Send resends favourites only
            // then.
            _favoritesVersion++;

            // When the file could not be read, it is never overwritten, and stars last only until
            // the game closes.
            if (_canSaveFavorites)
            {
                _files.SaveFavorites(_favorites.ToJson());
            }
            else if (!_hasWarnedFavorites)
            {
                // The file was already in the log when it had not been read; only a
                // save that is refused is a new thing worth saying in the game.
                _hasWarnedFavorites = true;
                Toast(Texts.FavoritesUnreadable);
            }
        }

        private void SetVolume(int percent)
        {
            // The percent is stored as given and kept through _keepVolume; only the sound is
            // clamped.
            _settings = _settings with { Volume = percent };
            _keepVolume(percent);
            _audio.SetVolume(VolumeOf(percent));
        }

        /// <summary>Opens the music folder in the desktop's file manager.</summary>
        private void OpenFolder()
        {
            var problem = _files.OpenMusicFolder(_settings.MusicFolder);
            if (problem is not null)
            {
                Toast(Texts.FolderFailed, true, problem);
            }
        }

        /// <summary>
        /// Sends what was copied to the page's field.
        /// </summary>
        private void Paste()
        {
            var text = _files.ReadClipboard().Trim();
            if (text.Length == 0)
            {
                Toast(Texts.ClipboardEmpty);
                return;
            }
            // Longer text is cut to what the field holds.
            _page.Pasted(text.Length > MaxPasteLength ? text[..MaxPasteLength] : text);
        }

        // -- What is shown ----------------------------------------------------

        /// <summary>
        /// Sends the page only what changed, and nothing while no screen is open.
        /// </summary>
        private void Send()
        {
            if (!_isScreenOpen)
            {
                return;
            }

            var now = NowOf();
            // The sent copy is updated only when the page took it. A refused send is tried again
            // on the next Send, and the same holds for favourites and the list below.
            if (!now.Equals(_sentNow) && _page.Now(RadioView.Now(now)))
            {
                _sentNow = now;
            }

            if (_favoritesVersion != _sentFavoritesVersion && _page.Favorites(RadioView.Favorites(_favorites)))
            {
                _sentFavoritesVersion = _favoritesVersion;
            }

            // No list is sent before the page has asked for one.
            if (_hasList && !_list.Equals(_sentList) && _page.List(RadioView.List(_list)))
            {
                _sentList = _list;
            }
        }

        private void ForgetSent()
        {
            _sentNow = null;
            _sentList = null;
            // -1 is never a real version, since _favoritesVersion starts at 0 and only goes up, so
            // favourites are always sent again.
            _sentFavoritesVersion = -1;
        }

        private NowView NowOf()
        {
            // isHere is true only when the radio plays on the very record player whose screen is
            // open.
            var isHere = _source is not null && _playerId == _screenPlayerId;
            return _source switch
            {
                Source.OfStation { Station: var station } =>
                    new NowView(true, isHere, NowView.StationKind, station.Id, -1, station.Name,
                        _title, _status, _settings.Volume, false),
                Source.OfFolder { Music: var music } =>
                    new NowView(true, isHere, NowView.FolderKind, "", _song, SongName(music),
                        "", _status, _settings.Volume, music.Paths.Count > 1),
                _ => NowView.Off(_settings.Volume, _status),
            };
        }

        /// <summary>The station a page name refers to: shown now, or among the favourites.</summary>
        private Station? FindStation(string id)
        {
            foreach (var station in _rows)
            {
                if (station.Id == id)
                {
                    return station;
                }
            }
            foreach (var station in _favorites.All)
            {
                if (station.Id == id)
                {
                    return station;
                }
            }
            // A station pasted as a link is in neither list, so the playing one is checked last to
            // let it be starred.
            if (_source is Source.OfStation { Station: var playing } && playing.Id == id)
            {
                return playing;
            }
            return null;
        }

        private void CancelList()
        {
            _listCancel?.Cancel();
            _listCancel = null;
            _listTask = null;
        }

        private void CancelScan()
        {
            _scanCancel?.Cancel();
            _scanCancel = null;
            _scanTask = null;
        }

        /// <summary>Shows something notable in the game, in the page's own language.</summary>
        private void Toast(Phrase phrase, bool isProblem = true, params object[] args)
        {
            _page.Toast(phrase.Say(_page.IsChinese, args), isProblem);
        }

        private static ListView MusicView(MusicList music)
        {
            var count = music.Paths.Count;
            if (count == 0)
            {
                // An empty folder shows its path both in the note and as the folder.
                return new ListView(Tab.Music, false, "", "noSongsIn", music.Folder, music.Folder, ListView.NoRows);
            }
            return new ListView(Tab.Music, false, "", "songsIn",
                count.ToString(CultureInfo.InvariantCulture), music.Folder, music.RowsJson);
        }

        private string SongName(MusicList music)
        {
            // When no song is set or it is out of range, no name is shown.
            return _song >= 0 && _song < music.Names.Count ? music.Names[_song] : "";
        }

        private string SongPath(int index)
        {
            return _source is Source.OfFolder { Music: var music } && index >= 0 && index < music.Paths.Count
                ? music.Paths[index]
                : "song " + index.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Favorites and Music never reach here, and every other tab asks for the popular list.
        /// </summary>
        private static StationList ListOf(Tab tab) => tab switch
        {
            Tab.China => StationList.China,
            Tab.Chinese => StationList.Chinese,
            Tab.Search => StationList.Search,
            _ => StationList.Popular,
        };

        /// <summary>
        /// Any other trouble is shown as a failure to connect.
        /// </summary>
        private static string StatusKey(Trouble why) => why switch
        {
            Trouble.NotAStream => "notAStream",
            Trouble.Unsupported => "unsupported",
            Trouble.Refused => "refused",
            Trouble.NoSongs => "noSongs",
            _ => "cannotConnect",
        };

        /// <summary>
        /// A task that was cancelled carries no exception. For the lookup that means ResolveTime
        /// ran out.
        /// </summary>
        private static string ProblemOf(Task task) => task.Exception?.GetBaseException().Message ?? "it took too long";

        private static bool IsWebLink(Uri link) => link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps;

        /// <summary>
        /// Clamped to 0..100, then scaled: 40 gives 0.4, 150 gives 1.0, and -5 gives 0.
        /// </summary>
        private static float VolumeOf(int percent) => Math.Clamp(percent, 0, 100) / 100f;

        private static readonly StatusLine Connecting = new("connecting", "", Tone.Waiting);
        private static readonly StatusLine Playing = new("playing", "", Tone.Good);
        private static readonly StatusLine Buffering = new("buffering", "", Tone.Waiting);
        private static readonly StatusLine Away = new("away", "", Tone.Waiting);
        private static readonly StatusLine Ended = new("ended", "", Tone.None);
    }
}
