/*
 * Drives the running game through GameFixture. Do sends typed commands and Page sends screen
 * messages, and both return what the world printed. The tests search that text, IsSounding and the
 * written log, config and resume files for the radio's effects. All tests share one fixture and
 * its game state, so several put settings or components back before they end. The last test starts
 * a separate game process without FMOD and scripts it through standard input.
 */
using Radio.Adapters;
using UnityEngine;

namespace Radio.Tests;

/// <summary>
/// The jobs played in the game stand-in as a player plays them: typed commands and the page's
/// messages, read back from what the world prints, the speaker and the files.
/// </summary>
[Collection("Game")]
public class GameTests(GameFixture game)
{
    [Fact]
    public void StartLoadsTheToolkitFirstAndLogsToTheFile()
    {
        // The first "Loading [" line must come before the Radio plugin's own line. The upper bound
        // of one below Radio's index fails the test if the earlier line is missing (-1) or comes
        // later.
        int toolkit = game.Started.IndexOf("Loading [", StringComparison.Ordinal);
        Assert.InRange(toolkit, 0, game.Started.IndexOf("Loading [Radio", StringComparison.Ordinal) - 1);
        // The start banner must appear both in the printed output and in radio.log in the BepInEx
        // folder.
        Assert.Contains("===== Radio 0.1.1 started", game.Started);
        Assert.Contains("===== Radio 0.1.1 started", File.ReadAllText(Path.Combine(game.Dir, "BepInEx/radio.log")));
    }

    [Fact]
    public void RecordAndPowerCutStopTheRadioAndNoPowerRefuses()
    {
        game.PlaySong("record");
        Assert.True(game.IsSounding());
        // Starting a record player must silence the radio within half a second of game time.
        Assert.Contains($"record player {game.Players[0]} plays the record", game.Do($"play {game.Players[0]}", "wait 0.5"));
        Assert.False(game.IsSounding());

        game.PlaySong("power");
        Assert.Contains(Texts.PowerCut.English, game.Do("cut", "wait 0.5"));
        Assert.False(game.IsSounding());
        // Once the power is cut, asking the page to play the first file is refused with the
        // NoPower text.
        Assert.Contains(Texts.NoPower.English, game.Page("file|0"));
    }

    [Fact]
    public void ExploringPausesWhenSetSoAndHomeResumes()
    {
        // With PlayWhileExploring off, exploring pauses the radio as the game's music fades in,
        // and coming home brings the sound back within two seconds.
        game.Do("set General.PlayWhileExploring false");
        game.PlaySong("explore");
        Assert.Contains("the game's music fades in to exploring", game.Do("explore", "wait 0.5"));
        Assert.False(game.IsSounding());
        game.Do("home", "wait 2");
        Assert.True(game.IsSounding());
        // Puts the setting back for the other tests sharing the fixture.
        game.Do("set General.PlayWhileExploring true");
    }

    [Fact]
    public void LoadingASavePlaysWhatPlayedInThatSave()
    {
        game.PlaySong("first", player: 1);
        // Loading another save must not switch any player on. Going back to the first save
        // switches on record player 1 again, with sound.
        Assert.DoesNotContain("switched on", game.Do("load second", "wait 1"));
        Assert.False(game.IsSounding());
        string back = game.Do("load first", "wait 2");
        Assert.Contains($"record player {game.Players[1]} switched on", back);
        Assert.True(game.IsSounding());
    }

    [Fact]
    public void GameMusicIsHeldWhileTheRadioPlaysAndComesBack()
    {
        Assert.Contains("the game's music stopped", game.PlaySong("music"));
        // While the radio plays, exploring and coming home must print nothing about the game's
        // music; only stopping the radio lets it fade in at home.
        Assert.DoesNotContain("the game's music", game.Do("explore", "home", "wait 0.5"));
        Assert.Contains("the game's music fades in to home", game.Page("stop"));
    }

    [Fact]
    public void DisablingThePluginKeepsWhatPlaysAndStops()
    {
        game.PlaySong("quit");
        // Destroying the RadioTicker ends playback. The resume file must then name the song
        // ("quit") and its file. A new ticker is added back to the Plugin so later tests still
        // play.
        MonoBehaviour.Destroy(MonoBehaviour.FindObjectOfType<RadioTicker>()!);
        game.Do("wait 0.5");
        Assert.False(game.IsSounding());
        string resume = File.ReadAllText(Path.Combine(game.ConfigFolder, "radio-resume.json"));
        Assert.Contains("\"quit\"", resume);
        Assert.Contains("tone.wav", resume);
        game.Plugins.OfType<Plugin>().Single().AddComponent<RadioTicker>();
    }

    [Fact]
    public void WithoutFmodTheRadioStopsWithAToast()
    {
        // Its own game process, since this one has FMOD loaded.
        string repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        string dir = Directory.CreateTempSubdirectory("radio-nofmod").FullName;
        // Each argument goes through ArgumentList, so paths containing spaces stay whole.
        var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { Path.Combine(repo, "stubs/Game/bin/Debug/net6.0/Game.dll"), "--dir", dir, "--native", Native.Folder, "--no-fmod",
                     "--plugin", Path.Combine(repo, "stubs/ExiledToolkit/bin/Debug/net6.0/ExiledToolkit.dll"), "--plugin", Path.Combine(repo, "src/bin/Debug/net6.0/Radio.dll") })
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["SCREEN_PORT"] = "0";
        using var process = System.Diagnostics.Process.Start(start)!;
        // The script loads a save, runs the at command with 101, asks the page to play a local
        // link, waits a second and quits. Closing standard input marks the end of the script.
        process.StandardInput.Write("load a\nat 101\npage slmod|radio|url|http://127.0.0.1:9/\nwait 1\nquit\n");
        process.StandardInput.Close();
        string printed = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Without FMOD the radio can't play, so the failure shows as a toast prefixed with the
        // plugin's name.
        Assert.Contains("toast: [Radio] " + Texts.Failed.English, printed);
        Directory.Delete(dir, true);
    }
}
