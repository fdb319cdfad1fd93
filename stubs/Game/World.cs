// Stand-in for the game itself: the home base with its record players, the saves, going out to
// explore and coming home, the main menu, and the typed commands that do what a player does.
using System.Globalization;
using GameCore.HotUpdate;
using GameCore.HotUpdate.Battle.Logic;

namespace Game;

public static class World
{
    /// <summary>What a base holds; the furniture of every save is laid out so.</summary>
    private static readonly (string Name, bool IsRecordPlayer)[] Layout = [("record player", true), ("record player", true), ("bed", false)];

    public static readonly string[] Records = ["Dust and Rain", "Old Harbor", "Last Light"];

    /// <summary>The commands, by name: what they take, what they do, and the work.</summary>
    public static readonly Dictionary<string, (string Usage, Action<string[]> Run)> Commands = new()
    {
        ["help"] = ("", _ => Help()),
        ["load"] = ("<save>  load a save (its record players get new ids)", args => Load(args[0])),
        ["at"] = ("<id>  step up to a record player; its screen opens", args => MusicPlayerWindow.Instance.Open(Player(args[0]).Owner.Id)),
        ["away"] = ("  step away from the record player; its screen closes", _ => MusicPlayerWindow.Instance.Close()),
        ["play"] = ("<id> [record]  play one of the game's records", args => PlayRecord(Player(args[0]), args.Length > 1 ? string.Join(' ', args[1..]) : Records[0])),
        ["off"] = ("<id>  switch a record player off", args => SwitchOff(Player(args[0]))),
        ["cut"] = ("  cut the base's power", _ => Power().SetPower(false, Base()._AgentManager!.RecordPlayers())),
        ["power"] = ("  restore the base's power", _ => Power().SetPower(true, Base()._AgentManager!.RecordPlayers())),
        ["explore"] = ("  leave home to explore", _ => GoOut(false)),
        ["home"] = ("  come home", _ => GoOut(true)),
        ["menu"] = ("  go back to the main menu", _ => { InGame(); MusicPlaybackTools.LeaveGame(); }),
        ["set"] = ("<Section.Key> <value>  change a setting as the config page does", args => Set(args[0], string.Join(' ', args[1..]))),
        ["copy"] = ("<text>  put text on the clipboard (nothing: empty it)", args => UnityEngine.GUIUtility.systemCopyBuffer = string.Join(' ', args)),
        ["lang"] = ("en|zh  the game's language", args => Localization.IsChinese = args[0] == "zh"),
        ["page"] = ("<message>  a message from the screen's page, as its script sends it", args => Page(string.Join(' ', args))),
        ["show"] = ("  what the world is like now", _ => Show()),
        ["wait"] = ("<seconds>  let the game run", _ => { }),
        ["quit"] = ("  quit the game: the plug-ins are disabled", _ => { }),
    };

    /// <summary>How many loads this run made; the n-th gives its furniture the ids n01, n02, ...</summary>
    private static long _loads;

    /// <summary>The run folder, where the saves keep their furniture's ids.</summary>
    public static string Folder { get; set; } = "";

