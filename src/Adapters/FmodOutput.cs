using System;
using System.Runtime.InteropServices;
using System.Threading;
using Radio.Core;

namespace Radio.Adapters;

/// <summary>
/// <see cref="IAudioOut"/> on FMOD: a user-created stream sound that FMOD fills from a
/// <see cref="SampleRing"/> through a read callback, played in the game's music.
/// </summary>
/// <remarks>
/// The read callback is static and finds its ring through <see cref="_playing"/>, which is
/// swapped with volatile writes, so the game thread and FMOD's mixer need no locking.
/// </remarks>
internal sealed partial class FmodOutput : IAudioOut
{
    private const int FramesPerRead = 2048;
    
    private const int LoopSeconds = 10;
    
    private const int MaxWaitFrames = 300;
    
    /// <summary>FMOD_OPENUSER | FMOD_CREATESTREAM | FMOD_2D | FMOD_LOOP_NORMAL.</summary>
    private const uint Mode = 0x400 | 0x80 | 0x08 | 0x02;
    
    /// <summary>The ring the read callback takes samples from, or null for silence.</summary>
    private static SampleRing? _playing;
    
    /// <summary>What FMOD is missing, or null; looked up once.</summary>
    private string? _missing;
    private readonly Action<string> _log;
    private bool _hasLookedUp, _hasFailed, _hasNewFailure;
    private nint _bus, _group, _sound, _channel;
    
    /// <summary>Whether a song should be playing.</summary>
    private bool _isWanted;
    
    private int _waitedFrames;
    private float _volume = 1f;

    public FmodOutput(Action<string> log) => _log = log;

    public bool TakeFailure()
    {
        if (!_hasNewFailure)
        {
            return false;
        }

        _hasNewFailure = false;
        return true;
    }

    /// <summary>Plays <paramref name="ring"/>, starting the channel if there is none yet.</summary>
    public void Play(SampleRing ring)
    {
        // The mixer thread reads _playing in ReadPcm with Volatile.Read. This write makes the new
        // ring visible to it without a lock.
        Volatile.Write(ref _playing, ring);
        _isWanted = true;
        // A new Play clears an earlier failure, so Update may try again.
        _hasFailed = false;
        _waitedFrames = 0;
        // A running channel keeps going and simply reads the new ring.
        if (_channel == IntPtr.Zero)
        {
            TryStart();
        }
    }

    public void Stop()
    {
        _isWanted = false;
        // From here the callback gives silence, even before the channel is stopped.
        Volatile.Write(ref _playing, null);
        if (_channel == IntPtr.Zero)
        {
            return;
        }
        
        Fmod.Stop(_channel);
        _channel = IntPtr.Zero;
    }

    /// <summary>Starts the channel once it can, while a song is wanted and nothing has failed.</summary>
    public void Update()
    {
        if (_isWanted && !_hasFailed && _channel == IntPtr.Zero)
        {
            TryStart();
        }
    }

    /// <summary>Plays the stream sound in the music group, making what's missing first.</summary>
    private void TryStart()
    {
        // Fmod.Find runs only once. Whatever it reports missing fails every later start without
        // being looked up again.
        if (!_hasLookedUp)
        {
            _missing = Fmod.Find();
            _hasLookedUp = true;
        }

        // Fail clears _isWanted, so Update stops retrying until the next Play.
        if (_missing is not null)
        {
            Fail(_missing);
            return;
        }

        // These early returns don't call Fail here. _isWanted stays set and Update tries again on
        // a later call.
        if (_group == IntPtr.Zero && !TryGetGroup())
        {
            return;
        }
        
        var system = CoreSystem();
        if (system == IntPtr.Zero)
        {
            return;
        }

        if (_sound == IntPtr.Zero && !TryMakeSound(system))
        {
            return;
        }
        
        // The channel starts paused so its priority and volume are in place before the first
        // sample is mixed.
        int result = Fmod.PlaySound(system, _sound, _group, paused: true, out nint channel);
        if (result != 0)
        {
            Fail($"FMOD wouldn't play the stream (error {result})");
            return;
        }

        _channel = channel;
        // In FMOD, priority 0 is the most important, which keeps this channel from being the one
        // dropped for another sound.
        Fmod.SetPriority(channel, 0);
        Fmod.SetVolume(channel, _volume);
        Fmod.SetPaused(channel, paused: false);
    }

    private void Fail(string why)
    {
        _hasFailed = true;
        _isWanted = false;
        // TakeFailure hands this flag out once, then clears it.
        _hasNewFailure = true;
        _log($"The radio can't play into the game's music: {why}");
    }

    private static nint MusicBus()
    {
        var manager = ExiledToolkit.Game.GameSingleton.Existing<GameCore.HotUpdate.FmodManager>();
        // A zero handle comes back while the game's FmodManager doesn't exist.
        return manager is null ? IntPtr.Zero : manager._bgBus_k__BackingField.handle;
    }

    private static nint CoreSystem() =>
        FMODUnity.RuntimeManager.IsInitialized ? FMODUnity.RuntimeManager.CoreSystem.handle : IntPtr.Zero;

    /// <summary>Fills what FMOD asked for from the playing ring, or with silence.</summary>
    [UnmanagedCallersOnly]
    private static unsafe int ReadPcm(nint sound, nint data, uint bytes)
    {
        // FMOD's buffer is read as 4-byte floats. For example, 8192 bytes are 2048 samples.
        var output = new Span<float>((void*)data, (int)(bytes / 4));
        try
        {
            var ring = Volatile.Read(ref _playing);
            if (ring is null) output.Clear();
            else ring.Read(output);
        }
        catch
        {
            // An exception leaving an UnmanagedCallersOnly method ends the process, so everything
            // is caught here.
            output.Clear(); // a callback that throws does nothing useful
        }

        // The callback always reports success, so FMOD keeps pulling from the stream.
        return 0;
    }
}
