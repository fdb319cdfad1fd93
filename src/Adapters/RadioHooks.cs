using System;
using System.Collections.Generic;
using ExiledToolkit.Kit;
using GameCore.HotUpdate;
using Radio.Core;

namespace Radio.Adapters;

/// <summary>
/// Patches the game so that the session hears what happens to the record players, their screen
/// and the world, and so that the game's music waits while the radio holds it. Harmony's patches
/// are static methods, so the session and the hold they reach are kept here.
/// </summary>
internal static class RadioHooks
{
    private static RadioSession? _session;
    private static MusicHold? _holdMusic;
    private static Action<string> _log = _ => { };

    public static void Install(PatchKit patches, RadioSession session, MusicHold holdMusic)
    {
        _session = session;
        _holdMusic = holdMusic;
        _log = patches.Log;

        patches.Postfix(typeof(MusicPlayerWindow), nameof(MusicPlayerWindow.Open), ScreenOpened);
        patches.Postfix(typeof(MusicPlayerWindow), nameof(MusicPlayerWindow.Close), ScreenClosed);
        // Prefixes: the radio steps aside before the record starts, and lets go of the music
        // before a stopping record player gives the game's music back.
        patches.Prefix(typeof(MusicPlayerComponent), nameof(MusicPlayerComponent.PlayRecord), RecordStarting);
        patches.Prefix(typeof(MusicPlayerComponent), nameof(MusicPlayerComponent.Stop), PlayerStopping);
        // The new ids come before the reset that a load makes, which is where the save is picked up.
        patches.Prefix(typeof(MusicPlaybackTools), nameof(MusicPlaybackTools.RemapPlayerIds), IdsChanged);
        patches.Postfix(typeof(MusicPlaybackTools), nameof(MusicPlaybackTools.ResetPlayers), PlayersReset);
        // Before the game is gone, so what plays is kept for this save while its key is still known.
        patches.Prefix(typeof(MusicPlaybackTools), nameof(MusicPlaybackTools.LeaveGame), LeftGame);

        patches.Prefix(typeof(FmodManager), nameof(FmodManager.PlayBgMusic), PlayBgMusic);
        patches.Prefix(typeof(FmodManager), nameof(FmodManager.PlayBgMusicFadeInTo), PlayBgMusicFadeInTo);
        patches.Prefix(typeof(FmodManager), nameof(FmodManager.StopBgMusic), StopBgMusic);
    }

    private static void ScreenOpened(long furnitureId) => Hear(session => session.OnScreenOpened(furnitureId));

    private static void ScreenClosed() => Hear(session => session.OnScreenClosed());

    private static void RecordStarting() => Hear(session => session.OnRecordStarting());

    private static void PlayerStopping(MusicPlayerComponent __instance, bool wasOn) =>
        Hear(session => session.OnPlayerStopping(__instance.Owner.Id, wasOn));

    /// <summary>An id the load did not give a new one to maps to null.</summary>
    private static void IdsChanged(Dictionary<long, long> newIdOf) =>
        Hear(session => session.OnIdsChanged(id => newIdOf.TryGetValue(id, out var newId) ? newId : null));

    private static void PlayersReset(bool isAtHome) => Hear(session => session.OnPlayersReset(isAtHome));

    private static void LeftGame() => Hear(session => session.OnLeftGame());

    // The music prefixes return false to skip the game's own call while the radio holds the music.
    // Not holding, OnPlay and OnFadeIn answer false, so the game's call goes through.

    private static bool PlayBgMusic(string path) => _holdMusic?.OnPlay(path) != true;

    private static bool PlayBgMusicFadeInTo(string path, float seconds, float volume) =>
        _holdMusic?.OnFadeIn(path, seconds, volume) != true;

    private static bool StopBgMusic()
    {
        if (_holdMusic is not { IsHolding: true } hold)
        {
            return true;
        }
        hold.OnStop();
        return false;
    }

    /// <summary>
    /// Hands the game's news to the session. A failure is logged and goes no further, so it never
    /// breaks the game's own call.
    /// </summary>
    private static void Hear(Action<RadioSession> tell)
    {
        try
        {
            if (_session is { } session)
            {
                tell(session);
            }
        }
        catch (Exception ex)
        {
            _log("failed handling the game's news: " + ex);
        }
    }
}
