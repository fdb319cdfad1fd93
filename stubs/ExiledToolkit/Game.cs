// Stand-in for the ExiledToolkit plug-in's game helpers: the game's singletons, the current save
// and patching through Harmony.
using GameCore.HotUpdate.Battle.Logic;
using HarmonyLib;

namespace ExiledToolkit.Game
{
    public static class GameSingleton
    {
        /// <summary>The game's one <typeparamref name="T"/> when it exists now, or null.</summary>
        public static T? Existing<T>() where T : class =>
            typeof(T).GetProperty("Current")?.GetValue(null) as T ?? typeof(T).GetProperty("Instance")?.GetValue(null) as T;
    }

    public static class SaveSlot
    {
        /// <summary>A key for the loaded save, or null when none is.</summary>
        public static string? CurrentKey() => BattleLogicWorld.Current?.SaveKey;
    }
}

namespace ExiledToolkit.Kit
{
    /// <summary>Patches the game under one Harmony id, logging what fails.</summary>
    public sealed class PatchKit(Harmony harmony, Action<string> log)
    {
        public Harmony Harmony { get; } = harmony;
        public Action<string> Log { get; } = log;
    }
}
