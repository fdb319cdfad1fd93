using System.Text;
using BepInEx.Unity.IL2CPP;
using Game;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;

// The game, its plug-ins, FMOD and the console are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Radio.Tests;

/// <summary>Test classes that play in the game stand-in share its one <see cref="GameFixture"/>.</summary>
[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<GameFixture>;

/// <summary>
/// The game stand-in in this process with ExiledToolkit and the radio loaded as BepInEx loads them:
/// a temp run folder, FMOD playing into its speaker.wav, LogToFile on and a music folder with one
/// song (a 440 Hz tone). <see cref="Do"/> runs the game's typed commands and gives back what was
/// printed meanwhile. Disposing quits the game and closes FMOD.
/// </summary>
public sealed class GameFixture : IDisposable
{
    public const string Prefix = "slmod|radio|";
    private readonly TextWriter _console = Console.Out;
    private readonly StringBuilder _printed = new();

    public GameFixture()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx/config"));
        Directory.CreateDirectory(Music);
        WriteTone(Path.Combine(Music, "tone.wav"), 20);
        File.WriteAllText(Path.Combine(Dir, "BepInEx/config/com.dev.survivallog.radio.cfg"),
            $"[General]\nMusicFolder = {Music}\n[Diagnostics]\nLogToFile = true\n");
        Console.SetOut(new Tee(this));
        FMODUnity.RuntimeManager.Start(Speaker);
        FmodManager.Instance ??= new();
        Plugins = Loader.Load(Dir, typeof(ExiledToolkit.Kit.PatchKit).Assembly, typeof(Plugin).Assembly);
        Started = Printed(0);
    }

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "radio-game-" + Guid.NewGuid().ToString("N"));
    public string Speaker => Path.Combine(Dir, "speaker.wav");
    public string Music => Path.Combine(Dir, "music");
    public string ConfigFolder => BepInEx.Paths.ConfigPath;
    public IReadOnlyList<BasePlugin> Plugins { get; }

    /// <summary>What was printed while the plug-ins loaded.</summary>
    public string Started { get; }

    /// <summary>The loaded save's record players' ids, in the base's order.</summary>
    public long[] Players => BattleLogicWorld.Current!._AgentManager!.RecordPlayers().Select(p => p.Owner.Id).ToArray();

    /// <summary>Runs the game's commands (`wait N` runs the frame loop), a frame after each; what was printed meanwhile.</summary>
    public string Do(params string[] lines)
    {
        int mark = Mark;
        foreach (string line in lines)
        {
            if (line.StartsWith("wait ", StringComparison.Ordinal))
            {
                Loader.RunFor(double.Parse(line[5..], System.Globalization.CultureInfo.InvariantCulture));
            }
            else
            {
                Assert.True(World.Run(line), line);
                Loader.Frame();
            }
        }
        return Printed(mark);
    }

    /// <summary>The radio page's messages, as its script sends them (without the prefix).</summary>
    public string Page(params string[] messages) => Do(messages.Select(message => "page " + Prefix + message).ToArray());

    /// <summary>Loads a new save, steps up to its record player <paramref name="player"/> and plays the music folder's song there.</summary>
    public string PlaySong(string save, int player = 0)
    {
        int mark = Mark;
        Do("load " + save);
        Do("at " + Players[player]);
        Page("show", "browse|music");
        Do("wait 1");
        Page("file|0");
        Do("wait 2");
        return Printed(mark);
    }

    /// <summary>Whether the speaker's last quarter second is more than silence.</summary>
    public bool IsSounding()
    {
        using var file = new FileStream(Speaker, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        int frames = 12000;
        var bytes = new byte[frames * 4];
        file.Seek(Math.Max(44, (file.Length - 44) / 4 * 4 + 44 - bytes.Length), SeekOrigin.Begin);
        int read = file.Read(bytes, 0, bytes.Length);
        double sum = 0;
        for (int i = 0; i + 4 <= read; i += 4)
        {
            sum += Math.Pow(BitConverter.ToInt16(bytes, i) / 32768.0, 2);
        }
        return Math.Sqrt(sum / Math.Max(1, read / 4)) > 0.05;
    }

    public void Dispose()
    {
        Loader.Quit();
        Console.SetOut(_console);
        Directory.Delete(Dir, true);
    }

    private int Mark
    {
        get { lock (_printed) return _printed.Length; }
    }

    private string Printed(int mark)
    {
        lock (_printed) return _printed.ToString(mark, _printed.Length - mark);
    }

    /// <summary>A mono 16-bit WAV of a 440 Hz tone at half scale.</summary>
    internal static void WriteTone(string path, int seconds)
    {
        const int Rate = 22050;
        using var writer = new BinaryWriter(File.Create(path));
        int size = Rate * seconds * 2;
        writer.Write("RIFF"u8); writer.Write(36 + size); writer.Write("WAVEfmt "u8);
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(Rate); writer.Write(Rate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(size);
        for (int i = 0; i < Rate * seconds; i++)
        {
            writer.Write((short)(16384 * Math.Sin(2 * Math.PI * 440 * i / Rate)));
        }
    }

    /// <summary>The console, kept as well as shown.</summary>
    private sealed class Tee(GameFixture fixture) : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value) => Write(value.ToString());

        public override void Write(string? value)
        {
            lock (fixture._printed) fixture._printed.Append(value);
            fixture._console.Write(value);
        }

        public override void WriteLine(string? value) => Write(value + "\n");
    }
}
