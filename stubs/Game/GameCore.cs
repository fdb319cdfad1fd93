// Stand-in for the game's own types that the radio names: the world, its agents and furniture,
// the power, the record players, their screen and the game's music tools, and the game's steps
// that mods patch (a load's new ids, the record players made again, the way back to the menu).
// The methods mods patch are kept from being inlined, as the game's compiled methods are.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace GameCore.HotUpdate.Battle.Logic
{
    /// <summary>The loaded game. It exists only while a save is loaded.</summary>
    public sealed class BattleLogicWorld : Il2CppObjectBase
    {
        public static BattleLogicWorld? Current { get; set; }

        public GameCore.HotUpdate.AgentManager? _AgentManager { get; set; } = new();
        public GameCore.HotUpdate.PowerManager? _PowerManager { get; set; } = new();

        /// <summary>The key of the save this world was loaded from.</summary>
        public string? SaveKey { get; set; }

        /// <summary>Whether the player is in the home base, not out exploring.</summary>
        public bool IsAtHome { get; set; } = true;
    }
}

namespace GameCore.HotUpdate
{
    using GameCore.HotUpdate.Battle.Logic;

    public class Agent : Il2CppObjectBase
    {
        public long Id { get; set; }
        public List<object> Components { get; } = new();
    }

    public class Furniture : Agent
    {
        public string Name { get; set; } = "";
    }

    /// <summary>What makes furniture a record player: it plays the game's records.</summary>
    public sealed class MusicPlayerComponent(Furniture owner)
    {
        public Furniture Owner { get; } = owner;

        /// <summary>The game's record on it, or null.</summary>
        public string? Record { get; internal set; }

        /// <summary>One of the game's records starts on this record player, which switches it on.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayRecord(string record)
        {
            MusicPlaybackTools.StopAllPlayback(Owner.Id);
            BattleLogicWorld.Current?._PowerManager?.SetConsumerSwitch(Owner.Id, true);
            FmodManager.Instance?.StopBgMusic();
            Record = record;
            Console.WriteLine($"game: record player {Owner.Id} plays the record \"{record}\"");
        }

        /// <summary>
        /// The record player stops: switched off, or its power gone. The game's music comes back
        /// when it was on.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Stop(bool wasOn)
        {
            Record = null;
            BattleLogicWorld.Current?._PowerManager?.SetConsumerSwitch(Owner.Id, false);
            if (wasOn)
            {
                MusicPlaybackTools.RestoreChapterBgMusic(MusicPlaybackTools.CHAPTER_FADE_IN_SECONDS);
            }
        }
    }

    public sealed class AgentManager
    {
        public Dictionary<long, Agent> Agents { get; } = new();

        public Agent? GetAgent(long id) => Agents.TryGetValue(id, out var agent) ? agent : null;

        public IEnumerable<MusicPlayerComponent> RecordPlayers() =>
            Agents.Values.Select(AgentTools.GetAgentComponent<MusicPlayerComponent>).OfType<MusicPlayerComponent>();
    }

    public static class AgentTools
    {
        public static T? GetAgentComponent<T>(Agent agent) where T : class => agent.Components.OfType<T>().FirstOrDefault();
    }

    public sealed class PowerManager
    {
        private readonly HashSet<long> _on = new();

        public bool HasPower { get; private set; } = true;

        public bool IsPowerOff() => !HasPower;

        public void SetConsumerSwitch(long id, bool isOn)
        {
            if (isOn ? _on.Add(id) : _on.Remove(id))
            {
                Console.WriteLine($"game: record player {id} switched {(isOn ? "on" : "off")}");
            }
        }

        public bool IsConsumerOn(long id) => HasPower && _on.Contains(id);

        /// <summary>The power goes or comes back. When it goes, the record players that are on stop.</summary>
        public void SetPower(bool hasPower, IEnumerable<MusicPlayerComponent> players)
        {
            var wereOn = players.Where(player => IsConsumerOn(player.Owner.Id)).ToList();
            HasPower = hasPower;
            Console.WriteLine(hasPower ? "game: the power is back" : "game: the power is cut");
            if (!hasPower)
            {
                wereOn.ForEach(player => player.Stop(wasOn: true));
            }
        }
    }

    public static class MusicPlaybackTools
    {
        public const float CHAPTER_FADE_IN_SECONDS = 2f;

        /// <summary>Stops the game's record on the record player, leaving it switched as it is.</summary>
        public static void StopAllPlayback(long playerId)
        {
            if (BattleLogicWorld.Current?._AgentManager?.GetAgent(playerId) is { } agent
                && AgentTools.GetAgentComponent<MusicPlayerComponent>(agent) is { Record: { } record } player)
            {
                player.Record = null;
                Console.WriteLine($"game: record player {playerId} stops the record \"{record}\"");
            }
        }

        /// <summary>The music of where the player is, faded in.</summary>
        public static void RestoreChapterBgMusic(float fadeSeconds) =>
            FmodManager.Instance?.PlayBgMusicFadeInTo(BattleLogicWorld.Current is { IsAtHome: false } ? "exploring" : "home", fadeSeconds, 1f);

        /// <summary>How many times morale was given for music.</summary>
        public static int MoraleGiven { get; private set; }

        public static void GrantTrackFinishMorale()
        {
            MoraleGiven++;
            Console.WriteLine("game: morale given for music");
        }

        /// <summary>A load gave the furniture new ids: each id it had before, to its new one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemapPlayerIds(Dictionary<long, long> newIdOf)
        {
            var changed = newIdOf.Where(pair => pair.Key != pair.Value).Select(pair => $"{pair.Key}→{pair.Value}").ToList();
            if (changed.Count > 0)
            {
                Console.WriteLine("game: the furniture's earlier ids are now " + string.Join(", ", changed));
            }
        }

        /// <summary>The record players' instances are made again: after a load, at home (true) or out exploring (false).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetPlayers(bool isAtHome) { }

        /// <summary>The player leaves the loaded game for the main menu.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LeaveGame()
        {
            MusicPlayerWindow.Instance.Close();
            BattleLogicWorld.Current = null;
            Console.WriteLine("game: at the main menu");
            FmodManager.Instance?.PlayBgMusic("menu");
        }
    }

    /// <summary>The game's language setting.</summary>
    public static class Localization
    {
        public static bool IsChinese { get; set; }
    }
}

namespace GameCore.HotUpdate
{
    /// <summary>The record player's screen, open while the player stands at one.</summary>
    public sealed class MusicPlayerWindow
    {
        public static MusicPlayerWindow Instance { get; } = new();

        /// <summary>The record player whose screen is open, or null.</summary>
        public long? OpenId { get; private set; }

        /// <summary>Raised after the screen opened or closed, for the web view that shows it.</summary>
        public event Action<long?>? Changed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(long furnitureId)
        {
            OpenId = furnitureId;
            Console.WriteLine($"game: the screen of record player {furnitureId} is open");
            Changed?.Invoke(furnitureId);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            if (OpenId is null)
            {
                return;
            }
            OpenId = null;
            Console.WriteLine("game: the record player's screen is closed");
            Changed?.Invoke(null);
        }
    }
}
