// Stand-in for the game's own types that the radio names: the world, its agents and furniture,
// the power, the record players and the game's music tools.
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

    /// <summary>What makes furniture a record player.</summary>
    public sealed class MusicPlayerComponent
    {
    }

    public sealed class AgentManager
    {
        public Dictionary<long, Agent> Agents { get; } = new();

        public Agent? GetAgent(long id) => Agents.TryGetValue(id, out var agent) ? agent : null;
    }

    public static class AgentTools
    {
        public static T? GetAgentComponent<T>(Agent agent) where T : class => agent.Components.OfType<T>().FirstOrDefault();
    }

    public sealed class PowerManager
    {
        private readonly HashSet<long> _on = new();

        public bool HasPower { get; set; } = true;

        public bool IsPowerOff() => !HasPower;

        public void SetConsumerSwitch(long id, bool isOn)
        {
            if (isOn ? _on.Add(id) : _on.Remove(id))
            {
                Console.WriteLine($"game: record player {id} switched {(isOn ? "on" : "off")}");
            }
        }

        public bool IsConsumerOn(long id) => HasPower && _on.Contains(id);
    }

    public static class MusicPlaybackTools
    {
        public const float CHAPTER_FADE_IN_SECONDS = 2f;

        public static void StopAllPlayback(long playerId) { }

        public static void RestoreChapterBgMusic(float fadeSeconds) =>
            FmodManager.Instance?.PlayBgMusicFadeInTo("chapter", fadeSeconds, 1f);

        public static void GrantTrackFinishMorale() => Console.WriteLine("game: morale given for music");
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

        public void Open(long furnitureId) => OpenId = furnitureId;

        public void Close() => OpenId = null;
    }
}
