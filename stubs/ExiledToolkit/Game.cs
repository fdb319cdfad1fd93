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

        /// <summary>
        /// Runs the static method <paramref name="patch"/> before <paramref name="type"/>'s method
        /// <paramref name="method"/>; a prefix that returns false skips the game's own call.
        /// Parameters are matched by name, as Harmony does. False, and logged, when it fails.
        /// </summary>
        public bool Prefix(Type type, string method, Delegate patch) => Patch(type, method, patch, isPrefix: true);

        /// <summary>Runs the static method <paramref name="patch"/> after the game's method.</summary>
        public bool Postfix(Type type, string method, Delegate patch) => Patch(type, method, patch, isPrefix: false);

        private bool Patch(Type type, string method, Delegate patch, bool isPrefix)
        {
            try
            {
                var original = AccessTools.Method(type, method) ?? throw new MissingMethodException(type.FullName, method);
                var harmonyMethod = new HarmonyMethod(patch.Method);
                Harmony.Patch(original, prefix: isPrefix ? harmonyMethod : null, postfix: isPrefix ? null : harmonyMethod);
                return true;
            }
            catch (Exception ex)
            {
                Log($"couldn't patch {type.Name}.{method}: {ex}");
                return false;
            }
        }
    }
}
