using System;
using System.Collections.Generic;
using ExiledToolkit.Game;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;
using Radio.Core;

namespace Radio.Adapters;

/// <summary>
/// <see cref="IRadioGame"/> over the game's power, record players and music. Every call
/// catches and reports its own failures, so a broken game call doesn't stop the radio.
/// </summary>
internal sealed class GameRadio(Action<string> log) : IRadioGame
{
    /// <summary>How many distinct failures are logged at most, see <see cref="Report"/>.</summary>
    private const int MaxReportedFailures = 20;

    private readonly Action<string> _log = log;
    private readonly HashSet<string> _reported = [];

    public string SaveKey => SaveSlot.CurrentKey();

    public bool IsInGame
    {
        get
        {
            try
            {
                // A game counts as loaded once the world exists and has its agent manager.
                return World()?._AgentManager is not null;
            }
            catch(Exception ex)
            {
                Report("checking for a loaded game", ex);
                return false;
            }
        }
    }

    public bool IsPowerOff()
    {
        try
        {
            // No power manager counts as power off. A failed check also answers off.
            return Power() is not { } power || power.IsPowerOff();
        }
        catch(Exception ex)
        {
            Report("checking the power", ex);
            return true;
        }
    }

    public bool SwitchOn(long playerId)
    {
        try
        {
            var power = Power();
            // Only furniture with a music player component is switched. Any other id leaves the
            // power untouched.
            if (power is null || !IsRecordPlayer(playerId))
            {
                return false;
            }

            // Stops whatever the player is playing before switching it on.
            MusicPlaybackTools.StopAllPlayback(playerId);

            power.SetConsumerSwitch(playerId, true);
            // The switch state is read back, so a consumer the game refuses to turn on reports
            // false.
            return power.IsConsumerOn(playerId);
        }
        catch (Exception ex)
        {
            Report("switching the record player on", ex);
            return false;
        }
    }

    public void SwitchOff(long playerId)
    {
        try
        {
            Power()?.SetConsumerSwitch(playerId, false);
        }
        catch (Exception ex)
        {
            Report("switching the record player off", ex);
        }
    }

    public void StopGameMusic()
    {
        try
        {
            if (GameSingleton.Existing<FmodManager>() is { } fmod)
            {
                fmod.StopBgMusic();
            }
        }
        catch (Exception ex)
        {
            Report("stopping the game music", ex);
        }
    }

    public void PlayGameMusic(HeldMusic music)
    {
        try
        {
            var fmod = GameSingleton.Existing<FmodManager>();
            switch (music)
            {
                // Home restores the chapter's music through the game's own fade, whether or not an
                // FmodManager exists.
                case HeldMusic.Home _:
                    MusicPlaybackTools.RestoreChapterBgMusic(MusicPlaybackTools.CHAPTER_FADE_IN_SECONDS);
                    break;
                // Without an FmodManager, Play matches no case and nothing starts.
                case HeldMusic.Play play when fmod is not null:
                    fmod.PlayBgMusic(play.Path);
                    break;
                case HeldMusic.FadeIn fade:
                    fmod?.PlayBgMusicFadeInTo(fade.Path, fade.Seconds, fade.Volume);
                    break;
            }
        }
        catch (Exception ex)
        {
            Report("starting the game music", ex);
        }
    }

    /// <summary>Gives the morale the game grants when a track finishes.</summary>
    public void GrantMorale()
    {
        try
        {
            MusicPlaybackTools.GrantTrackFinishMorale();
        }
        catch (Exception ex)
        {
            Report("giving morale", ex);
        }
    }

    private static BattleLogicWorld? World() => GameSingleton.Existing<BattleLogicWorld>();
    
    private static PowerManager? Power() => World()?._PowerManager;

    /// <summary>
    /// Whether the agent is furniture with a music player component: decided by what it
    /// does rather than by its name.
    /// </summary>
    private static bool IsRecordPlayer(long id)
    {
        var agent = World()?._AgentManager?.GetAgent(id);
        var furniture = agent?.TryCast<Furniture>();
        return furniture is not null && AgentTools.GetAgentComponent<MusicPlayerComponent>(furniture) is not null;
    }

    /// <summary>
    /// Logs each distinct failure once, and no more than <see cref="MaxReportedFailures"/> of them.
    /// </summary>
    private void Report(string doing, Exception ex)
    {
        // The count is checked first: once 20 are stored, no new key is added. The key holds the
        // type and the message, so the same exception type with another message is logged
        // separately.
        if (_reported.Count >= MaxReportedFailures || !_reported.Add($"{doing}: {ex.GetType().FullName}: {ex.Message}"))
        {
            return;
        }

        // The whole exception, with its stack trace, goes into the one log line.
        _log($"failed {doing} (each failure is logged once): {ex}");
    }
}
