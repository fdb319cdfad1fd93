// Stand-in for BepInEx (IL2CPP build): plug-in attributes, the plug-in base class, the config
// file with its entries, the log and the paths. Only what the plug-ins here call.
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string guid, string name, string version) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
        public string Version { get; } = version;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency(string dependencyGuid, string minimumVersion = "") : Attribute
    {
        public string DependencyGUID { get; } = dependencyGuid;
        public string MinimumVersion { get; } = minimumVersion;
    }

    /// <summary>The folders of one run: the root BepInEx folder and its config folder.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.GetFullPath("BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Logging
{
    /// <summary>A named log; every line goes to the console and to BepInEx/LogOutput.log.</summary>
    public sealed class ManualLogSource(string sourceName)
    {
        public string SourceName { get; } = sourceName;
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private static readonly object Lock = new();

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lock)
            {
                Console.WriteLine(line);
                Directory.CreateDirectory(Paths.BepInExRootPath);
                File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>What a plug-in derives from. The loader sets Config and Log before Load.</summary>
    public abstract class BasePlugin
    {
        public ConfigFile Config { get; internal set; } = null!;
        public ManualLogSource Log { get; internal set; } = null!;

        public abstract void Load();

        public virtual bool Unload() => false;

        /// <summary>A component on the plug-ins' own object, ticked every frame from then on.</summary>
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour, new() => UnityEngine.MonoBehaviour.Add(new T());
    }
}