    /// <summary>Runs one typed line; false when it is no command. Wait and quit are the frame loop's.</summary>
    public static bool Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0)
        {
            return true;
        }
        if (!Commands.TryGetValue(words[0], out var command))
        {
            Console.WriteLine($"game: no command \"{words[0]}\"; type help");
            return false;
        }
        try
        {
            command.Run(words[1..]);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IndexOutOfRangeException or FormatException)
        {
            Console.WriteLine("game: " + (ex is InvalidOperationException ? ex.Message : "usage: " + words[0] + " " + command.Usage));
        }
        return true;
    }

    private static void Help()
    {
        foreach (var (name, (usage, _)) in Commands)
        {
            Console.WriteLine($"  {name} {usage}");
        }
    }

    /// <summary>
    /// Loads a save: the base at home with power and its record players off, each under a new id.
    /// The ids a save's furniture had before, in this run and earlier ones, are kept in the run
    /// folder, for the map from old ids to new that a load gives.
    /// </summary>
    private static void Load(string save)
    {
        if (BattleLogicWorld.Current is not null)
        {
            MusicPlaybackTools.LeaveGame();
        }
        string idsPath = Path.Combine(Folder, "saves.txt");
        var lines = File.Exists(idsPath) ? File.ReadAllLines(idsPath).Select(line => line.Split(' ')).ToList() : new();
        _loads++;
        long first = _loads * 100 + 1;
        var world = new BattleLogicWorld { SaveKey = save };
        var newIdOf = new Dictionary<long, long>();
        for (int slot = 0; slot < Layout.Length; slot++)
        {
            var furniture = new Furniture { Id = first + slot, Name = Layout[slot].Name };
            if (Layout[slot].IsRecordPlayer)
            {
                furniture.Components.Add(new MusicPlayerComponent(furniture));
            }
            world._AgentManager!.Agents[furniture.Id] = furniture;
            foreach (var earlier in lines.Where(line => line[0] == save))
            {
                newIdOf[long.Parse(earlier[slot + 1], CultureInfo.InvariantCulture)] = furniture.Id;
            }
        }
        File.AppendAllText(idsPath, save + " " + string.Join(' ', world._AgentManager!.Agents.Keys) + Environment.NewLine);
        BattleLogicWorld.Current = world;
        Console.WriteLine($"game: save \"{save}\" loaded; at home: " + string.Join(", ", world._AgentManager.Agents.Values.Cast<Furniture>().Select(f => $"{f.Name} {f.Id}")));
        FmodManager.Instance?.PlayBgMusicFadeInTo("home", MusicPlaybackTools.CHAPTER_FADE_IN_SECONDS, 1f);
        MusicPlaybackTools.RemapPlayerIds(newIdOf);
        MusicPlaybackTools.ResetPlayers(true);
    }

    /// <summary>Out to explore, or home again: the music of where the player goes, then the record players made again.</summary>
    private static void GoOut(bool isHome)
    {
        var world = InGame();
        if (world.IsAtHome == isHome)
        {
            throw new InvalidOperationException(isHome ? "already at home" : "already out exploring");
        }
        MusicPlayerWindow.Instance.Close();
        world.IsAtHome = isHome;
        Console.WriteLine(isHome ? "game: back home" : "game: out exploring");
        MusicPlaybackTools.RestoreChapterBgMusic(MusicPlaybackTools.CHAPTER_FADE_IN_SECONDS);
        MusicPlaybackTools.ResetPlayers(isHome);
    }

    private static void PlayRecord(MusicPlayerComponent player, string record)
    {
        if (Power().IsPowerOff())
        {
            throw new InvalidOperationException("the base has no power");
        }
        player.PlayRecord(record);
    }

    private static void SwitchOff(MusicPlayerComponent player)
    {
        bool wasOn = Power().IsConsumerOn(player.Owner.Id);
        player.Stop(wasOn);
    }

    /// <summary>Finds the entry among the plug-ins' settings and sets it from its text, which fires its change events.</summary>
    private static void Set(string name, string value)
    {
        var entry = Loader.Plugins.SelectMany(plugin => plugin.Config.Entries).FirstOrDefault(entry => entry.Section + "." + entry.Key == name)
            ?? throw new InvalidOperationException("no setting " + name);
        entry.SetSerializedValue(value);
        Console.WriteLine($"game: {name} = {entry.GetSerializedValue()}");
    }

    /// <summary>Hands the text to the toolkit's page inbox, as the screen's page does when it sends.</summary>
    private static void Page(string message) =>
        (AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType("ExiledToolkit.Web.PageInbox")).FirstOrDefault(type => type is not null)
            ?.GetMethod("Deliver") ?? throw new InvalidOperationException("no page inbox")).Invoke(null, [message]);

    private static void Show()
    {
        if (BattleLogicWorld.Current is not { } world)
        {
            Console.WriteLine("game: at the main menu");
            return;
        }
        Console.WriteLine($"game: save \"{world.SaveKey}\", {(world.IsAtHome ? "at home" : "out exploring")}, power {(Power().HasPower ? "on" : "off")}, music {FmodManager.Instance?.Playing ?? "none"}, screen {MusicPlayerWindow.Instance.OpenId?.ToString() ?? "closed"}");
        foreach (var player in world._AgentManager!.RecordPlayers())
        {
            Console.WriteLine($"  record player {player.Owner.Id}: {(Power().IsConsumerOn(player.Owner.Id) ? "on" : "off")}{(player.Record is { } record ? ", record \"" + record + "\"" : "")}");
        }
    }

    private static BattleLogicWorld InGame() => BattleLogicWorld.Current ?? throw new InvalidOperationException("no game is loaded; load a save");

    private static BattleLogicWorld Base() =>
        InGame() is { IsAtHome: true } world ? world : throw new InvalidOperationException("the player is out exploring");

    private static PowerManager Power() => InGame()._PowerManager!;

    /// <summary>A record player of the base by its id, when the player is at home.</summary>
    private static MusicPlayerComponent Player(string id) =>
        Base()._AgentManager!.GetAgent(long.Parse(id, CultureInfo.InvariantCulture)) is { } agent && AgentTools.GetAgentComponent<MusicPlayerComponent>(agent) is { } player
            ? player
            : throw new InvalidOperationException($"no record player {id} here");
}
