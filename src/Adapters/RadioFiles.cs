using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Radio.Core;

namespace Radio.Adapters;

/// <summary>
/// <see cref="IRadioFiles"/> on the disk, the desktop and the clipboard. A file that can't be
/// written is not the session's concern: the problem is kept until <see cref="RadioLoop"/>
/// takes it for the log.
/// </summary>
internal sealed class RadioFiles(string favoritesPath, string resumePath) : IRadioFiles
{
    /// <summary>The most songs listed, as the MusicFolder setting says.</summary>
    private const int MaxSongs = 5000;

    /// <summary>The kinds of file the MusicFolder setting names.</summary>
    private static readonly HashSet<string> SongKinds = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".m4a", ".aac", ".wma", ".wav", ".flac", ".mp4" };

    private string? _problem;

    public string LoadFavorites() => Read(favoritesPath);

    public void SaveFavorites(string json) => Write(favoritesPath, json);

    public string LoadResume() => Read(resumePath);

    public void SaveResume(string json) => Write(resumePath, json);

    /// <summary>The last file that couldn't be written, once, or null.</summary>
    public string? TakeProblem() => Interlocked.Exchange(ref _problem, null);

    /// <summary>Reads the folder in the thread pool, so a big one doesn't hold up a frame.</summary>
    public Task<MusicList> ScanMusic(string folder, CancellationToken cancel) => Task.Run(() => Scan(folder, cancel), cancel);

    public string? OpenMusicFolder(string folder)
    {
        try
        {
            // A folder that was never scanned may not be there yet; opening it shows it empty.
            Directory.CreateDirectory(folder);
            UnityEngine.Application.OpenURL(new Uri(Path.GetFullPath(folder)).AbsoluteUri);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    public string ReadClipboard() => UnityEngine.GUIUtility.systemCopyBuffer ?? "";

    /// <summary>
    /// The song files of the folder and its subfolders, sorted by path, at most
    /// <see cref="MaxSongs"/>. A missing folder is made, so the player finds where to put songs.
    /// </summary>
    private static MusicList Scan(string folder, CancellationToken cancel)
    {
        Directory.CreateDirectory(folder);
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        var paths = Directory.EnumerateFiles(folder, "*", options)
            .Where(path => { cancel.ThrowIfCancellationRequested(); return SongKinds.Contains(Path.GetExtension(path)); })
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Take(MaxSongs)
            .ToList();
        var names = paths.Select(Path.GetFileNameWithoutExtension).ToList();
        return new MusicList(folder, paths, names!, RadioView.SongRows(names!));
    }

    /// <summary>The file's text; empty when there is no file.</summary>
    private static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    private void Write(string path, string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _problem = "Couldn't write " + path + ": " + ex.Message;
        }
    }
}
