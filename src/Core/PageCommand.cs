using System;
using System.Globalization;

namespace Radio.Core;

/// <summary>
/// One command from the radio page. Built by parsing the text the page handed back.
/// </summary>
public abstract record PageCommand
{
    /// <summary>What every message from us starts with.</summary>
    public const string Prefix = "slmod|radio|";

    /// <summary>
    /// Private, so only the records nested here can derive and the set of commands stays closed.
    /// </summary>
    private PageCommand()
    {
    }

    /// <summary>True for everything we send. Anything else is somebody else's message.</summary>
    public static bool IsOurs(string message)
    {
        return message != null && message.StartsWith(Prefix, StringComparison.Ordinal);
    }

    /// <summary>The command for a message, or null if it isn't one we know.</summary>
    public static PageCommand Parse(string message)
    {
        if (message == null || !IsOurs(message))
        {
            return null;
        }

        var rest = message.Substring(Prefix.Length);
        // Checked before the split so a diagnostic's text may itself contain '|' and still arrive
        // whole.
        if (rest.StartsWith("diag|", StringComparison.Ordinal))
        {
            return new Note(rest.Substring("diag|".Length));
        }

        var parts = rest.Split('|');
        // Matching on name and field count together means extra or missing fields give null, so
        // "stop|x" is ignored rather than read as Stop.
        switch ((parts[0], parts.Length))
        {
            case ("ready", 1): return new Ready();
            case ("noscript", 1): return new NoScript();
            case ("focus", 2) when IsSwitch(parts[1]): return new Focus(parts[1] == "1");
            case ("show", 1): return new Show();
            case ("search", 2): return new Search(Decode(parts[1]));
            case ("browse", 2) when TryTab(parts[1], out var tab): return new Browse(tab);
            // Fields are decoded only after splitting, so an id holding an encoded '|' ("%7C")
            // survives. The emptiness check is made on the raw text.
            case ("play", 2) when parts[1].Length > 0: return new Play(Decode(parts[1]));
            case ("url", 2) when parts[1].Length > 0: return new Link(Decode(parts[1]));
            case ("fav", 3) when parts[1].Length > 0 && IsSwitch(parts[2]): return new Star(Decode(parts[1]), parts[2] == "1");
            case ("file", 2) when TryNumber(parts[1], out var index): return new Song(index);
            case ("next", 1): return new Next();
            case ("stop", 1): return new Stop();
            // TryNumber admits digits only, so the value is never negative, and this bound keeps
            // it within 0 to 100.
            case ("volume", 2) when TryNumber(parts[1], out var percent) && percent <= 100: return new Volume(percent);
            case ("folder", 1): return new OpenFolder();
            case ("scan", 1): return new Scan();
            case ("paste", 1): return new Paste();
            default: return null;
        }
    }

    /// <summary>What the page calls a tab, as written in a browse message.</summary>
    public static string TabName(Tab tab)
    {
        switch (tab)
        {
            case Tab.Popular: return "popular";
            case Tab.China: return "china";
            case Tab.Chinese: return "chinese";
            case Tab.Favorites: return "favorites";
            case Tab.Music: return "music";
            // Covers Tab.Search and any value not named above.
            default: return "search";
        }
    }

    private static bool TryTab(string text, out Tab tab)
    {
        foreach (Tab candidate in Enum.GetValues(typeof(Tab)))
        {
            // Search is skipped, so "browse|search" is rejected and searching only comes through a
            // search message.
            if (candidate != Tab.Search && TabName(candidate) == text)
            {
                tab = candidate;
                return true;
            }
        }

        // Meaningless when false; callers must check the result first.
        tab = Tab.Popular;
        return false;
    }

    private static string Decode(string text)
    {
        // '+' stays a plus rather than becoming a space.
        return Uri.UnescapeDataString(text);
    }

    private static bool IsSwitch(string text)
    {
        return text == "0" || text == "1";
    }

    private static bool TryNumber(string text, out int number)
    {
        // NumberStyles.None rejects signs, spaces and separators; "07" parses as 7, and values
        // past int.MaxValue fail.
        return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>The page finished loading.</summary>
    public sealed record Ready : PageCommand;

    /// <summary>The page reported that its script isn't running.</summary>
    public sealed record NoScript : PageCommand;

    /// <summary>A diagnostic line from the page.</summary>
    public sealed record Note(string Text) : PageCommand;

    /// <summary>The page asking for the keyboard, or letting go of it.</summary>
    public sealed record Focus(bool IsTyping) : PageCommand;

    /// <summary>The page asking to be shown.</summary>
    public sealed record Show : PageCommand;

    /// <summary>A search typed into the field.</summary>
    public sealed record Search(string Query) : PageCommand;

    /// <summary>One of the tabs.</summary>
    public sealed record Browse(Tab Tab) : PageCommand;

    /// <summary>Tune a station.</summary>
    public sealed record Play(string StationId) : PageCommand;

    /// <summary>A link to play.</summary>
    public sealed record Link(string Text) : PageCommand;

    /// <summary>Add a station to favorites, or remove it.</summary>
    public sealed record Star(string StationId, bool IsFavorite) : PageCommand;

    /// <summary>A numbered song file on disk.</summary>
    public sealed record Song(int Index) : PageCommand;

    /// <summary>Skip to the next one.</summary>
    public sealed record Next : PageCommand;

    /// <summary>Stop playing.</summary>
    public sealed record Stop : PageCommand;

    /// <summary>Percent, 0 to 100.</summary>
    public sealed record Volume(int Percent) : PageCommand;

    /// <summary>Open the folder the game will read files from.</summary>
    public sealed record OpenFolder : PageCommand;

    /// <summary>Look in that folder again.</summary>
    public sealed record Scan : PageCommand;

    /// <summary>Paste the clipboard.</summary>
    public sealed record Paste : PageCommand;
}
