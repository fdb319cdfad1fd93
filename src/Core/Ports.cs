namespace Radio.Core;

/// <summary>Something playing into a ring: a station or the songs of a folder.</summary>
public interface IPlayback
{
    SampleRing Ring { get; }
    void Start();
    bool TryTakeEvent(out PlayerEvent playerEvent);
    void Stop();
}

/// <summary>Where the sound of a ring is heard.</summary>
public interface IAudioOut
{
    void Play(SampleRing ring);
    void Stop();
    void SetVolume(float volume);
}

/// <summary>Takes decoded sound: interleaved floats of some channels and rate.</summary>
public interface IPcmSink
{
    void Pcm(ReadOnlySpan<float> samples, int channels, int rate);
}

/// <summary>Takes bytes as they arrive.</summary>
public interface IByteSink
{
    void Bytes(ReadOnlySpan<byte> data);
}

/// <summary>Takes one whole compressed frame.</summary>
public interface IFrameSink
{
    void Frame(FrameFormat format, ReadOnlySpan<byte> frame);
}

/// <summary>Decodes compressed frames one at a time.</summary>
public interface IFrameDecoder : IDisposable
{
    void Decode(FrameFormat format, ReadOnlySpan<byte> frame, IPcmSink output);
}

/// <summary>Decodes a whole file or link; false from Read at its end.</summary>
public interface IFileDecoder : IDisposable
{
    bool Read(IPcmSink output);
}

/// <summary>The game as the radio needs it.</summary>
public interface IRadioGame
{
    string? SaveKey { get; }
    bool IsInGame { get; }
    bool IsPowerOff();
    bool SwitchOn(long playerId);
    void SwitchOff(long playerId);
    void StopGameMusic();
    void PlayGameMusic(HeldMusic music);
    void GrantMorale();
}

/// <summary>The Radio tab on the record player's screen.</summary>
public interface IRadioPage
{
    bool IsChinese { get; }
    void Install();
    void ForgetWords();
    void SetTyping(bool isTyping);
    bool Now(string json);
    bool Favorites(string json);
    bool List(string json);
    void Toast(string text, bool isProblem);
    void Pasted(string text);
}

/// <summary>The radio's files, the music folder and the clipboard.</summary>
public interface IRadioFiles
{
    string LoadFavorites();
    void SaveFavorites(string json);
    string LoadResume();
    void SaveResume(string json);
    Task<MusicList> ScanMusic(string folder, CancellationToken cancel);
    string? OpenMusicFolder(string folder);
    string ReadClipboard();
}

/// <summary>Makes the started players of stations and songs.</summary>
public interface IPlaybackMaker
{
    IPlayback Stream(Uri link);
    IPlayback Songs(IReadOnlyList<string> paths, int first);
}

/// <summary>Takes 48 kHz stereo frames, interleaved.</summary>
public delegate void StereoWriter(ReadOnlySpan<float> frames);

/// <summary>Opens a song file or link for decoding.</summary>
public delegate IFileDecoder FileOpener(string pathOrLink);

/// <summary>A connection to the host of a link.</summary>
public delegate Stream Connector(Uri uri, CancellationToken cancel);

/// <summary>The text a link answers with.</summary>
public delegate Task<string> TextFetcher(Uri uri, CancellationToken cancel);
