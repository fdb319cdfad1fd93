// Stand-in for the game with BepInEx: loads the plug-ins from their build output the way BepInEx
// does, maps the native libraries to the stand-ins of stubs/native, starts FMOD into the speaker's
// WAV file, and runs the frame loop with the commands typed on standard input.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Game;
using GameCore.HotUpdate;

string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
string dir = Path.Combine(root, "run");
string native = Path.Combine(root, "stubs/native/build");
string? speaker = null;
bool isFmodOff = false;
var plugins = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--dir": dir = args[++i]; break;
        case "--plugin": plugins.Add(Path.GetFullPath(args[++i])); break;
        case "--native": native = args[++i]; break;
        case "--speaker": speaker = args[++i]; break;
        case "--no-fmod": isFmodOff = true; break;
        case "--lang": Localization.IsChinese = args[++i] == "zh"; break;
        default:
            Console.Error.WriteLine("usage: Game [--dir run] [--plugin x.dll]... [--native folder] [--speaker file.wav] [--no-fmod] [--lang en|zh]");
            return 2;
    }
}
dir = Path.GetFullPath(dir);
Directory.CreateDirectory(dir);

// Native names are the Windows library names; here each is lib<name>.so in the stand-ins' folder.
// Started without FMOD, the FMOD libraries are not there at all.
AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
    isFmodOff && name.StartsWith("fmod", StringComparison.Ordinal) ? IntPtr.Zero
    : NativeLibrary.TryLoad(Path.Combine(native, "lib" + name + ".so"), out IntPtr handle) ? handle : IntPtr.Zero;

speaker = Path.GetFullPath(speaker ?? Path.Combine(dir, "speaker.wav"));
if (isFmodOff)
{
    Console.WriteLine("game: started without FMOD");
}
else
{
    FMODUnity.RuntimeManager.Start(speaker);
    Console.WriteLine("game: FMOD plays into " + speaker);
}
FmodManager.Instance ??= new();

Loader.Load(dir, plugins.Select(AssemblyLoadContext.Default.LoadFromAssemblyPath).ToArray());
Console.WriteLine("game: at the main menu; type help for the commands");
FmodManager.Instance.PlayBgMusic("menu");

// Lines are read on their own thread and run on the main thread between frames; the end of the
// input quits.
var typed = new BlockingCollection<string>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line)
    {
        typed.Add(line);
    }
    typed.Add("quit");
}) { IsBackground = true }.Start();

while (true)
{
    Loader.Frame();
    if (!typed.TryTake(out string? line, 33))
    {
        continue;
    }
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words is ["quit", ..])
    {
        break;
    }
    if (words is ["wait", var seconds, ..] && double.TryParse(seconds, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double wait))
    {
        Loader.RunFor(wait);
        continue;
    }
    World.Run(line);
}
Loader.Quit();
return 0;

namespace Game
{
    /// <summary>BepInEx's plug-in loading and Unity's frame loop, for the program and for tests in one process.</summary>
    public static class Loader
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly List<string> Folders = new();

        public static IReadOnlyList<BasePlugin> Plugins { get; private set; } = Array.Empty<BasePlugin>();

        /// <summary>
        /// Loads the plug-ins of the assemblies into the run folder <paramref name="dir"/>: each
        /// after the ones it depends on, its settings in BepInEx/config/&lt;guid&gt;.cfg, then Load.
        /// A plug-in whose dependency is missing is not loaded, as BepInEx does.
        /// </summary>
        public static IReadOnlyList<BasePlugin> Load(string dir, params Assembly[] assemblies)
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetFullPath(dir), "BepInEx");
            World.Folder = Path.GetFullPath(dir);
            Folders.AddRange(assemblies.Select(assembly => Path.GetDirectoryName(assembly.Location)!));
            AssemblyLoadContext.Default.Resolving += (context, name) =>
                Folders.Select(folder => Path.Combine(folder, name.Name + ".dll")).Where(File.Exists).Select(context.LoadFromAssemblyPath).FirstOrDefault();

            var found = assemblies.SelectMany(assembly => assembly.GetTypes())
                .Where(type => typeof(BasePlugin).IsAssignableFrom(type) && !type.IsAbstract && type.GetCustomAttribute<BepInPlugin>() is not null)
                .ToDictionary(type => type.GetCustomAttribute<BepInPlugin>()!.GUID);
            var loaded = new List<BasePlugin>();
            var done = new HashSet<string>();
            void LoadOne(string guid, Type type)
            {
                if (!done.Add(guid))
                {
                    return;
                }
                var info = type.GetCustomAttribute<BepInPlugin>()!;
                foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    if (!found.TryGetValue(dependency.DependencyGUID, out var needed))
                    {
                        Console.WriteLine($"[Error  :   BepInEx] {info.Name} needs {dependency.DependencyGUID}, which is not installed; not loaded");
                        return;
                    }
                    LoadOne(dependency.DependencyGUID, needed);
                }
                Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
                var plugin = (BasePlugin)Activator.CreateInstance(type)!;
                plugin.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, guid + ".cfg"));
                plugin.Log = new ManualLogSource(info.Name);
                plugin.Load();
                loaded.Add(plugin);
            }
            foreach (var (guid, type) in found)
            {
                LoadOne(guid, type);
            }
            Plugins = Plugins.Concat(loaded).ToList();
            return loaded;
        }

        /// <summary>One frame: the game's time, then every component's Update.</summary>
        public static void Frame()
        {
            float now = (float)Clock.Elapsed.TotalSeconds;
            UnityEngine.Time.deltaTime = now - UnityEngine.Time.time;
            UnityEngine.Time.time = now;
            UnityEngine.MonoBehaviour.TickAll();
        }

        /// <summary>Runs frames at about 30 a second for <paramref name="seconds"/>.</summary>
        public static void RunFor(double seconds)
        {
            var until = Clock.Elapsed + TimeSpan.FromSeconds(seconds);
            do
            {
                Frame();
                Thread.Sleep(33);
            }
            while (Clock.Elapsed < until);
        }

        /// <summary>The game quits: the components are destroyed, which disables the plug-ins, and FMOD finishes the speaker.</summary>
        public static void Quit()
        {
            Console.WriteLine("game: quitting");
            UnityEngine.MonoBehaviour.DestroyAll();
            FMODUnity.RuntimeManager.Close();
        }
    }
}
