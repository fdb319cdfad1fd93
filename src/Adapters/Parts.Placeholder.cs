// PLACEHOLDER (issue 6): the parts Plugin.Load creates and joins.
using BepInEx.Configuration;
using ExiledToolkit.Kit;
using Radio.Core;
namespace Radio.Adapters;

internal sealed class PlaybackMaker(Network network) : IPlaybackMaker
{
    public IPlayback Stream(Uri link) => throw new NotImplementedException();
    public IPlayback Songs(IReadOnlyList<string> paths, int first) => throw new NotImplementedException();
}

internal sealed class RadioFiles(string favoritesPath, string resumePath) : IRadioFiles
{
    public string LoadFavorites() => "";
    public void SaveFavorites(string json) => throw new NotImplementedException();
    public string LoadResume() => "";
    public void SaveResume(string json) => throw new NotImplementedException();
    public Task<MusicList> ScanMusic(string folder, CancellationToken cancel) => throw new NotImplementedException();
    public string? OpenMusicFolder(string folder) => throw new NotImplementedException();
    public string ReadClipboard() => throw new NotImplementedException();
}

internal sealed class SavedVolume(ConfigEntry<int> volume)
{
    public void Keep(int percent) => volume.Value = percent;
}

internal sealed class RadioPage(Action<string> log) : IRadioPage
{
    public bool IsChinese => false;
    public void Install() { }
    public void ForgetWords() { }
    public void SetTyping(bool isTyping) { }
    public bool Now(string json) => true;
    public bool Favorites(string json) => true;
    public bool List(string json) => true;
    public void Toast(string text, bool isProblem) => log("toast: " + text);
    public void Pasted(string text) { }
}

internal sealed class RadioLoop(RadioSession session, RadioPage page, FmodOutput fmod, RadioFiles files, SavedVolume savedVolume, Action<string> log)
{
    public void OnPageMessage(string message) => throw new NotImplementedException();
}

